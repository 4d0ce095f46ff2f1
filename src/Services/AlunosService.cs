/*
 * Manages students' registrations and enrollments in extracurricular activities, stored as
 * AtividadeExtraAluno rows where DataInicio marks an enrollment, DataFim its end, ListaEspera a
 * waiting-list entry and Cancelada a cancellation. Inscrever locks the activity row, counts
 * non-cancelled rows against the activity or per-schedule limit, then saves the row, saves it on
 * the waiting list, or refuses it. The private MatricularAluno reuses an open registration or
 * creates a new row after similar limit checks, and the public Matricular overloads call it. Other
 * methods cancel, remove, end or count rows, some adding students from route links.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using UtilService = InovarServices.EnsinoBasico.UtilService;
using AtividadeExtraAluno = galnevex.Services.AtividadesExtra.Models.AtividadeExtraAluno;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// All members are static and keep no state between calls. Methods that take an IDbConnection
    /// run on the caller's connection and on any transaction open on it; the others obtain their
    /// own connection through IdentDataConnection.
    /// </summary>
    public class AlunosService
    {
        /// <summary>
        /// Registered here means every row of the activity, whatever its enrollment, waiting-list
        /// or cancelled state, because GetAlunos adds no state filter when matriculados is false.
        /// </summary>
        public static Result<List<AtividadeExtraAluno>> GetInscritos(int idAtividade)
        {
            return GetAlunos(idAtividade, false);
        }

        /// <summary>
        /// Returns only rows with DataInicio set, including ended and cancelled ones, because those
        /// flags are not filtered. A non-null idPercurso narrows the result to rows of that route.
        /// </summary>
        public static Result<List<AtividadeExtraAluno>> GetMatriculados(int idAtividade, int? idPercurso = null)
        {
            return GetAlunos(idAtividade, true, idPercurso);
        }

        /// <summary>
        /// Runs one filtered query on the registration table, then enriches each row in memory from
        /// three batched lookups: process number and name by student, class by student, and route
        /// name by route id. Lookups that miss leave the matching fields at their defaults.
        /// </summary>
        private static Result<List<AtividadeExtraAluno>> GetAlunos(int idAtividade, bool matriculados, int? idPercurso = null)
        {
            List<InovarDal.IdentOrmModel.AtividadeExtraAluno> alunos;

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var expression = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                    .Select()
                    .Where(x => x.IdAtividade == idAtividade);

                // An enrollment is a row whose DataInicio is set. Without this filter, pending
                // registrations and waiting-list entries are returned too.
                if (matriculados)
                {
                    expression.And(x => x.DataInicio != null);
                }

                if (idPercurso != null)
                {
                    expression.And(x => x.IdPercurso == idPercurso.Value);
                }

                // ToSelectStatement renders the built expression as SQL text, so SqlList runs
                // exactly the conditions added above.
                alunos = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraAluno>(expression.ToSelectStatement());
            }

            var alunosList = new List<AtividadeExtraAluno>();

            // Returning early skips the year, class, name and route lookups, which would otherwise
            // run with empty id lists.
            if (!alunos.Any())
            {
                return Result<List<AtividadeExtraAluno>>.FromOk(alunosList);
            }

            // The activity's school year selects which class each student is shown in, since a
            // student's class can differ from one year to the next.
            var anoLetivo = AtividadeService.GetAnoLetivo(idAtividade);

            // A student can hold several rows for the same activity, for example one ended and one
            // current enrollment. Distinct ids keep the batched lookups from repeating a student.
            var idsAlunos = alunos.Select(x => x.IdAluno).Distinct().ToList();

            var turmasAlunos = AlunoTurmaService.GetTurmasAlunos(
                idsAlunos,
                anoLetivo,
                false,
                false,
                false);

            var hashAlunos = UtilService.HashProcessosENomesAlunos(idsAlunos);

            var hashNomePercursos = PercursosService.HashNomePercursos(
                alunos.Where(x => x.IdPercurso != null).Select(x => x.IdPercurso.Value).ToList());

            foreach (var aluno in alunos)
            {
                // A student missing from the name lookup still appears, with process number 0 and
                // an empty name.
                var alunoSI = hashAlunos.Try(aluno.IdAluno, Tuple.Create(0, ""));

                var item = new AtividadeExtraAluno()
                {
                    DataInscricao = aluno.DataInscricao,
                    DataInicio = aluno.DataInicio,
                    DataFim = aluno.DataFim,
                    Id = aluno.Id,
                    IdPercurso = aluno.IdPercurso,
                    IdAluno = aluno.IdAluno,
                    Processo = alunoSI.Item1,
                    Nome = alunoSI.Item2,
                    Cancelado = aluno.Cancelada,
                    ListaEspera = aluno.ListaEspera,
                    IdHorario = aluno.IdHorario,
                    Observacoes = aluno.Observacoes,
                    MatriculaBy = aluno.MatriculaBy,
                    MatriculaOn = aluno.MatriculaOn,
                    RegistoBy  = aluno.CreatedBy,
                    RegistoOn = aluno.DataInscricao
                };

                // A route id without a matching name leaves NomePercurso unset instead of failing.
                if (aluno.IdPercurso != null)
                {
                    if (hashNomePercursos.ContainsKey(aluno.IdPercurso.Value))
                    {
                        item.NomePercurso = hashNomePercursos[aluno.IdPercurso.Value];
                    }
                }

                // Students with no class in the activity's school year get no Turma.
                // GetNomeTurmaComAno joins the class name and year with a space.
                if (turmasAlunos.ContainsKey(aluno.IdAluno))
                {
                    item.Turma = turmasAlunos[aluno.IdAluno].GetNomeTurmaComAno(" ");
                }

                alunosList.Add(item);
            }

            return Result<List<AtividadeExtraAluno>>.FromOk(alunosList);
        }

        /// <summary>
        /// Registers each student in turn through Inscrever, using the model's schedule and no
        /// route. It then builds one message from the counts, so a partial success still returns a
        /// failed Result that carries the details.
        /// </summary>
        public static Result InscreverAlunosAtividade(AtividadeExtraInscreverAtividadeObj model, string user, string ip)
        {
            if(model.IdsAlunos == null || !model.IdsAlunos.Any())
            {
                return Result.FromOk("Sem alunos para inscrever");
            }

            var total = 0;
            var totalListaEspera = 0;
            string erroEspecial = null;

            foreach(var idAluno in model.IdsAlunos)
            {
                // Each call opens its own connection and transaction, so students registered
                // before a failure stay registered.
                var ins = Inscrever(model.IdAtividade, idAluno, user, ip, null, model.IdHorario);

                if (ins.Ok)
                {
                    total++;
                    if (ins.ListaEspera)
                    {
                        totalListaEspera++;
                    }
                }
                else if(ins.LimiteInscricoes || ins.HorarioObrigatorio)
                {
                    // A full limit or a missing schedule would stop every remaining student in the
                    // same way, so the loop stops here. Students never attempted count as not
                    // registered. Other failures, such as the per-type limit or a caught
                    // exception, only skip that student.
                    erroEspecial = ins.Message;
                    break;
                }
            }

            // Example: 5 students, 3 saved, the 4th hits the limit. total is 3, so ok is false and
            // the message reads "3 alunos inscritos com sucesso." with "2 alunos não inscritos."
            // on the next line, followed by the limit message.
            var totalAlunos = model.IdsAlunos.Count;
            var ok = totalAlunos == total;

            var msg = "";
            if(total != totalAlunos)
            {
                if(total == 0)
                {
                    if(totalAlunos == 1)
                    {
                        msg = "Não foi possível inscrever o aluno.";
                    }
                    else
                    {
                        msg = "Não foi possível inscrever os alunos.";
                    }
                    
                }
                else
                {
                    msg = string.Format("{0} alunos inscritos com sucesso.{1}{2} alunos não inscritos.", total, Environment.NewLine, totalAlunos - total);
                }

                if(erroEspecial != null)
                {
                    msg += Environment.NewLine + erroEspecial;
                }
            }

            // Waiting-list entries count as successful registrations. Their note is added even
            // when every student succeeded, and in that case it is the whole message.
            if (totalListaEspera > 0)
            {
                msg += (msg.Length > 0 ? Environment.NewLine : "")
                    + (totalListaEspera == 1 ? "1 aluno ficou em lista de espera." : $"{totalListaEspera} alunos ficaram em lista de espera.");
            }

            return new Result(ok, msg);
        }

        public static AtividadeExtraInscreverResult Inscrever(AtividadeExtraInscreverObj model, string user, string ip)
        {
            return Inscrever(model.IdAtividade, model.IdAluno, user, ip);
        }

        /// <summary>
        /// Decides whether the student is registered normally, placed on the waiting list, or
        /// refused. The count and the insert happen inside one transaction, under a lock on the
        /// activity row. Any exception returns a failure with an empty message.
        /// </summary>
        public static AtividadeExtraInscreverResult Inscrever(int idAtividade, int idAluno, string user, string ip, int? idPercurso = null, int? idHorario = null)
        {
            var anoLetivo = AtividadeService.GetAnoLetivo(idAtividade);
            var userAndIp = AtividadeService.GetUser(user, ip);

            try
            {
                using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                {
                    using (var transaction = db.OpenTransaction())
                    {
                        // The update lock is held until the transaction ends, so concurrent
                        // registrations for the same activity wait here. Without it, two callers
                        // could both read a count below the limit and both save, overfilling the
                        // activity.
                        BloquearAtividade(db, idAtividade);

                        var atividade = db.GetById<InovarDal.IdentOrmModel.AtividadeExtra>(idAtividade);
                        
                        // In schedule mode this default message is replaced by one that names the
                        // full schedule.
                        var limiteInscricoesError = "Limite de inscrições atingido";

                        var usaLimitesPorHorario = UsaLimitesPorHorario(db, atividade);

                        // (total para limitar, max inscrições)
                        long totalLimitar;
                        int maxInscricoes;

                        if (usaLimitesPorHorario)
                        {
                            // A schedule from another activity is treated like a missing one, so a
                            // caller cannot count against a different activity's limits.
                            var horario = (idHorario != null ? db.GetById<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(idHorario.Value) : null);

                            if (horario == null || horario.IdAtividade != idAtividade)
                            {
                                return new AtividadeExtraInscreverResult()
                                {
                                    Ok = false,
                                    Message = "Escolha de horário obrigatória",
                                    HorarioObrigatorio = true
                                };
                            }

                            var idH = horario.Id;

                            // The count includes waiting-list rows and ended enrollments, because
                            // only Cancelada is excluded. The schedule limit therefore counts
                            // every live row in that schedule.
                            totalLimitar = db.Count<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && x.IdHorario == idH && !x.Cancelada);
                            maxInscricoes = horario.MaxInscricoes;

                            limiteInscricoesError = "Limite de inscrições atingido no horário " + ConsultaEmailService.FormatHorario(horario);
                        }
                        else
                        {
                            totalLimitar = db.Count<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && !x.Cancelada);
                            maxInscricoes = atividade.MaxInscricoes;
                        }

                        // A limit of 0 means unlimited. Example: MaxInscricoes 20 with 20
                        // non-cancelled rows gives listaEspera true, so the 21st registration goes
                        // to the waiting list or is refused.
                        var listaEspera = maxInscricoes > 0 && totalLimitar >= maxInscricoes;

                        if (listaEspera)
                        {
                            // Whether an activity type accepts a waiting list is read from that
                            // school year's configuration. A type missing from it is treated as
                            // not accepting one.
                            var tipos = ConfiguracoesService.GetConfig(anoLetivo).Value.Tipos;

                            var tipo = tipos.FirstOrDefault(x => x.Tipo == atividade.Tipo);

                            // Se não usa lista de espera, então o limite foi atingido
                            if (tipo == null || !tipo.ListaEspera)
                            {
                                return new AtividadeExtraInscreverResult()
                                {
                                    Ok = false,
                                    Message = limiteInscricoesError,
                                    LimiteInscricoes = true,
                                    LimiteInscricoesHorario = usaLimitesPorHorario
                                };
                            }
                        }

                        // Verificar o limite de inscrições por aluno do tipo
                        if (ConfiguracoesService.CheckLimiteTipo(idAluno, idAtividade))
                        {
                            // Returning before Commit leaves the transaction uncommitted.
                            // Disposing it writes nothing and releases the activity lock. The same
                            // holds for the earlier returns.
                            return new AtividadeExtraInscreverResult()
                            {
                                Ok = false,
                                Message = "O aluno atingiu o limite de inscrições para este tipo de atividade.",
                                LimiteInscricoesTipo = true
                            };
                        }

                        // A new row always starts without DataInicio, so it is a registration and
                        // not an enrollment. Enrollment happens later, through MatricularAluno.
                        var aluno = new InovarDal.IdentOrmModel.AtividadeExtraAluno();

                        aluno.DataInscricao = DateTime.Now;
                        aluno.IdAluno = idAluno;
                        aluno.IdAtividade = idAtividade;
                        aluno.IdPercurso = idPercurso;
                        aluno.ListaEspera = listaEspera;
                        aluno.IdHorario = idHorario;

                        db.Save(aluno, userAndIp);

                        // Committing saves the row and releases the update lock taken by
                        // BloquearAtividade.
                        transaction.Commit();

                        return new AtividadeExtraInscreverResult()
                        {
                            Ok = true,
                            ListaEspera = listaEspera
                        };
                    }
                }
            }
            catch
            {
                // Exceptions, including those from the lookups above, end here with an empty
                // message. InscreverAlunosAtividade then counts the student as not registered and
                // continues with the next one.
                return new AtividadeExtraInscreverResult()
                {
                    Ok = false,
                    Message = ""
                };
            }
        }

        /// <summary>
        /// Schedule mode applies only when the activity exists, has EscolhaUnicaHorario set, and at
        /// least one of its schedules has a positive MaxInscricoes. In that mode every registration
        /// must name one of its schedules, even if the chosen schedule has no limit.
        /// </summary>
        internal static bool UsaLimitesPorHorario(System.Data.IDbConnection db, InovarDal.IdentOrmModel.AtividadeExtra atividade)
        {
            if (atividade == null || !atividade.EscolhaUnicaHorario)
            {
                return false;
            }

            var idAtividade = atividade.Id;

            return db.Count<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade && x.MaxInscricoes > 0) > 0;
        }

        private static void BloquearAtividade(System.Data.IDbConnection db, int idAtividade)
        {
            // The selected value is discarded; the query runs only to take the row-level update
            // lock. It needs an open transaction on db to last beyond the statement.
            _ = db.SqlScalar<int>("SELECT Id FROM dbo.AtividadeExtra WITH (UPDLOCK, ROWLOCK) WHERE Id = @idAtividade", new { idAtividade });
        }

        /// <summary>
        /// Updates only the observation and modification audit columns, so the rest of the row is
        /// untouched. An id that matches no row updates nothing and still returns success.
        /// </summary>
        public static Result AtualizarObservacoes(int id, string observacoes, string user, string ip)
        {
            try
            {
                var userAndIp = AtividadeService.GetUser(user, ip);

                using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                {
                    db.UpdateOnly(
                        new InovarDal.IdentOrmModel.AtividadeExtraAluno() { Observacoes = observacoes, ModifiedBy = userAndIp, ModifiedOn = DateTime.Now },
                        x => new { x.Observacoes, x.ModifiedBy, x.ModifiedOn },
                        x => x.Id == id);
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Runs on the caller's connection, so it joins any transaction the caller has open. All
        /// ids are cancelled in a single UPDATE; ids that match no row are ignored. Cancelled rows
        /// stop counting toward limits, and they block later enrollment of that student in that
        /// activity.
        /// </summary>
        public static Result CancelarInscricoes(System.Data.IDbConnection db, List<int> idsInscricoes, string user, string ip)
        {
            if (idsInscricoes == null || !idsInscricoes.Any())
            {
                return Result.FromError("Não existem inscrições para cancelar.");
            }

            var userCIp = AtividadeService.GetUser(user, ip);

            try
            {
                db.UpdateOnly(
                    new InovarDal.IdentOrmModel.AtividadeExtraAluno() { Cancelada = true, ModifiedBy = userCIp, ModifiedOn = DateTime.Now },
                    x => new { x.Cancelada, x.ModifiedBy, x.ModifiedOn },
                    x => Sql.In(x.Id, idsInscricoes)
                );

                return Result.FromOk();
            }
            catch (Exception)
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Marks one registration as cancelled and writes a log entry, both in one transaction, so
        /// the cancellation and its log are committed together or not at all.
        /// </summary>
        public static Result UpdateCancelar(int idInscricao, string user = null, string ip = null)
        {
            var userAndIp = AtividadeService.GetUser(user, ip);

            try
            {
                using(var db = IdentDataConnection.DBFactory.OpenDbConnection())
                {
                    using (var transaction = db.OpenTransaction())
                    {
                        // The row is read first only to give the log its student, activity and
                        // route. If the id matches nothing, the log receives nulls.
                        var insc = db.GetById<InovarDal.IdentOrmModel.AtividadeExtraAluno>(idInscricao);

                        db.UpdateOnly(
                            new InovarDal.IdentOrmModel.AtividadeExtraAluno() { Cancelada = true, ModifiedBy = userAndIp, ModifiedOn = DateTime.Now },
                            x => new { x.Cancelada, x.ModifiedBy, x.ModifiedOn },
                            x => x.Id == idInscricao
                        );

                        AtividadeExtraLogService.Registar(db, "Inscrição cancelada", userAndIp, insc?.IdAluno, insc?.IdAtividade, insc?.IdPercurso);

                        transaction.Commit();
                    }
                }

                return Result.FromOk();
            }
            catch (Exception)
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Deletes the row outright instead of flagging it, so it disappears from every count and
        /// list. The log entry is committed in the same transaction.
        /// </summary>
        public static Result RemoverInscricao(int idInscricao, string user = null, string ip = null)
        {
            var userAndIp = AtividadeService.GetUser(user, ip);

            try
            {
                using(var db = IdentDataConnection.DBFactory.OpenDbConnection())
                {
                    using (var transaction = db.OpenTransaction())
                    {
                        // This read must come before the delete, since the student, activity and
                        // route ids for the log are unavailable once the row is gone.
                        var insc = db.GetById<InovarDal.IdentOrmModel.AtividadeExtraAluno>(idInscricao);

                        db.DeleteById<InovarDal.IdentOrmModel.AtividadeExtraAluno>(idInscricao);

                        AtividadeExtraLogService.Registar(db, "Inscrição removida", userAndIp, insc?.IdAluno, insc?.IdAtividade, insc?.IdPercurso);

                        transaction.Commit();
                    }
                }

                return Result.FromOk();
            }
            catch (Exception)
            {
                return Result.FromError("Não foi possível concluir a operação.");
            }
        }

        /// <summary>
        /// Enrolls every pending, non-cancelled registration of the activity with the same start
        /// date, on one shared connection. Each row goes through MatricularAluno with its own id,
        /// so the existing row is reused. Each student's result is collected for BuildResult.
        /// </summary>
        public static Result Matricular(int idAtividade, DateTime dataInicio, string user, string ip)
        {
            var results = new List<AtividadeExtraMatricularResult>();

            var userAndIp = AtividadeService.GetUser(user, ip);

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Pending means DataInicio is null. Waiting-list rows are included, and enrolling
                // them clears ListaEspera.
                var inscricoes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && x.DataInicio == null && !x.Cancelada);

                foreach (var inscricao in inscricoes)
                {
                    var res = MatricularAluno(
                        db,
                        idAtividade,
                        inscricao.IdAluno,
                        inscricao.Id,
                        dataInicio,
                        userAndIp,
                        inscricao.IdPercurso);

                    results.Add(res);
                }
            }

            return AtividadeExtraMatricularResult.BuildResult(results);
        }

        /// <summary>
        /// Enrolls each model on one shared connection. A failure for one model is recorded in its
        /// result and does not stop the others.
        /// </summary>
        public static Result Matricular(List<AtividadeExtraMatricularObj> models, string user, string ip)
        {
            var results = new List<AtividadeExtraMatricularResult>();

            var userAndIp = AtividadeService.GetUser(user, ip);

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                foreach (var model in models)
                {
                    var res = MatricularAluno(
                        db,
                        model.IdAtividade,
                        model.IdAluno,
                        model.IdInscricao,
                        model.DataInicio,
                        userAndIp,
                        model.IdPercurso,
                        model.IdHorario);

                    results.Add(res);
                }
            }

            return AtividadeExtraMatricularResult.BuildResult(results);
        }

        /// <summary>
        /// Enrolls a single student on its own connection and returns that student's result
        /// directly, without the aggregation done by BuildResult.
        /// </summary>
        public static AtividadeExtraMatricularResult MatricularAluno(AtividadeExtraMatricularObj model, string user, string ip)
        {
            var userAndIp = AtividadeService.GetUser(user, ip);

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return MatricularAluno(
                    db,
                    model.IdAtividade,
                    model.IdAluno,
                    model.IdInscricao,
                    model.DataInicio,
                    userAndIp,
                    model.IdPercurso,
                    model.IdHorario);
            }
        }

        /// <summary>
        /// Checks are made in a fixed order: per-type limit, then any cancelled row, then any open
        /// enrollment, then the registration to reuse. Limit checks apply only when a new row must
        /// be created. The row ends with DataInicio set and ListaEspera cleared. Nothing here opens
        /// a transaction.
        /// </summary>
        private static AtividadeExtraMatricularResult MatricularAluno(System.Data.IDbConnection db, int idAtividade, int idAluno, int? idInscricao, DateTime dataInicio, string userAndIp,
            int? idPercurso = null,
            int? idHorario = null)
        {
            var anoLetivo = AtividadeService.GetAnoLetivo(idAtividade);

            // This check sits outside the try, so anything it throws is not turned into a failed
            // result here.
            if (ConfiguracoesService.CheckLimiteTipo(idAluno, idAtividade))
            {
                return new AtividadeExtraMatricularResult()
                {
                    Ok = false,
                    Message = "O aluno atingiu o limite de inscrições para este tipo de atividade.",
                    LimiteInscricoesTipo = true
                };
            }

            try
            {
                // Loads every row this student has for the activity, so that cancellation,
                // open-enrollment and reuse can all be decided from one query.
                var records = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade
                        && x.IdAluno == idAluno);

                // Total of non-cancelled rows in the activity, waiting-list and ended rows
                // included. It is used only by the general limit check below.
                var totalInscricoes = GetTotalInscricoes(idAtividade);

                // A single cancelled row blocks enrollment in this activity, even when the student
                // also has other rows in it.
                if (records.Any(x => x.Cancelada))
                {
                    return new AtividadeExtraMatricularResult()
                    {
                        Ok = false,
                        Message = "A matrícula está cancelada",
                        InscricaoCancelada = true
                    };
                }

                // An open enrollment has a start date and no end date. Rows that have ended do not
                // block re-enrollment, which creates a new row further down.
                if (records.Any(x => x.DataInicio != null && x.DataFim == null))
                {
                    return new AtividadeExtraMatricularResult()
                    {
                        Ok = false,
                        Message = "Aluno já matriculado",
                        IsMatriculado = true
                    };
                }

                InovarDal.IdentOrmModel.AtividadeExtraAluno record = null;

                // An explicit registration id must belong to this student and activity. Otherwise
                // any existing row is reused, and the first one returned is taken.
                if (idInscricao != null)
                {
                    record = records.FirstOrDefault(x => x.Id == idInscricao.Value);

                    if (record == null)
                    {
                        return new AtividadeExtraMatricularResult()
                        {
                            Ok = false,
                            Message = "Inscrição não encontrada"
                        };
                    }
                }
                else
                {
                    record = records.FirstOrDefault();
                }

                // The limits are checked only when a new row will be written. A reused
                // registration without DataFim is already included in the non-cancelled counts, so
                // enrolling it does not raise them.
                if (record == null || record.DataFim != null)
                {
                    var atividade = db.GetById<InovarDal.IdentOrmModel.AtividadeExtra>(idAtividade);
                    
                    var usaLimitesPorHorario = UsaLimitesPorHorario(db, atividade);

                    var acharLimiteGeral = true;

                    if (usaLimitesPorHorario)
                    {
                        var horario = (idHorario != null ? db.GetById<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(idHorario.Value) : null);

                        if (horario == null || horario.IdAtividade != idAtividade)
                        {
                            return new AtividadeExtraMatricularResult()
                            {
                                Ok = false,
                                Message = "Escolha de horário obrigatória"
                            };
                        }

                        var idH = horario.Id;

                        // The schedule count works as it does in Inscrever, but a full schedule
                        // refuses the enrollment here instead of sending it to the waiting list.
                        var totalHorario = db.Count<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade && x.IdHorario == idH && !x.Cancelada);

                        if (horario.MaxInscricoes > 0 && totalHorario >= horario.MaxInscricoes)
                        {
                            return new AtividadeExtraMatricularResult()
                            {
                                Ok = false,
                                Message = "Limite de inscrições atingido no horário " + ConsultaEmailService.FormatHorario(horario),
                                LimiteInscricao = true
                            };
                        }

                        // A schedule-mode activity is bounded only by its schedule limit, so the
                        // general activity limit is skipped.
                        acharLimiteGeral = false;
                    }

                    if (acharLimiteGeral && atividade.MaxInscricoes > 0 && totalInscricoes >= atividade.MaxInscricoes)
                    {
                        return new AtividadeExtraMatricularResult()
                        {
                            Ok = false,
                            Message = "Limite de inscrições atingido",
                            LimiteInscricao = true
                        };
                    }
                }

                // The new row is marked InscricaoManual to distinguish it from rows created by
                // Inscrever. Its registration date is the route's registration date when one
                // exists, otherwise the current time.
                if (record == null || record.DataFim != null)
                {
                    record = new InovarDal.IdentOrmModel.AtividadeExtraAluno();

                    record.IdHorario = idHorario;
                    record.IdAluno = idAluno;
                    record.IdAtividade = idAtividade;
                    record.DataInscricao = GetDataInscricaoPercurso(db, idPercurso, idAtividade, idAluno) ?? DateTime.Now;
                    record.InscricaoManual = true;
                }

                record.MatriculaBy = userAndIp;
                record.MatriculaOn = DateTime.Now;

                record.IdPercurso = idPercurso;
                // Only the date part is kept, so a start time passed in from the caller is
                // dropped.
                record.DataInicio = dataInicio.Date;
                // Clearing ListaEspera promotes a waiting-list registration into a regular
                // enrollment.
                record.ListaEspera = false;

                // Save inserts the new row or updates the reused one, recording userAndIp.
                db.Save(record, userAndIp);

                return new AtividadeExtraMatricularResult()
                {
                    Ok = true
                };
            }
            catch
            {
                return new AtividadeExtraMatricularResult()
                {
                    Ok = false,
                    Message = ""
                };
            }
        }

        /// <summary>
        /// Retorna a data de quando o aluno foi inscrito no percurso
        /// ou null
        /// </summary>
        private static DateTime? GetDataInscricaoPercurso(System.Data.IDbConnection db, int? idPercurso, int idAtividade, int idAluno)
        {
            if (idPercurso == null)
            {
                return null;
            }

            var idAtividadePercurso = db
                .Select<AtividadeExtraPercursoAtividade>(
                    x => x.IdPercurso == idPercurso.Value
                        && x.IdAtividade == idAtividade)
                .Select(x => x.Id)
                .FirstOrDefault();

            // FirstOrDefault on an int sequence yields 0 when the route has no link to this
            // activity, so 0 means no link here.
            if (idAtividadePercurso == 0)
            {
                return null;
            }

            var inscricoes = db
                .Select<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(
                    x => x.IdAtividadePercurso == idAtividadePercurso
                        && x.IdAluno == idAluno);

            // If the student has several registrations for the linked route activity, only the
            // first returned supplies the date.
            return inscricoes
                .Select(x => x.CreatedOn)
                .FirstOrDefault();
        }

        /// <summary>
        /// Undoes an enrollment. A row without a route goes back to being a pending registration; a
        /// route row is deleted. Any failure, including a missing row, is caught and returns an
        /// error with an empty message.
        /// </summary>
        public static Result RemoverMatricula(int idRegisto, string user, string ip)
        {
            try
            {
                var userAndIp = AtividadeService.GetUser(user, ip);

                using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
                {
                    var registo = db.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtraAluno>(idRegisto);

                    // Clearing both dates and the enrollment audit fields makes the row pending
                    // again, so Matricular can pick it up later.
                    if (registo.IdPercurso == null)
                    {
                        registo.DataInicio = null;
                        registo.DataFim = null;
                        registo.MatriculaOn = null;
                        registo.MatriculaBy = null;

                        db.Save(registo, userAndIp);
                    }
                    else
                    {
                        // Apagar inscrição do percurso
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.Id == registo.Id);
                    }
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Sets the enrollment end date, which may be null, without checking that DataInicio is
        /// set. No catch surrounds the database calls, so their exceptions reach the caller.
        /// </summary>
        public static Result UpdateDataTermo(AtividadeExtraMatriculaUpdateObj m, string user, string ip)
        {
            var userAndIp = AtividadeService.GetUser(user, ip);

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var registo = db.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtraAluno>(m.IdMatricula);

                if (registo == null)
                {
                    return Result.FromError("Matrícula não encontrada");
                }
                
                // An end date before today drops the student from GetIdsAlunosInscritos and from
                // the dated totals. A null date makes the enrollment open again.
                registo.DataFim = m.Data;
                
                db.Save(registo, userAndIp);
            }

            // A successful update returns an AtividadeExtraMatricularResult with Ok set and no
            // message.
            return new AtividadeExtraMatricularResult()
            {
                Ok = true
            };
        }

        /// <summary>
        /// Returns enrollments, including ended ones, of one student in activities of the given
        /// school year.
        /// </summary>
        public static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetMatriculasAluno(System.Data.IDbConnection db, int idAluno, int anoLetivo)
        {
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.DataInicio != null);
        }

        /// <summary>
        /// Returns the student's rows for activities joined directly, without a route.
        /// </summary>
        internal static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetInscricoesAlunoApenasAtividades(System.Data.IDbConnection db, int idAluno, int anoLetivo)
        {
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.IdPercurso == null);
        }

        /// <summary>
        /// Returns the student's rows created through a route.
        /// </summary>
        internal static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetInscricoesAlunoPercursos(System.Data.IDbConnection db, int idAluno, int anoLetivo)
        {
            return GetInscricoesAluno(db, idAluno, anoLetivo, x => x.IdPercurso != null);
        }

        /// <summary>
        /// Returns every row of the student in that school year, using a connection opened here.
        /// </summary>
        internal static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetInscricoesAlunoTodas(int idAluno, int anoLetivo)
        {
            using var db = IdentDataConnection.DBFactory.OpenDbConnection();

            return GetInscricoesAluno(db, idAluno, anoLetivo, null);
        }

        internal static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetInscricoesAluno(System.Data.IDbConnection db, int idAluno, int anoLetivo, System.Linq.Expressions.Expression<Func<InovarDal.IdentOrmModel.AtividadeExtraAluno, bool>> extraFilter)
        {
            return GetInscricoesAlunos(db, new[] { idAluno }, anoLetivo, extraFilter);
        }

        /// <summary>
        /// Joins each row to its activity so the school year can be filtered on the activity.
        /// extraFilter is then added with AND. An empty or null id list returns an empty list
        /// without querying.
        /// </summary>
        internal static List<InovarDal.IdentOrmModel.AtividadeExtraAluno> GetInscricoesAlunos(System.Data.IDbConnection db, IEnumerable<int> idsAlunos, int anoLetivo, System.Linq.Expressions.Expression<Func<InovarDal.IdentOrmModel.AtividadeExtraAluno, bool>> extraFilter)
        {
            if (idsAlunos == null || !idsAlunos.Any())
            {
                return new List<InovarDal.IdentOrmModel.AtividadeExtraAluno>();
            }

            var sql = new ServiceStack.OrmLite.JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                .Join<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.Id, z => z.IdAtividade)
                .SelectAll<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                .Where<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => Sql.In(x.IdAluno, idsAlunos))
                .And<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

            if (extraFilter != null)
            {
                sql.And(extraFilter);
            }

            return db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraAluno>(sql.ToSql());
        }

        /// <summary>
        /// Maps registration row ids to the distinct activity ids they belong to. Ids that match no
        /// row contribute nothing.
        /// </summary>
        public static List<int> GetIdsAtividades(List<int> idsRegistoAluno)
        {
            if (idsRegistoAluno == null || !idsRegistoAluno.Any())
            {
                return new List<int>();
            }

            List<int> res;

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                res = db.SqlList<int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                    .SelectDistinct(x => x.IdAtividade)
                    .Where(x => Sql.In(x.Id, idsRegistoAluno))
                    .GroupBy(x => x.IdAtividade)
                    .ToSelectStatement());
            }

            return res;
        }

        /// <summary>
        /// Counts every non-cancelled row of the activity, including waiting-list rows and ended
        /// enrollments. It is the figure MatricularAluno compares with the activity's
        /// MaxInscricoes.
        /// </summary>
        public static int GetTotalInscricoes(int idAtividade)
        {
            return IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtraAluno, int>(
                x => Sql.Count(x.Id),
                z => z.IdAtividade == idAtividade && !z.Cancelada);
        }

        /// <summary>
        /// Returns distinct students currently occupying a place: not waiting, not cancelled, and
        /// with no end date or one that is today or later.
        /// </summary>
        public static List<int> GetIdsAlunosInscritos(int idAtividade)
        {
            List<int> idsAlunos;
            
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                idsAlunos = db.SqlList<int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                .SelectDistinct(x => x.IdAluno)
                .Where(x => x.IdAtividade == idAtividade
                        && !x.ListaEspera
                        && !x.Cancelada
                        && (x.DataFim == null || x.DataFim >= DateTime.Today))
                    .ToSelectStatement());
            }

            return idsAlunos;
        }
        /// <summary>
        /// Counts distinct students in the activity, adding those registered through any route
        /// linked to it. Route registrations get no waiting, cancelled or end-date filter.
        /// </summary>
        public static int GetTotalAlunosAtividade(int idAtividade)
        {
            var idsAlunos = GetIdsAlunosInscritos(idAtividade);

            // Count percursos
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var idsAtivsPercurso = db.Select<AtividadeExtraPercursoAtividade>(x => x.IdAtividade == idAtividade).Select(x => x.Id).ToList();

                if (idsAtivsPercurso.Any())
                {
                    var idsAlunosPercurso = db.Select<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(x => Sql.In(x.IdAtividadePercurso, idsAtivsPercurso))
                        .Select(x => x.IdAluno).Distinct().ToList();
                    
                    // Union removes duplicates, so a student both registered directly and through
                    // a route counts once. Example: direct {1, 2, 3} and route {3, 4} give 4.
                    return idsAlunos.Union(idsAlunosPercurso).Count();
                }
            }

            return idsAlunos.Count();
        }

        /// <summary>
        /// Batch form of GetTotalAlunosAtividade: one query per table, then per-activity sets of
        /// student ids that count each student once. Every requested id gets a key, 0 when it has
        /// no students. A repeated id makes ToDictionary throw.
        /// </summary>
        public static Dictionary<int, int> GetTotalAlunosAtividades(List<int> idsAtividades)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Uses the same filters as GetIdsAlunosInscritos, applied to all requested
                // activities at once.
                var alunos = db.Select<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => Sql.In(x.IdAtividade, idsAtividades) && !x.ListaEspera && !x.Cancelada && (x.DataFim == null || x.DataFim >= DateTime.Today));

                var alunosPorAtividade = alunos
                    .GroupBy(x => x.IdAtividade)
                    .ToDictionary(g => g.Key, g => new HashSet<int>(g.Select(x => x.IdAluno)));

                var ativsPercurso = db.Select<AtividadeExtraPercursoAtividade>(x => Sql.In(x.IdAtividade, idsAtividades));

                if (ativsPercurso.Any())
                {
                    var papIds = ativsPercurso.Select(x => x.Id).ToList();

                    var insc = db.Select<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(x => Sql.In(x.IdAtividadePercurso, papIds));

                    // One activity can be linked to several routes, so the lookup gathers every
                    // link id for each activity.
                    var papsByAtiv = ativsPercurso.ToLookup(x => x.IdAtividade, x => x.Id);

                    foreach (var idAtividade in idsAtividades)
                    {
                        var papIdsAtiv = papsByAtiv[idAtividade].ToList();

                        if (papIdsAtiv.Any())
                        {
                            if (!alunosPorAtividade.ContainsKey(idAtividade))
                                alunosPorAtividade[idAtividade] = new HashSet<int>();

                            foreach (var i in insc.Where(x => papIdsAtiv.Contains(x.IdAtividadePercurso)))
                            {
                                alunosPorAtividade[idAtividade].Add(i.IdAluno);
                            }
                        }
                    }
                }

                return idsAtividades.ToDictionary(id => id, id => alunosPorAtividade.ContainsKey(id) ? alunosPorAtividade[id].Count : 0);
            }
        }

        /// <summary>
        /// Counts rows, not distinct students, with no end date or one that is today or later.
        /// Cancelled and waiting-list rows are included. Activities with no matching rows are
        /// missing from the dictionary rather than mapped to 0.
        /// </summary>
        public static Dictionary<int, int> GetTotalInscricoesAtividades(List<int> idsAtividades)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetDictionary<int, int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                    .Select(x => new { x.IdAtividade, Total = Sql.Count(x.IdAluno) })
                    .Where(x => Sql.In(x.IdAtividade, idsAtividades) && (x.DataFim == null || x.DataFim >= DateTime.Today))
                    .GroupBy(x => x.IdAtividade)
                    .ToSelectStatement());
            }
        }

        /// <summary>
        /// Counts rows without an end date that are not cancelled, waiting-list rows included.
        /// Activities with no match are missing from the result.
        /// </summary>
        public static Dictionary<int, int> GetTotalInscricoesAtivasAtividades(List<int> idsAtividades)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetDictionary<int, int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                    .Select(x => new { x.IdAtividade, Total = Sql.Count(x.IdAluno) })
                    .Where(x => Sql.In(x.IdAtividade, idsAtividades) && x.DataFim == null && x.Cancelada == false)
                    .GroupBy(x => x.IdAtividade)
                    .ToSelectStatement());
            }
        }

        /// <summary>
        /// Counts waiting-list rows that are neither ended nor cancelled. Activities without such
        /// rows are missing from the result.
        /// </summary>
        public static Dictionary<int, int> GetTotalListaEsperaAtividades(List<int> idsAtividades)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                return db.GetDictionary<int, int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                    .Select(x => new { x.IdAtividade, Total = Sql.Count(x.IdAluno) })
                    .Where(x => Sql.In(x.IdAtividade, idsAtividades) && x.DataFim == null && x.ListaEspera && x.Cancelada == false)
                    .GroupBy(x => x.IdAtividade)
                    .ToSelectStatement());
            }
        }

        /// <summary>
        /// Totais por IdHorario: Inscritos (confirmados, sem lista de espera nem cancelados) e ListaEspera (em lista de espera, não cancelados)
        /// </summary>
        public static Dictionary<int, TotaisHorario> GetTotaisPorHorario(List<int> idsAtividades)
        {
            // An empty or null list returns before any connection is opened.
            if (idsAtividades == null || !idsAtividades.Any())
            {
                return new Dictionary<int, TotaisHorario>();
            }

            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Today's date is taken once, so every group is compared with the same date.
                var hoje = DateTime.Today;

                var alunos = db.Select<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x =>
                    Sql.In(x.IdAtividade, idsAtividades) &&
                    x.IdHorario != null &&
                    !x.Cancelada);

                // Rows without a schedule are excluded by the query, so only schedules with at
                // least one non-cancelled row appear as keys. Inscritos counts distinct students;
                // ListaEspera counts rows.
                return alunos
                    .GroupBy(x => x.IdHorario.Value)
                    .ToDictionary(
                        g => g.Key,
                        g => new TotaisHorario
                        {
                            Inscritos = g.Where(x => !x.ListaEspera && (x.DataFim == null || x.DataFim >= hoje)).Select(x => x.IdAluno).Distinct().Count(),
                            ListaEspera = g.Count(x => x.ListaEspera && x.DataFim == null)
                        });
            }
        }

        /// <summary>
        /// Holds the two totals of one schedule, as returned by GetTotaisPorHorario.
        /// </summary>
        public class TotaisHorario
        {
            public int Inscritos { get; set; }
            public int ListaEspera { get; set; }
        }
    }
}
