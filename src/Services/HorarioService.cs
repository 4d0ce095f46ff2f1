/*
 * Reads and writes extracurricular activity timetable events stored as one row per teacher per
 * occurrence, and turns them into view models for teachers, activities and students. GetHorario is
 * the main read: it filters rows by year, whole-day range and optional activity or teacher, then
 * adds room names, activity names and any matching lesson summary. GetHorarioAtividade merges rows
 * that share the same start and end into one event with a teacher list, and GetHorarioAluno and
 * GetHorarioAlunoConsulta build on it. Save reconciles the per-teacher rows of one event.
 * GerarHorario and CopiarHorario expand weekly patterns over teaching days and insert them in bulk
 * through SqlBulkCopy inside a single transaction. Deletion paths can also remove the summaries
 * tied to the events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal;
using static InovarDal.IdentDataConnection;
using InovarMais.Core.Extensions.Collections;
using InovarServices;
using InovarServices.DALDTOs;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using ServiceStack.DataAccess;
using ServiceStack.OrmLite;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// Stateless holder of static methods; each public method opens its own connection from
    /// DBFactory, and only the private helpers take a connection or transaction passed in by the
    /// caller.
    /// </summary>
    public class HorarioService
    {
        /// <summary>
        /// Maps the stored row through ToModel, so only the stored columns are filled; teacher
        /// list, room name, description and summary fields stay at their defaults.
        /// </summary>
        public static Result<AtividadeExtraHorario> GetById(int idHorario)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                InovarDal.IdentOrmModel.AtividadeExtraHorario h = db.GetById<InovarDal.IdentOrmModel.AtividadeExtraHorario>(idHorario);
                return Result<AtividadeExtraHorario>.FromOk(ToModel(h));
            }
        }

        /// <summary>
        /// Builds one entry per configured weekly slot of the year's activities, with the slot's
        /// teachers and their names. Because both joins are inner joins, an activity with no
        /// technician or no configured slot produces no entries.
        /// </summary>
        public static Result<List<ConfigAtividadeExtraHorario>> GetConfigAtividades(int anoLetivo)
        {
            var ret = new List<ConfigAtividadeExtraHorario>();
            var helpers = new List<HelperHorario>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Each result row is one (slot, teacher) pair: an activity with two technicians
                // and three slots yields six rows, which the grouping below folds back into three
                // entries.
                var sql = new ServiceStack.OrmLite.JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtra>()
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraTecnico, InovarDal.IdentOrmModel.AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario, InovarDal.IdentOrmModel.AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => new
                    {
                        IdAtividade = x.Id,
                        Nome = x.Nome
                    })
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdProfessor)
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => new
                    {
                        Id = x.Id,
                        DiaSemana = x.DiaSemana,
                        HoraInicio = x.HoraInicio,
                        HoraFim = x.HoraFim
                    })
                    .Where<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                // Columns are bound to HelperHorario by name; Id here is the configured slot's Id,
                // and IdAtividade and Nome come from the activity.
                helpers = db.SqlList<HelperHorario>(sql.ToSql());

                // Names are fetched once for every distinct teacher in the result instead of once
                // per slot.
                var hashProfs = InovarServices.EnsinoBasico.UtilService.HashNomesProfessores(helpers.Select(x => x.IdProfessor).Distinct().ToList(), true);

                // Grouping by slot Id gives one entry per slot; the activity and time fields are
                // read from the first row because every row of a slot carries the same values for
                // them.
                foreach (var g in helpers.GroupBy(x => x.Id))
                {
                    var h = g.First();

                    var horario = new AtividadeExtraConfigHorario()
                    {
                        Id = h.Id,
                        DiaSemana = h.DiaSemana,
                        HoraInicio = h.HoraInicio,
                        HoraFim = h.HoraFim
                    };

                    var tecnicos = new List<AtividadeExtraTecnico>();
                    // Distinct keeps a teacher listed once per slot; a teacher missing from the
                    // name lookup gets an empty name.
                    foreach (var prof in g.Select(x => x.IdProfessor).Distinct())
                    {
                        tecnicos.Add(new AtividadeExtraTecnico()
                        {
                            IdProfessor = prof,
                            Nome = hashProfs.Try(prof, "")
                        });
                    }

                    // Teachers are preselected only when the slot has exactly one, so a slot with
                    // teachers 5 and 9 ends with an empty IdsProfessores and the caller must
                    // choose.
                    var idsProfessores = new List<int>();
                    if (tecnicos.Count == 1)
                    {
                        idsProfessores.Add(tecnicos.First().IdProfessor);
                    }

                    var data = new ConfigAtividadeExtraHorario()
                    {
                        IdAtividade = h.IdAtividade,
                        NomeAtividade = h.Nome,
                        Horario = horario,
                        Professores = tecnicos,
                        IdsProfessores = idsProfessores
                    };
                    ret.Add(data);
                }

                return Result<List<ConfigAtividadeExtraHorario>>.FromOk(ret);
            }
        }

        /// <summary>
        /// Writes one row per selected teacher for the event and removes rows of teachers no longer
        /// selected, all in one transaction. A null event or an empty teacher list returns an error
        /// with an empty message before any database work.
        /// </summary>
        public static Result Save(AtividadeExtraHorario h, string user, string ip)
        {
            if (h == null || h.IdProfessores == null || !h.IdProfessores.Any())
            {
                return Result.FromError("");
            }

            var userIp = GetUser(user, ip);

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var horariosAlteracao = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();
                // When editing, the sibling rows are found from the values stored for h.Id, not
                // from the incoming ones, so an edit that moves the event's time still finds the
                // old per-teacher rows.
                if (h.Id > 0)
                {
                    var hor = db.GetByIdOrNew<InovarDal.IdentOrmModel.AtividadeExtraHorario>(h.Id);
                    horariosAlteracao = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.AnoLetivo == hor.AnoLetivo && x.IdAtividade == hor.IdAtividade && x.Inicio == hor.Inicio && x.Fim == hor.Fim);
                }
                using (IDbTransaction trans = db.BeginTransaction())
                {
                    try
                    {
                        // Distinct stops a repeated teacher Id from producing two rows for the
                        // same event.
                        var idsProfs = h.IdProfessores.Distinct().ToList();
                        foreach (var prof in idsProfs)
                        {
                            // A teacher who already had a row keeps that row's Id, so that row is
                            // written in place; other teachers get Id 0. Example: stored teachers
                            // {3, 7}, new list {7, 9}: the row of 7 keeps its Id, 9 gets Id 0 and
                            // 3 is deleted below.
                            var old = horariosAlteracao.Find(x => x.IdProfessor == prof);
                            int id = old == null ? 0 : old.Id;
                            var registo = new InovarDal.IdentOrmModel.AtividadeExtraHorario()
                            {
                                Id = id,
                                AnoLetivo = h.AnoLetivo,
                                IdAtividade = h.IdAtividade,
                                IdProfessor = prof,
                                IdSala = h.IdSala,
                                Inicio = h.Inicio,
                                Fim = h.Fim
                            };
                            OrmObjectsExtensions.Save(db, registo, userIp);
                        }

                        // Only rows of the stored event can be removed here; on a new event
                        // horariosAlteracao is empty and nothing is deleted.
                        var toEliminar = horariosAlteracao.FindAll(x => !idsProfs.Contains(x.IdProfessor));
                        if (toEliminar.Any())
                        {
                            db.DeleteAll(toEliminar);
                        }
                        trans.Commit();
                        return Result.FromOk("Evento gravado.");
                    }
                    catch
                    {
                        // Any failure in the loop or the deletion undoes every write of this call,
                        // and the caller gets an error with an empty message.
                        trans.Rollback();
                        return Result.FromError("");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes one event and, on request, its summary with its teacher links and absences. A
        /// single-teacher event is removed by its Id; otherwise every row of the activity and year
        /// lying fully between h.Inicio and h.Fim is deleted, whatever its teacher.
        /// </summary>
        public static Result DeleteEvento(AtividadeExtraHorario h, string user, string ip)
        {
            if (h == null)
            {
                return Result.FromError("Dados inválidos.");
            }
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                string msg = "Evento eliminado.";
                try
                {
                    if (h.IdProfessores.Count == 1)
                    {
                        db.DeleteById<InovarDal.IdentOrmModel.AtividadeExtraHorario>(h.Id);
                    }
                    else
                    {
                        var sql = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select()
                            .Where(x => x.AnoLetivo == h.AnoLetivo &&
                            x.IdAtividade == h.IdAtividade &&
                            x.Inicio >= h.Inicio &&
                            x.Fim <= h.Fim);

                        var hs = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(sql.ToSelectStatement());
                        if (hs != null && hs.Any())
                        {
                            db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(hs.Select(x => x.Id));
                        }
                    }

                    // The event rows are already deleted before this transaction starts, so a
                    // rollback here undoes only the summary-related deletions and the call still
                    // reports an error.
                    if (h.EliminaSumario && h.IdSumario > 0)
                    {
                        using (IDbTransaction trans = db.BeginTransaction())
                        {
                            try
                            {
                                // The summary, its teacher links and its absences go first, then
                                // the activity's summaries are renumbered inside the same
                                // transaction so the deleted one is no longer counted.
                                db.DeleteByIdParam<InovarDal.IdentOrmModel.AtividadeExtraSumario>(h.IdSumario.Value);
                                db.Delete<InovarDal.IdentOrmModel.AtividadeExtraSumarioProfessor>(x => x.IdSumario == h.IdSumario.Value);
                                db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>(x => x.IdSumario == h.IdSumario.Value);
                                SumariosService.GravaNumeracaoSumarios(db, h.IdAtividade, user, ip);
                            }
                            catch
                            {
                                trans.Rollback();
                                return Result.FromError("");
                            }
                            // The combined message is set only after every summary step finished
                            // without an exception.
                            msg = "Evento e sumário eliminados.";
                            trans.Commit();
                        }
                    }
                    return Result.FromOk(msg);
                }
                catch
                {
                    return Result.FromError("");
                }
            }
        }

        /// <summary>
        /// Deletes every event of an activity in a date range, optionally only on one weekday, and
        /// optionally the summaries in that range. The end bound is midnight after evento.Fim: a
        /// Fim on a Friday afternoon gives Saturday 00:00, so all of Friday's events pass the Fim
        /// &lt;= dFim test.
        /// </summary>
        public static Result DeleteHorarioEntreDatas(EventoToDelete evento, string user, string ip)
        {
            DateTime dInicio = evento.Inicio.Date;
            DateTime dFim = evento.Fim.Date.AddDays(1).Date;

            var sumarios = new List<InovarDal.IdentOrmModel.AtividadeExtraSumario>();
            var horAtv = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();

            var sumariosPorDia = new List<InovarDal.IdentOrmModel.AtividadeExtraSumario>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                string msg = "Eventos eliminados.";
                try
                {
                    var sql = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select()
                            .Where(x => x.AnoLetivo == evento.AnoLetivo &&
                            x.IdAtividade == evento.IdAtividade &&
                            x.Inicio >= dInicio &&
                            x.Fim <= dFim);

                    var hs = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(sql.ToSelectStatement());

                    // DiaSemana uses the numbering of DayOfWeek cast to int, where Sunday is 0 and
                    // Monday is 1.
                    if (evento.DiaSemana.HasValue)
                    {
                        horAtv = hs.Where(x => (int)x.Inicio.DayOfWeek == evento.DiaSemana.Value).ToList();                        
                    }

                    if (evento.EliminaSumario)
                    {
                        var sqlSumario = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraSumario>().Select()
                            .Where(x => x.IdAtividade == evento.IdAtividade &&                            
                            x.Data >= dInicio &&
                            x.Data < dFim);

                        sumarios = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraSumario>(sqlSumario.ToSelectStatement());

                        if (evento.DiaSemana.HasValue)
                        {
                            sumariosPorDia = sumarios.Where(x => (int)x.Data.DayOfWeek == evento.DiaSemana.Value).ToList();
                        }
                    }

                    // Without a weekday every row found is deleted; with one, only the rows on
                    // that weekday, since horAtv stays empty otherwise.
                    if (evento.DiaSemana.HasValue)
                    {                        
                        db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(horAtv.Select(x => x.Id));
                    }
                    else
                    {
                        db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(hs.Select(x => x.Id));
                    }

                    // Summaries are deleted one at a time through SumariosService.Delete, outside
                    // any transaction, and the message tells of them only when the last call
                    // succeeded and none failed before it.
                    if (evento.EliminaSumario)
                    {
                        Result resSum = new Result();
                        var falhou = false;
                        if (evento.DiaSemana.HasValue)
                        {
                            foreach (var sumario in sumariosPorDia)
                            {
                                resSum = SumariosService.Delete(sumario.Id, user, ip);
                                falhou = falhou || !resSum.Ok;
                            }
                        }
                        else
                        {
                            foreach (var sumario in sumarios)
                            {
                                resSum = SumariosService.Delete(sumario.Id, user, ip);
                                falhou = falhou || !resSum.Ok;
                            }
                        }

                        if (resSum.Ok && !falhou)
                        {
                            msg = "Eventos e sumários eliminados.";
                        }
                    }

                    return Result.FromOk(msg);
                }
                catch
                {
                    return Result.FromError("");
                }
            }
        }

        /// <summary>
        /// Merges the per-teacher rows of an activity into one event per (Inicio, Fim). Example:
        /// rows for teachers 4 and 8, both 10:00-11:00 on the same day, become one entry with
        /// IdProfessores [4, 8]. The merged entry keeps the Id, IdProfessor and summary fields of
        /// the first row of each group. When GetHorario finds nothing its error result is returned
        /// as is.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioAtividade(int anoLetivo, int idAtividade, DateTime inicio, DateTime fim)
        {
            var hor = GetHorario(anoLetivo, idAtividade, null, inicio, fim);
            if (!hor.Ok)
            {
                return hor;
            }

            var newHor = new List<AtividadeExtraHorario>();

            foreach (var grupo in hor.Value.GroupBy(x => Tuple.Create(x.Inicio, x.Fim)))
            {
                var h = grupo.First();
                h.IdProfessores = grupo.Select(x => x.IdProfessor).ToList();
                newHor.Add(h);
            }
            hor.Value = newHor;

            return hor;
        }

        /// <summary>
        /// Returns a teacher's events with the permission flags for writing summaries and marking
        /// absences. No events, or a failed read, gives an empty successful list rather than an
        /// error.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioTecnico(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim, bool isAdmin)
        {
            var hor = GetHorario(anoLetivo, null, idProfessor, inicio, fim);
            if (!hor.Ok || hor.Value == null)
            {
                return Result<List<AtividadeExtraHorario>>.FromOk(new List<AtividadeExtraHorario>());
            }

            var config = ConfiguracoesService.GetLimitesSumarioFaltas(anoLetivo);

            var feriados = InovarServices.GLOBAL_.FeriadosService.DaFeriadosAnoLetivoGuardadosAsDictionary(anoLetivo);

            foreach (var h in hor.Value)
            {
                bool temSumario = false;
                int limiteDepois = config.NumMinutosEscritaSumario;

                // An event that already has a summary is checked against the edit limit instead of
                // the writing limit, and Pode is told it is an edit.
                if (h.IdSumario.HasValue && h.IdSumario.Value > 0)
                {
                    temSumario = true;
                    limiteDepois = config.NumMinutosEditaSumario;
                }

                // No restriction applies only when both the early-writing minutes and the after
                // limit are zero; Pode then returns success without checking dates.
                bool semRestricao = config.NumMinutosEscritaAntecipadaSumario == 0 && limiteDepois == 0;
                h.PodeEscreverSumario = Pode(anoLetivo, h.Inicio, semRestricao, config.NumMinutosEscritaAntecipadaSumario, limiteDepois, feriados, temSumario, isAdmin);
                // Admins may always edit absences; everyone else depends on the event start being
                // accepted by VerificaPodeEditar with the configured absence-marking minutes.
                h.PodeEditarFaltas =  isAdmin || InovarServices.EnsinoBasico.SumariosService.VerificaPodeEditar(h.Inicio, anoLetivo, config.NumMinutosMarcacaoFaltas).IsValid;
            }

            return hor;
        }

        /// <summary>
        /// Collects a student's events for one week from each activity they are enrolled in,
        /// limited to the part of the enrollment period that overlaps the week.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioAluno(int anoLetivo, int idAluno, DateTime inicioSemana, DateTime fimSemana)
        {
            var ret = new List<AtividadeExtraHorario>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var atividades = AlunosService.GetMatriculasAluno(db, idAluno, anoLetivo);
                foreach (var ativ in atividades)
                {
                    // A missing enrollment start or end defaults to the week bound, so an open
                    // enrollment covers the whole week.
                    var inicio = ativ.DataInicio.GetValueOrDefault(inicioSemana);
                    var fim = ativ.DataFim.GetValueOrDefault(fimSemana);
                    // Enrollments that end before the week or start after it are skipped. Example:
                    // an enrollment starting on the week's Wednesday is queried from Wednesday to
                    // the week's end.
                    if (fim < inicioSemana || inicio > fimSemana)
                    {
                        continue;
                    }
                    var inicioConsulta = inicio > inicioSemana ? inicio : inicioSemana;
                    var fimConsulta = fim < fimSemana ? fim : fimSemana;
                    // The checks below skip the activity when no list comes back.
                    var hor = GetHorarioAtividade(anoLetivo, ativ.IdAtividade, inicioConsulta, fimConsulta).Value;
                    InovarDal.IdentOrmModel.AtividadeExtraConfigHorario escolhido = null;
                    if (hor != null && ativ.IdHorario.HasValue)
                    { 
                        // The filter by the chosen slot applies only when the enrollment has a
                        // chosen slot and the activity allows just one schedule option; otherwise
                        // every event of the activity is kept.
                        bool apenasEscolhidoOpcao = AtividadeService.GetEscolhaUnicaHorario(ativ.IdAtividade);
                        if (apenasEscolhidoOpcao)
                        {
                            escolhido = db.Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.Id == ativ.IdHorario.Value).FirstOrDefault();

                            if (escolhido != null)
                            {
                                // An event is kept when its weekday equals the slot's DiaSemana
                                // and its start and end times of day equal the slot's times; a
                                // null slot time matches any. Example: slot DiaSemana 3 with
                                // HoraInicio 14:30 keeps only Wednesday events starting at 14:30.
                                hor = hor.Where(h =>
                                {
                                    if ((int)h.Inicio.DayOfWeek == escolhido.DiaSemana)
                                    {
                                        if (!escolhido.HoraInicio.HasValue || escolhido.HoraInicio.Value.TimeOfDay == h.Inicio.TimeOfDay)
                                        {
                                            if (!escolhido.HoraFim.HasValue || escolhido.HoraFim.Value.TimeOfDay == h.Fim.TimeOfDay)
                                            {
                                                return true;
                                            }
                                        }
                                    }
                                    return false;
                                }).ToList();
                            }
                        }
                    }

                    if (hor != null)
                    {
                        ret.AddRange(hor);
                    }
                }
            }

            return Result<List<AtividadeExtraHorario>>.FromOk(ret);
        }

        /// <summary>
        /// Turns the student's weekly events into agenda entries with a "HH:mm-HH:mm" label, the
        /// activity name and the teacher names; an empty list is returned as success when the
        /// schedule cannot be read.
        /// </summary>
        public static Result<List<Evento>> GetHorarioAlunoConsulta(int anoLetivo, int idAluno, DateTime inicio, DateTime fim)
        {
            var ret = new List<Evento>();
            var horario = GetHorarioAluno(anoLetivo, idAluno, inicio, fim);
            if (!horario.Ok || horario.Value == null)
            {
                return Result<List<Evento>>.FromOk(ret);
            }

            var hors = horario.Value;

            var hashProfessores = InovarServices.EnsinoBasico.UtilService.HashNomesProfessores(hors.Where(x => x.IdProfessores != null).SelectMany(x => x.IdProfessores), true);

            // Grouping by Id before ToDictionary means an activity returned twice does not raise a
            // duplicate-key exception; events whose activity is not returned are left out of the
            // agenda.
            var ativs = AtividadeService.GetByIds(hors.Select(x => x.IdAtividade).ToList()).Value.GroupBy(x => x.Id).
                ToDictionary(x => x.Key, z => z.First());            

            foreach (var hor in hors)
            {
                if (ativs.ContainsKey(hor.IdAtividade))
                {
                    var ativ = ativs[hor.IdAtividade];

                    var dia = hor.Inicio.Date;
                    var acontecimento =
                        string.Join("-", new string[] { hor.Inicio.ToString("HH:mm"), hor.Fim.ToString("HH:mm") });
                    // Teachers with no name in the lookup are dropped, and the remaining names are
                    // joined with ", ".
                    var profs = hor.IdProfessores.Select(x => hashProfessores.Try(x, "")).Where(x => !string.IsNullOrWhiteSpace(x));
                    string responsavel = profs.Any() ? string.Join(", ", profs) : "Sem professor";
                    bool soInicio = false;
                    string hora = soInicio ? responsavel : "";

                    var ev = new Evento(dia, acontecimento, ativ.Nome, responsavel, hor.Descricao, hor.Inicio, hor.Fim,
                        InovarServices.Enumeracoes.FonteAgenda.AtividadesExtra, "",
                        soInicio, hora, hor.IdAtividade);
                    ret.Add(ev);
                }
            }
            return Result<List<Evento>>.FromOk(ret);
        }

        /// <summary>
        /// Reads the stored rows for a year and whole-day range, optionally narrowed to one
        /// activity and/or one teacher, and builds one view model per row. The range runs from the
        /// start of inicio's day to midnight after fim's day, and a row must lie fully inside it.
        /// No rows gives an error result, which GetHorarioAtividade passes on and GetHorarioTecnico
        /// turns into an empty list.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorario(int anoLetivo, int? idAtividade, int? idProfessor, DateTime inicio, DateTime fim,
            bool comSumario = false, bool checkFaltas = false)
        {
            var ret = new List<AtividadeExtraHorario>();

            DateTime dInicio = inicio.Date;
            DateTime dFim = fim.Date.AddDays(1).Date;

            List<InovarDal.IdentOrmModel.AtividadeExtraHorario> hor = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();
            List<InovarDal.IdentOrmModel.AtividadeExtraSumario> sumarios = new List<InovarDal.IdentOrmModel.AtividadeExtraSumario>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var sql = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select()
                                .Where(x => x.AnoLetivo == anoLetivo &&
                                x.Inicio >= dInicio &&
                                x.Fim <= dFim);

                if (idProfessor != null)
                {
                    sql.And(x => x.IdProfessor == idProfessor.Value);
                }

                if (idAtividade != null)
                {
                    sql.And(x => x.IdAtividade == idAtividade.Value);
                }

                hor = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(sql.ToSelectStatement());

                sumarios = SumariosService.GetFromDB(db, idAtividade, null, dInicio, dFim);
            }

            if (!hor.Any())
            {
                return Result<List<AtividadeExtraHorario>>.FromError("Não foi encontrado um horário");
            }

            var hashSalas = InovarServices.GLOBAL_.SalasService.HashSalas(hor.Where(x => x.IdSala.HasValue).Select(x => x.IdSala.Value).Distinct().ToList());
            var hashAtividades = AtividadeService.HashNomeAtividades(hor.Select(x => x.IdAtividade).Distinct().ToList());
            // Summaries are keyed by activity, date and the stored start and end time strings; if
            // two share a key the first wins.
            var hashSumarios = sumarios.GroupBy(x => Tuple.Create(x.IdAtividade, x.Data.Date, x.HoraInicio, x.HoraFim)).ToDictionary(x => x.Key, z => z.First());

            // For each summary, the list of teacher Ids in its signatures, used below to tell
            // whether this row's teacher signed it.
            var hashAssinaturas = SumariosService.HashAssinaturasBySumario(sumarios.Select(x => x.Id).Distinct().ToList());
            // With checkFaltas, the teachers that a summary records as not present.
            var ausentes = checkFaltas ? DBFactory.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraSumarioProfessor>(x => Sql.In(x.IdSumario, sumarios.Select(z => z.Id).ToList()) && !x.Presente) : new List<InovarDal.IdentOrmModel.AtividadeExtraSumarioProfessor>();

            foreach (var h in hor)
            {
                var newHor = new AtividadeExtraHorario();

                var atividade = hashAtividades.Try(h.IdAtividade, "");

                // A row with no room, or a room Id the lookup does not return, is shown as "(sem
                // sala)".
                var nomeSala = h.IdSala != null && hashSalas.ContainsKey(h.IdSala.Value) ? hashSalas[h.IdSala.Value].Abreviatura : "(sem sala)";
                // The key uses "HH:mm" text of the event times, so a summary matches only when its
                // HoraInicio and HoraFim are stored in that same form, for example an event at
                // 09:05-10:00 matches a summary with "09:05" and "10:00".
                var sumario = hashSumarios.Try(Tuple.Create(h.IdAtividade, h.Inicio.Date, h.Inicio.ToString("HH:mm"), h.Fim.ToString("HH:mm")), null);
                if (sumario != null)
                {
                    newHor.IdSumario = sumario.Id;
                    if (comSumario || checkFaltas)
                    {
                        // The summary text is copied only when comSumario or checkFaltas is set, with
                        // a null text turned into an empty string.
                        newHor.Sumario = sumario.Texto == null ? "" : sumario.Texto;
                    }
                    newHor.TemSumarioDoProfessor = hashAssinaturas.Try(sumario.Id, new List<int>()).Contains(h.IdProfessor);
                    newHor.TemFaltaProfessor = ausentes.Any(x => x.IdSumario == sumario.Id && x.IdProfessor == h.IdProfessor);
                }

                newHor.Id = h.Id;
                newHor.AnoLetivo = anoLetivo;
                newHor.Descricao = atividade + " - " + nomeSala;
                newHor.Inicio = h.Inicio;
                newHor.Fim = h.Fim;
                newHor.IdAtividade = h.IdAtividade;
                newHor.NomeAtividade = atividade;
                newHor.IdProfessor = h.IdProfessor;
                newHor.IdSala = h.IdSala;
                newHor.Sala = nomeSala;

                ret.Add(newHor);
            }

            return Result<List<AtividadeExtraHorario>>.FromOk(ret);
        }

        /// <summary>
        /// Decides whether a summary may be written or edited for an event starting at inicio.
        /// Admins and the unrestricted case pass at once; otherwise HorariosService computes the
        /// allowed window from the minute limits (the early limit passed negated) and the holidays,
        /// and VerificaDataValidadeSumarioSimples checks the event against it.
        /// </summary>
        private static Result Pode(int anoLetivo, DateTime inicio, bool semRestricao, int limiteAntes, int limiteDepois, Dictionary<DateTime, string> feriados, bool edicao, bool isAdmin)
        {
            if (semRestricao || isAdmin)
            {
                return Result.FromOk();
            }

            DateTime dataMin = inicio;
            DateTime dataMax = inicio;

            var horariosService = new InovarServices.EnsinoBasico.HorariosService();
            horariosService.UpdateDatasMinMaxParaFazerSumario(ref dataMin, ref dataMax, inicio, anoLetivo,
                -limiteAntes, 0, true, limiteDepois, 0, true, feriados);

            // With no early limit the lower bound becomes the earlier of now and the event start,
            // so a summary for an event that has already begun is not blocked from below.
            if (limiteAntes <= 0)
            {
                dataMin = new DateTime[] { DateTime.Now, inicio }.Min();
            }

            // With no after limit the upper bound becomes the later of now and the event start.
            // Example: an event that started an hour ago with limiteDepois 0 gets dataMax = now.
            if (limiteDepois <= 0)
            {
                dataMax = new DateTime[] { DateTime.Now, inicio }.Max();
            }

            var val = InovarServices.EnsinoBasico.SumariosService.VerificaDataValidadeSumarioSimples(inicio,
                dataMin, dataMax, edicao);

            // The validity flag and message of the check are wrapped unchanged into the Result.
            return new Result(val.IsValid, val.Message);
        }

        /// <summary>
        /// Maps the room list from SalasService into the Sala model, copying Id, abbreviation and
        /// active flag.
        /// </summary>
        public static Result<List<Sala>> GetSalasAtivas()
        {
            var data = InovarServices.GLOBAL_.SalasService.DaListaDeSalas(true);

            var ret = new List<Sala>();
            foreach (var s in data)
            {
                var sala = new Sala()
                {
                    Id = s.Pk_Sala,
                    Nome = s.Abreviatura,
                    Ativa = s.Activa
                };
                ret.Add(sala);
            }
            return Result<List<Sala>>.FromOk(ret);
        }

        /// <summary>
        /// Lists rooms with an availability flag for a time slot. A default DateTime for either
        /// bound returns an error, as does any exception.
        /// </summary>
        public static Result<List<SalaDisponivel>> GetSalasDisponiveis(DateTime inicio, DateTime fim, bool ativas)
        {
            try
            {
                if (inicio == DateTime.MinValue || fim == DateTime.MinValue)
                {
                    return Result<List<SalaDisponivel>>.FromError("");
                }

                // Availability is asked for inicio's date with the start and end given as "HH:mm"
                // text, so fim's date is not used, only its time of day.
                var data = InovarServices.GLOBAL_.GestorSalasService.DaListaSalasComIndicacaoDisponibilidade(inicio.Date, inicio.ToString("HH:mm"), fim.ToString("HH:mm"), ativas);

                var ret = new List<SalaDisponivel>();
                foreach (var s in data)
                {
                    var sala = new SalaDisponivel()
                    {
                        Id = s.Pk_Sala,
                        Nome = s.Abreviatura,
                        Ativa = s.Activa,
                        Disponivel = s.Disponivel

                    };
                    ret.Add(sala);
                }
                return Result<List<SalaDisponivel>>.FromOk(ret);
            }
            catch
            {
                return Result<List<SalaDisponivel>>.FromError("");
            }
        }

        /// <summary>
        /// Expands weekly slots into stored events across a date range, optionally deleting the
        /// activities' events in that range first. Every day from h.Inicio to h.Fim inclusive is
        /// checked; a day is used when its weekday equals the slot's DiaSemana and it is a teaching
        /// day, and it gets one row per teacher. Example: three weeks containing three Tuesdays,
        /// DiaSemana 2 and two teachers give six rows, fewer if a Tuesday is not a teaching day.
        /// Deletion and all inserts share one transaction; any exception returns an error before
        /// Commit.
        /// </summary>
        public static Result GerarHorario(AtividadeExtraGerarHorario h, string user, string ip)
        {
            if (h == null)
            {
                return Result.FromError("Dados inválidos.");
            }

            var userIp = GetUser(user, ip);

            try
            {
                var dataService = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(h.AnoLetivo);

                var dt = BuildDatatableHorario();
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    using (IDbTransaction trans = db.BeginTransaction())
                    {
                        if (h.EliminaHorarios)
                        {
                            var idsAtiv = h.Dados.Select(x => x.IdAtividade).Distinct().ToList();
                            // The delete takes whole days, up to midnight after h.Fim, the same
                            // days that the loop below fills.
                            Delete(db, idsAtiv, h.Inicio.Date, h.Fim.Date.AddDays(1));
                        }

                        foreach (var hor in h.Dados)
                        {
                            // The table is emptied before each slot so rows already sent for
                            // earlier slots are not inserted again.
                            dt.Rows.Clear();

                            DateTime inicio = h.Inicio.Date;
                            while (inicio <= h.Fim.Date)
                            {
                                if ((int)inicio.DayOfWeek == hor.Horario.DiaSemana && dataService.ListarSeEDataLectiva(inicio))
                                {
                                    // A slot without HoraInicio or HoraFim throws here, which ends
                                    // the whole call with an error and no commit.
                                    var hi = inicio.Add(hor.Horario.HoraInicio.Value.TimeOfDay);
                                    var hf = inicio.Add(hor.Horario.HoraFim.Value.TimeOfDay);

                                    foreach (var idProfessor in hor.IdsProfessores)
                                    {
                                        // Values must follow the column order of
                                        // BuildDatatableHorario, ending with the audit user string
                                        // and the current time.
                                        dt.Rows.Add(hor.IdAtividade, hor.IdSala, hi, hf, idProfessor, h.AnoLetivo,
                                            userIp, DateTime.Now);
                                    }
                                }
                                inicio = inicio.AddDays(1);
                            }

                            InsertHorarios(db, trans, dt, user, ip);
                        }
                        trans.Commit();
                    }
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Copies one activity's events from a source week onto every matching teaching day of a
        /// target range, replacing what the target range held. Each source row is repeated on days
        /// with the same weekday, keeping its time of day, room and teacher. Source rows are read
        /// before the target is cleared, so a source week inside the target range is still copied.
        /// </summary>
        public static Result CopiarHorario(EventosToCopy h, string user, string ip)
        {
            var userIp = GetUser(user, ip);

            DateTime inicioSemana = h.InicioSemana.Date;
            DateTime fimSemana = h.FimSemana.Date.AddDays(1).Date;

            DateTime dInicio = h.Inicio.Date;
            DateTime dFim = h.Fim.Date.AddDays(1).Date;

            try
            {
                var dataService = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(h.AnoLetivo);

                var dt = BuildDatatableHorario();
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    // The source week takes whole days: a row must end by midnight after
                    // FimSemana's day to be read.
                    var sql = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select()
                        .Where(x => x.IdAtividade == h.IdAtividade &&
                        x.Inicio >= inicioSemana &&
                        x.Fim <= fimSemana);

                    var hs = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(sql.ToSelectStatement());

                    using (IDbTransaction trans = db.BeginTransaction())
                    {
                        // The target range is cleared inside the transaction, so a failure in the
                        // inserts also undoes this delete.
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x =>
                            x.IdAtividade == h.IdAtividade &&
                            x.Inicio >= dInicio &&
                            x.Fim <= dFim);

                        foreach (var hor in hs)
                        {
                            // The table is emptied before each source row so each bulk copy sends
                            // only that row's copies.
                            dt.Rows.Clear();
                            for (DateTime dia = dInicio; dia < dFim; dia = dia.AddDays(1))
                            {
                                if (dia.DayOfWeek == hor.Inicio.DayOfWeek && dataService.ListarSeEDataLectiva(dia))
                                {
                                    var hi = dia.Add(hor.Inicio.TimeOfDay);
                                    var hf = dia.Add(hor.Fim.TimeOfDay);

                                    dt.Rows.Add(hor.IdAtividade, hor.IdSala, hi, hf, hor.IdProfessor, h.AnoLetivo,
                                        userIp, DateTime.Now);
                                }
                            }
                            InsertHorarios(db, trans, dt, user, ip);
                        }

                        trans.Commit();
                    }
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Sends the DataTable rows to the table named by dt.TableName with SqlBulkCopy, enlisted
        /// in the caller's transaction so a later rollback also undoes them. The connection and
        /// transaction must be SQL Server ones, since both are cast to their SqlClient types.
        /// </summary>
        private static void InsertHorarios(IDbConnection db, IDbTransaction trans, DataTable dt, string user, string ip)
        {
            GetUser(user, ip);

            using (var bulkCopy =
                new System.Data.SqlClient.SqlBulkCopy(((IHasDbConnection)db).DbConnection as System.Data.SqlClient.SqlConnection,
                System.Data.SqlClient.SqlBulkCopyOptions.Default, (System.Data.SqlClient.SqlTransaction)trans))
            {
                bulkCopy.DestinationTableName = dt.TableName;
                foreach (DataColumn c in dt.Columns)
                {
                    // Columns are mapped by identical names, so the DataTable column names must
                    // match the table's column names.
                    bulkCopy.ColumnMappings.Add(c.ColumnName, c.ColumnName);
                }
                // Timeout in seconds for the whole bulk write.
                bulkCopy.BulkCopyTimeout = 300;
                bulkCopy.WriteToServer(dt);
            }
        }

        /// <summary>
        /// Deletes, for each activity Id, its rows lying fully between inicio and fim, one delete
        /// statement per activity.
        /// </summary>
        private static void Delete(IDbConnection db, List<int> idsAtiv, DateTime inicio, DateTime fim)
        {
            foreach (var ativ in idsAtiv)
            {
                db.Delete<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.IdAtividade == ativ &&
                        x.Inicio >= inicio && x.Fim <= fim);
            }
        }

        /// <summary>
        /// Builds the in-memory schema used for bulk inserts; its table name is the destination
        /// table and the order of its columns is the order of the values in each dt.Rows.Add call.
        /// </summary>
        private static DataTable BuildDatatableHorario()
        {
            return new DataTable("AtividadeExtraHorario")
            {
                Columns =
                {
                    {"IdAtividade", typeof(int)},
                    {"IdSala", typeof(int)},
                    {"Inicio", typeof(DateTime)},
                    {"Fim", typeof(DateTime)},
                    {"IdProfessor", typeof(int)},
                    {"AnoLetivo", typeof(int)},
                    {"CreatedBy", typeof(string)},
                    {"CreatedOn", typeof(DateTime)}
                }
            };
        }

        /// <summary>
        /// Counts an activity's rows lying fully between inicio and fim as given, without extending
        /// fim to the end of its day as GetHorario does.
        /// </summary>
        public static int GetHorarioCountByAtividade(int idAtividade, DateTime inicio, DateTime fim)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return (int)db.Count<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x =>
                        x.IdAtividade == idAtividade && x.Inicio >= inicio && x.Fim <= fim);
            }
        }

        /// <summary>
        /// Copies only the stored columns into the view model; merged fields like IdProfessores,
        /// names and summary data are left unset.
        /// </summary>
        private static AtividadeExtraHorario ToModel(InovarDal.IdentOrmModel.AtividadeExtraHorario h)
        {
            return new AtividadeExtraHorario()
            {
                Id = h.Id,
                AnoLetivo = h.AnoLetivo,
                IdAtividade = h.IdAtividade,
                IdProfessor = h.IdProfessor,
                IdSala = h.IdSala,
                Inicio = h.Inicio,
                Fim = h.Fim,
            };
        }

        /// <summary>
        /// Reverse of ToModel, copying the same seven stored columns into an entity.
        /// </summary>
        private static InovarDal.IdentOrmModel.AtividadeExtraHorario FromModel(AtividadeExtraHorario model)
        {
            return new InovarDal.IdentOrmModel.AtividadeExtraHorario()
            {
                Id = model.Id,
                AnoLetivo = model.AnoLetivo,
                IdAtividade = model.IdAtividade,
                IdProfessor = model.IdProfessor,
                IdSala = model.IdSala,
                Inicio = model.Inicio,
                Fim = model.Fim
            };
        }

        /// <summary>
        /// Builds the audit user string from the user name and IP, which Save passes to
        /// OrmObjectsExtensions.Save and the bulk inserts write into CreatedBy.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
        }

        /// <summary>
        /// Receives one row of the join in GetConfigAtividades: Id is the configured slot,
        /// DiaSemana and the optional times describe it, and IdProfessor is one of the activity's
        /// technicians.
        /// </summary>
        private class HelperHorario
        {
            public int Id { get; set; }
            public int IdAtividade { get; set; }
            public string Nome { get; set; }
            public int DiaSemana { get; set; }
            public DateTime? HoraInicio { get; set; }
            public DateTime? HoraFim { get; set; }
            public int IdProfessor { get; set; }

        }
    }
}
