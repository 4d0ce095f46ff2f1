/*
 * Manages the rows that link students to extra activities: listing them, enrolling (inscrição),
 * matriculating, cancelling, removing and looking them up. All methods share one table. A row with
 * no DataInicio is only an inscription. A row with DataInicio is a matriculation, DataFim closes
 * it, Cancelada marks it cancelled and ListaEspera marks a waiting-list place. Enrolment and
 * matriculation both check the activity's capacity and a per-type limit before saving, and store
 * the user/ip string from AtividadeService.GetUser as the audit author. The bulk methods loop over
 * the single-student methods and fold their outcomes into one Result.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentDataConnection;
using MilaLia.Core.Extensions.Collections;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Orm_AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;

namespace galnevex.Services.AtividadesExtra.Services
{
    public partial class AlunosService
    {
        #region Consulta
        #region Inscritos

        /// <summary>
        /// Devolve a lista de alunos inscritos numa atividade extra
        /// </summary>
        /// <param name="idAtividade"></param>
        /// <returns></returns>
        public static Result<List<AtividadeExtraAluno>> GetInscritos(int idAtividade)
        {
            // Passing false skips the DataInicio filter, so this returns every row of the
            // activity: plain inscriptions, matriculations, waiting-list and cancelled rows alike.
            return GetAlunos(idAtividade, false);
        }

        #endregion Inscritos

        #region Matriculados

        /// <summary>
        /// Devolve a lista de alunos matriculados numa atividade extra, se for passado o idPercurso apenas serão verificados os alunos nesse percurso específico
        /// </summary>
        /// <param name="idAtividade"></param>
        /// <param name="idPercurso"></param>
        /// <returns></returns>
        public static Result<List<AtividadeExtraAluno>> GetMatriculados(int idAtividade, int? idPercurso = null)
        {
            // When idPercurso is given, only rows tied to that percurso are returned.
            return GetAlunos(idAtividade, true, idPercurso);
        }

        /// <summary>
        /// Loads the activity's rows, then enriches them with batched lookups (class, process
        /// number and name, percurso name) keyed by student or percurso id. This keeps the lookups
        /// to one call each instead of one per row.
        /// </summary>
        private static Result<List<AtividadeExtraAluno>> GetAlunos(int idAtividade, bool matriculados, int? idPercurso = null)
        {
            List<Orm_AtividadeExtraAluno> alunos = new List<Orm_AtividadeExtraAluno>();
            using (var db = DBFactory.OpenDbConnection())
            {
                // Base filter is the activity. The optional conditions below are ANDed onto the
                // same expression before it is turned into SQL.
                var q = db.CreateExpression<Orm_AtividadeExtraAluno>().Select().Where(x => x.IdAtividade == idAtividade);
                // A matriculated row is one with DataInicio set, whatever its DataFim or Cancelada
                // value.
                if (matriculados)
                    q.And(x => x.DataInicio != null);
                if (idPercurso != null)
                    q.And(x => x.IdPercurso == idPercurso.Value);
                alunos = db.SqlList<Orm_AtividadeExtraAluno>(q.ToSelectStatement());
            }

            var lista = new List<AtividadeExtraAluno>();
            // With no rows, return early so the lookup services below are never called with empty
            // id lists.
            if (!alunos.Any())
            {
                return Result<List<AtividadeExtraAluno>>.FromOk(lista);
            }

            // The class lookup is scoped to the activity's school year, so a student with no class
            // that year simply gets no Turma.
            var ano = AtividadeService.GetAnoLetivo(idAtividade);
            // Distinct because a student can have several rows in the same activity, for example a
            // closed matriculation plus a newer one.
            var idAlunos = alunos.Select(x => x.IdAluno).Distinct().ToList();
            var turmas = AlunoTurmaService.GetTurmasAlunos(idAlunos, ano, false, false, false);
            var processos = UtilService.HashProcessosENomesAlunos(idAlunos);
            // Only rows linked to a percurso contribute ids. Duplicates are passed as they come.
            var idsPercursos = alunos.Where(x => x.IdPercurso != null).Select(x => x.IdPercurso.Value).ToList();
            var percursos = PercursosService.HashNomePercursos(idsPercursos);

            foreach (var al in alunos)
            {
                // A student missing from the lookup gets process 0 and an empty name instead of
                // failing the whole list.
                var proc = processos.Try(al.IdAluno, new Tuple<int, string>(0, ""));
                var item = new AtividadeExtraAluno
                {
                    DataInscricao = al.DataInscricao,
                    DataInicio = al.DataInicio,
                    DataFim = al.DataFim,
                    Id = al.Id,
                    IdPercurso = al.IdPercurso,
                    IdAluno = al.IdAluno,
                    Processo = proc.Item1,
                    Nome = proc.Item2,
                    Cancelado = al.Cancelada,
                    ListaEspera = al.ListaEspera,
                    Observacoes = al.Observacoes,
                    MatriculaBy = al.MatriculaBy,
                    MatriculaOn = al.MatriculaOn,
                    RegistoBy = al.CreatedBy,
                    RegistoOn = al.CreatedOn
                };
                // NomePercurso stays unset when the row has no percurso or the percurso name is
                // not found.
                if (al.IdPercurso != null && percursos.ContainsKey(al.IdPercurso.Value))
                    item.NomePercurso = percursos[al.IdPercurso.Value];

                if (turmas.ContainsKey(al.IdAluno))
                    item.Turma = turmas[al.IdAluno].GetNomeTurmaComAno(" ");

                lista.Add(item);
            }

            return Result<List<AtividadeExtraAluno>>.FromOk(lista);
        }

        #endregion Matriculados
        #endregion Consulta

        #region InscreverAlunos
        /// <summary>
        /// Insere a inscrição de um lista de alunos em atividade extra
        /// </summary>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static Result InscreverAlunosAtividade(AtividadeExtraInscreverAtividadeObj model, string user, string ip)
        {

            // A null or empty list counts as success, so callers can submit an empty selection
            // without an error.
            if (model.IdsAlunos == null || !model.IdsAlunos.Any())
                return Result.FromOk("Sem alunos para inscrever");

            var nrInscritos = 0;
            var limiteInscricoes = false;
            // Students are enrolled one at a time through Inscrever. A failure for any other
            // reason moves on to the next student. Reaching the capacity limit stops the loop,
            // because every later student would hit the same limit.
            foreach (var idAluno in model.IdsAlunos)
            {
                var result = Inscrever(model.IdAtividade, idAluno, user, ip);
                if (result.Ok)
                    nrInscritos++;
                else
                {
                    // Only the capacity limit stops the loop. The per-type limit
                    // (LimiteInscricoesTipo) is student-specific, so the loop carries on.
                    if (result.LimiteInscricoes)
                    {
                        limiteInscricoes = true;
                        break;
                    }
                }
            }

            // Students never tried after a break count as not enrolled. Example: 5 ids, 3 succeed
            // and the 4th hits the limit, so the message reads "3 … 2 alunos não inscritos" plus
            // the limit line, and ok is false.
            var totalLista = model.IdsAlunos.Count;
            // When everyone is enrolled, ok is true and the message stays empty.
            var ok = totalLista == nrInscritos;
            var message = "";
            if (nrInscritos != totalLista)
            {
                if (nrInscritos == 0)
                {
                    // A single-student request gets singular wording, so one failed id gives "Não
                    // foi possível inscrever o aluno."
                    if (totalLista == 1)
                        message = "Não foi possível inscrever o aluno.";
                    else
                        message = "Não foi possível inscrever os alunos.";
                }
                else
                {
                    message = $"{nrInscritos} alunos inscritos com sucesso.{Environment.NewLine}{totalLista - nrInscritos} alunos não inscritos.";
                }

                if (limiteInscricoes)
                {
                    message += Environment.NewLine + "Limite de inscrições atingido";
                }
            }

            return new Result(ok, message);
        }

        /// <summary>
        /// Inscreve um aluno numa atividade extra
        /// </summary>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static AtividadeExtraInscreverResult Inscrever(AtividadeExtraInscreverObj model, string user, string ip)
        {
            // This overload never passes a percurso, so the row is saved with IdPercurso null.
            return Inscrever(model.IdAtividade, model.IdAluno, user, ip);
        }

        /// <summary>
        /// Inscreve um aluno numa atividade extra
        /// </summary>
        /// <param name="idAtividade"></param>
        /// <param name="idAluno"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <param name="idPercurso"></param>
        /// <returns></returns>
        public static AtividadeExtraInscreverResult Inscrever(int idAtividade, int idAluno, string user, string ip, int? idPercurso = null)
        {
            // Capacity is read before the type limit and before saving. Nothing here locks the
            // table, so two calls at once can both see the same count.
            var nrInscricoes = GetTotalInscricoes(idAtividade);
            var anoLetivo = AtividadeService.GetAnoLetivo(idAtividade);
            var maxInscricoes = AtividadeService.GetMaxInscricoes(idAtividade);

            // A max of 0 or less means no limit. Example: max 20 and 20 current rows gives a
            // waiting-list place. Max 20 with 19 rows gives a normal place.
            var listaEspera = maxInscricoes > 0 && nrInscricoes >= maxInscricoes;

            if (listaEspera)
            {
                // When the activity is full, the school year's configuration decides the outcome.
                // If waiting lists are off, the student is refused with LimiteInscricoes set,
                // which is what makes InscreverAlunosAtividade stop its loop.
                var config = ConfiguracoesService.GetConfig(anoLetivo).Value;
                if (!config.ListaEspera)
                    return new AtividadeExtraInscreverResult { Ok = false, Message = "Limite de inscrições atingido", LimiteInscricoes = true };
            }

            // The per-type limit is checked even when the student lands on the waiting list.
            var limiteInscricoesTipo = ConfiguracoesService.CheckLimiteTipo(idAluno, idAtividade);

            if (limiteInscricoesTipo)
                return new AtividadeExtraInscreverResult { Ok = false, Message = "O aluno atingiu o limite de inscrições para este tipo de atividade.", LimiteInscricoesTipo = true};

            var userIp = AtividadeService.GetUser(user, ip);

            try
            {
                using (var db = DBFactory.OpenDbConnection())
                {
                    // Only the date part is stored for DataInscricao. DataInicio stays null, so
                    // the row is an inscription and not yet a matriculation.
                    var item = new Orm_AtividadeExtraAluno
                    {
                        DataInscricao = DateTime.Now.Date,
                        IdAluno = idAluno,
                        IdAtividade = idAtividade,
                        IdPercurso = idPercurso,
                        ListaEspera = listaEspera,
                    };

                    // Saved with the user/ip string as author. Any database error is caught below
                    // and turned into Ok = false with an empty message.
                    db.Save(item, userIp);
                }
                return new AtividadeExtraInscreverResult { Ok = true };
            }
            catch
            {
                return new AtividadeExtraInscreverResult { Ok = false, Message = "" };
            }
        }
        #endregion InscreverAlunos

        #region SaveGrelha
        /// <summary>
        /// Atualiza as observações da inscrição de um aluno
        /// </summary>
        /// <param name="id"></param>
        /// <param name="observacoes"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static Result AtualizarObservacoes(int id, string observacoes, string user, string ip)
        {
            try
            {
                var userIp = AtividadeService.GetUser(user, ip);
                using (var db = DBFactory.OpenDbConnection())
                {
                    // Only the three named columns are written, for the row whose Id matches. The
                    // affected-row count is not checked, so an unmatched id still yields success.
                    db.UpdateOnly(new Orm_AtividadeExtraAluno { Observacoes = observacoes, ModifiedBy = userIp, ModifiedOn = DateTime.Now }, x => new
                    {
                        x.Observacoes,
                        x.ModifiedBy,
                        x.ModifiedOn
                    }, x => x.Id == id);
                }
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        #endregion SaveGrelha

        #region Remover/Cancelar/Justificar Falta
        public static Result UpdateCancelar(int idInscricao)
        {
            try
            {
                // The row is kept and only flagged as cancelled. Matricular then skips it, and
                // MatricularAluno refuses any student who has a cancelled row in the activity.
                var alunoInscricao = DBFactory.GetByID<Orm_AtividadeExtraAluno>(idInscricao);
                alunoInscricao.Cancelada = true;
                using (var db = DBFactory.OpenDbConnection()) db.Save(alunoInscricao);
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Remove a inscrição de um aluno de uma atividade extra
        /// </summary>
        /// <param name="idInscricao"></param>
        /// <returns></returns>
        public static Result RemoverInscricao(int idInscricao)
        {
            try
            {
                // Deletes the row outright, unlike UpdateCancelar, which keeps it with a flag.
                DBFactory.DeleteByIdParam<Orm_AtividadeExtraAluno>(idInscricao);
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }

        }
        #endregion Remover/Cancelar/Justificar Falta

        #region Matricular/Cancelar Matricula
        /// <summary>
        /// Matricula todos os alunos com datafim a null de uma atividade e atribui dataInicio
        /// </summary>
        /// <param name="idAtividade"></param>
        /// <param name="dataInicio"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static Result Matricular(int idAtividade, DateTime dataInicio, string user, string ip)
        {
            var results = new List<AtividadeExtraMatricularResult>();
            var userIp = AtividadeService.GetUser(user, ip);

            List<Orm_AtividadeExtraAluno> registos;
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Picks the rows still waiting to be matriculated: no DataInicio and not
                // cancelled. Each row's own Id is passed on, so that exact row is the one updated.
                registos = db.SelectParam<Orm_AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && x.DataInicio == null && !x.Cancelada);
                foreach (var r in registos)
                {
                    // All students share one open connection. Each call returns its own result, so
                    // one failure does not stop the rest.
                    var result = MatricularAluno(db, idAtividade, r.IdAluno, r.Id, dataInicio, userIp, r.IdPercurso);
                    results.Add(result);
                }
            }

            // The per-student outcomes are combined by AtividadeExtraMatricularResult.BuildResult
            // into one Result.
            return AtividadeExtraMatricularResult.BuildResult(results);
        }

        /// <summary>
        /// Matricular lista de alunos
        /// </summary>
        /// <param name="models"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>

        public static Result Matricular(List<AtividadeExtraMatricularObj> models, string user, string ip)
        {
            var results = new List<AtividadeExtraMatricularResult>();
            var userIp = AtividadeService.GetUser(user, ip);

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                foreach (var m in models)
                {
                    // Each model carries its own activity, inscription, start date and percurso,
                    // so one call can cover several activities.
                    var result = MatricularAluno(db, m.IdAtividade, m.IdAluno, m.IdInscricao, m.DataInicio, userIp, m.IdPercurso);
                    results.Add(result);
                }
            }
            return AtividadeExtraMatricularResult.BuildResult(results);
        }

        /// <summary>
        /// Matricula um aluno numa atividade
        /// </summary>
        /// <param name="model"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static AtividadeExtraMatricularResult MatricularAluno(AtividadeExtraMatricularObj model, string user, string ip)
        {
            var userIp = AtividadeService.GetUser(user, ip);
            // The connection is opened here and disposed after the private overload returns. That
            // overload only uses the connection it is given.
            using (IDbConnection db = DBFactory.OpenDbConnection())
                return MatricularAluno(db, model.IdAtividade, model.IdAluno, model.IdInscricao, model.DataInicio, userIp, model.IdPercurso);
        }
        /// <summary>
        /// Matricula um aluno numa atividade
        /// </summary>
        /// <param name="db"></param>
        /// <param name="idAtividade"></param>
        /// <param name="idAluno"></param>
        /// <param name="idInscricao"></param>
        /// <param name="dataInicio"></param>
        /// <param name="userAndIp"></param>
        /// <param name="idPercurso"></param>
        /// <returns></returns>
        private static AtividadeExtraMatricularResult MatricularAluno(IDbConnection db, int idAtividade, int idAluno, int? idInscricao, DateTime dataInicio, string userAndIp, int? idPercurso = null)
        {
            // The rules below run in this order: per-type limit, cancelled row, active
            // matriculation, locating the inscription, then capacity only when a new row is
            // needed.
            var anoLetivo = AtividadeService.GetAnoLetivo(idAtividade);

            var limiteInscricoesTipo = ConfiguracoesService.CheckLimiteTipo(idAluno, idAtividade);
            // This check sits outside the try, so an exception from it reaches the caller instead
            // of becoming Ok = false.
            if (limiteInscricoesTipo)
                return new AtividadeExtraMatricularResult { Ok = false, Message = "O aluno atingiu o limite de inscrições para este tipo de atividade.", LimiteInscricoesTipo = true };

            try
            {
                var inscricoes = db.SelectParam<Orm_AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && x.IdAluno == idAluno);
                // The count is read once, before any change made here.
                var nrInscricoes = GetTotalInscricoes(idAtividade);

                // A cancelled row anywhere in this activity for this student blocks matriculation,
                // even if other rows exist.
                if (inscricoes.Any(x => x.Cancelada))
                    return new AtividadeExtraMatricularResult { Ok = false, Message = "A matrícula está cancelada", InscricaoCancelada = true };

                // Active means started and not yet ended. A row with DataFim set does not block,
                // which allows a student to be matriculated again after a period was closed.
                if (inscricoes.Any(x => x.DataInicio != null && x.DataFim == null))
                    return new AtividadeExtraMatricularResult { Ok = false, Message = "Aluno já matriculado", IsMatriculado = true };

                Orm_AtividadeExtraAluno inscricao = null;
                // With an explicit id, the row must belong to this student and activity, otherwise
                // the call fails with "Inscrição não encontrada". Without one, the first row found
                // is used.
                if (idInscricao != null)
                {
                    inscricao = inscricoes.FirstOrDefault(x => x.Id == idInscricao);
                    if (inscricao == null)
                        return new AtividadeExtraMatricularResult { Ok = false, Message = "Inscrição não encontrada" };
                }
                else
                {
                    inscricao = inscricoes.FirstOrDefault();
                }

                // A new row is created when the student has no row or the chosen row is already
                // closed. Only then is capacity checked; an existing open inscription is converted
                // without using up a new place. A closed row is left as it is, so history is kept.
                if (inscricao == null || inscricao.DataFim != null)
                {
                    //validar nr vagas
                    var maxInscricoes = AtividadeService.GetMaxInscricoes(idAtividade);
                    if (maxInscricoes > 0 && nrInscricoes >= maxInscricoes)
                        return new AtividadeExtraMatricularResult { Ok = false, Message = "Limite de inscrições atingido", LimiteInscricao = true };

                    // InscricaoManual marks rows created directly at matriculation, without a
                    // prior inscription.
                    inscricao = new Orm_AtividadeExtraAluno()
                    {
                        IdAluno = idAluno,
                        IdAtividade = idAtividade,
                        DataInscricao = DateTime.Now,
                        InscricaoManual = true
                    };
                }

                // Whether the row is new or existing, it becomes a matriculation. ListaEspera is
                // cleared, so a waiting-list student who is matriculated leaves the list.
                // IdPercurso is overwritten with the given value, which may be null.
                inscricao.MatriculaBy = userAndIp;
                inscricao.MatriculaOn = DateTime.Now;
                inscricao.IdPercurso = idPercurso;
                inscricao.DataInicio = dataInicio.Date;
                inscricao.ListaEspera = false;
                db.Save(inscricao, userAndIp);

                return new AtividadeExtraMatricularResult { Ok = true };
            }
            catch
            {
                return new AtividadeExtraMatricularResult { Ok = false, Message = "" };
            }
        }


        /// <summary>
        /// Remove a matrícula local de um aluno numa atividade - se a inscrição for uma inscrição feita na edição de um percurso , remover o registo da tabela
        /// </summary>
        /// <param name="idRegisto"></param>
        /// <returns></returns>
        public static Result RemoverMatricula(int idRegisto, string user, string ip)
        {
            try
            {
                var userIp = AtividadeService.GetUser(user, ip);
                using (var db = DBFactory.OpenDbConnection())
                {
                    var registo = db.GetByIdParam<Orm_AtividadeExtraAluno>(idRegisto);

                    // A row without a percurso goes back to being a plain inscription: its dates
                    // and matriculation audit fields are cleared, and the row stays. A percurso
                    // row is deleted instead.
                    if (registo.IdPercurso == null)
                    {
                        registo.DataInicio = null;
                        registo.DataFim = null;
                        registo.MatriculaOn = null;
                        registo.MatriculaBy = null;
                        db.Save(registo, userIp);
                    }
                    else
                        db.Delete<Orm_AtividadeExtraAluno>(x => x.Id == registo.Id);
                }
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Atualiza a data final do período de matrícula
        /// </summary>
        /// <param name="m"></param>
        /// <param name="user"></param>
        /// <param name="ip"></param>
        /// <returns></returns>
        public static Result UpdateDataTermo(AtividadeExtraMatriculaUpdateObj m, string user, string ip)
        {
            var userIp = AtividadeService.GetUser(user, ip);
            using (var db = DBFactory.OpenDbConnection())
            {
                // Not wrapped in try, so database errors reach the caller. A missing id returns an
                // error Result instead.
                var registo = db.GetByIdParam<Orm_AtividadeExtraAluno>(m.IdMatricula);
                if (registo == null)
                    return Result.FromError("Matrícula não encontrada");
                // Setting DataFim closes the matriculation. MatricularAluno then stops treating it
                // as active, and GetIdsAlunosInscritos drops the student once that date is in the
                // past.
                registo.DataFim = m.Data;
                db.Save(registo, userIp);
            }
            return new AtividadeExtraMatricularResult { Ok = true };
        }

        #endregion Matricular/Cancelar Matricula
        #region Auxiliar
        #region Consultas

        /// <summary>
        /// devolve as matrículas de um aluno no ano letivo
        /// </summary>
        /// <param name="db"></param>
        /// <param name="idAluno"></param>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        public static List<Orm_AtividadeExtraAluno> GetMatriculasAluno(IDbConnection db, int idAluno, int anoLetivo)
        {
            // "Matriculated" here means DataInicio set, so closed periods with DataFim are
            // included.
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.DataInicio != null);
        }

        /// <summary>
        /// devolve apenas as inscrições em atividades de um aluno no ano letivo
        /// </summary>
        /// <param name="db"></param>
        /// <param name="idAluno"></param>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        internal static List<Orm_AtividadeExtraAluno> GetInscricoesAlunoApenasAtividades(IDbConnection db, int idAluno, int anoLetivo)
        {
            // Keeps only rows with no percurso, meaning direct activity inscriptions.
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.IdPercurso == null);
        }

        /// <summary>
        /// devolve apenas as inscrições em percursos de um aluno no ano letivo
        /// </summary>
        /// <param name="db"></param>
        /// <param name="idAluno"></param>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        internal static List<Orm_AtividadeExtraAluno> GetInscricoesAlunoPercursos(IDbConnection db, int idAluno, int anoLetivo)
        {
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.IdPercurso != null);
        }

        /// <summary>
        /// devolve todas as inscrições em atividades e em percursos de um aluno no ano letivo
        /// </summary>
        /// <param name="idAluno"></param>
        /// <param name="anoLetivo"></param>
        /// <returns></returns>
        internal static List<Orm_AtividadeExtraAluno> GetInscricoesAlunoTodas(int idAluno, int anoLetivo)
        {
            // The only variant here that owns its connection. It opens the connection and disposes
            // it after the query.
            using (var db = DBFactory.OpenDbConnection())
                return GetInscricoesAluno(db, idAluno, anoLetivo, null);
        }

        /// <param name="db">é necessário que o chamador feche a conex</param>
        /// <param name="idAluno"></param>
        /// <param name="anoLetivo"></param>
        /// <param name="extraFilter"></param>
        /// <returns></returns>
        internal static List<Orm_AtividadeExtraAluno> GetInscricoesAluno(IDbConnection db, int idAluno, int anoLetivo, Expression<Func<Orm_AtividadeExtraAluno, bool>> extraFilter)
        {
            // Wraps the single student in an array so the multi-student query does the year and
            // filter work.
            return GetInscricoesAlunos(db, new int[] { idAluno }, anoLetivo, extraFilter);
        }

        /// <summary>
        /// Devolve os Ids dos alunos inscritos numa atividade, excluindo os que estão em lista de espera, os cancelados e os com data de fim já passada
        /// </summary>
        /// <param name="idAtividade"></param>
        /// <returns></returns>
        public static List<int> GetIdsAlunosInscritos(int idAtividade)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                var q = db.CreateExpression<Orm_AtividadeExtraAluno>()
                        .SelectDistinct(x => x.IdAluno)
                        .Where(x => x.IdAtividade == idAtividade && x.ListaEspera == false && x.Cancelada == false && ((x.DataFim == null || x.DataFim >= DateTime.Today)));
                return db.SqlList<int>(q.ToSelectStatement());
            }
        }
        #endregion Consultas
        #endregion Auxiliar
    }
}
