/*
 * Reads, saves, deletes and generates the timetable events of extra activities. Each event is
 * stored as one AtividadeExtraHorario row per professor and time slot. GetHorario is the central
 * reader: it loads rows for a date range and attaches room names, activity names and any matching
 * summary. GetHorarioAtividade merges the per-professor rows of one slot, GetHorarioTecnico adds
 * write and edit permissions, and the student views build on top of those two. GerarHorario and
 * CopiarHorario expand weekly patterns over teaching days and bulk-insert the result through
 * SqlBulkCopy inside a transaction, while outcomes travel back to callers as Result values.
 */
using galnevex.Services.AtividadesExtra.Models;
using InovarDal;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias;
using InovarServices.GLOBAL_;
using galnevex.Services.Responses;
using ServiceStack.DataAccess;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using AtividadeExtraConfigHorario = galnevex.Services.AtividadesExtra.Models.AtividadeExtraConfigHorario;
using AtividadeExtraHorario = galnevex.Services.AtividadesExtra.Models.AtividadeExtraHorario;
using AtividadeExtraTecnico = galnevex.Services.AtividadesExtra.Models.AtividadeExtraTecnico;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// Holds no state: every member is static, so calls share nothing but the database reached
    /// through DBFactory.
    /// </summary>
    public class HorarioService
    {
        #region Actions

        /// <summary>
        /// Maps the row with ToModel, which copies only the base fields, so IdProfessores, the room
        /// name and the summary data stay unset on the returned model.
        /// </summary>
        public static Result<AtividadeExtraHorario> GetById(int idHorario)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                InovarDal.IdentOrmModel.AtividadeExtraHorario e = db.GetById<InovarDal.IdentOrmModel.AtividadeExtraHorario>(idHorario);
                return Result<AtividadeExtraHorario>.FromOk(ToModel(e));
            }
        }

        /// <summary>
        /// Builds the weekly configuration slots of every activity in a school year, each slot
        /// carrying the professors assigned to that activity.
        /// </summary>
        public static Result<List<ConfigAtividadeExtraHorario>> GetConfigAtividades(int anoLetivo)
        {
            List<ConfigAtividadeExtraHorario> evs = new List<ConfigAtividadeExtraHorario>();
            List<HelperHorario> list = new List<HelperHorario>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // The joins yield one row per combination of activity, assigned technician and
                // config slot. For example, an activity with 2 technicians and 3 slots gives 6
                // rows.
                JoinSqlBuilder<AtividadeExtra, AtividadeExtra> builder = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraTecnico, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Join<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario, AtividadeExtra>(x => x.IdAtividade, z => z.Id)
                    .Select<AtividadeExtra>(x => new { IdAtividade = x.Id, Nome = x.Nome})
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x=>x.IdProfessor)
                    .Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => new
                    {
                        Id =x.Id,
                        DiaSemana =x.DiaSemana,
                        HoraInicio = x.HoraInicio,
                        HoraFim = x.HoraFim
                    })
                    .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);
                // The column aliases chosen in the selects map onto HelperHorario properties by
                // name.
                list = db.SqlList<HelperHorario>(builder.ToSql());
                List<int> idsTecnicos = list.Select(x => x.IdProfessor).Distinct().ToList();
                // Names are fetched once for all professors found, rather than once per slot.
                Dictionary<int, string> hashTecnicos = UtilService.HashNomesProfessores(idsTecnicos, true);
                // Grouping by config slot Id folds the per-technician rows back into one entry per
                // slot. The first row of each group supplies the slot and activity fields, which
                // are the same across the whole group.
                foreach (var v in list.GroupBy(x => x.Id))
                {
                    var r = v.First();
                    AtividadeExtraConfigHorario h = new AtividadeExtraConfigHorario
                    {
                        Id = r.Id,
                        DiaSemana = r.DiaSemana,
                        HoraInicio = r.HoraInicio,
                        HoraFim = r.HoraFim
                    };
                    List<AtividadeExtraTecnico> tecnicos = new List<AtividadeExtraTecnico>();
                    foreach (var idProfessor in v.Select(x => x.IdProfessor).Distinct())
                    {
                        // A professor missing from the name lookup gets an empty name through
                        // Try's fallback.
                        tecnicos.Add(new AtividadeExtraTecnico { IdProfessor = idProfessor, Nome = hashTecnicos.Try(idProfessor, "") });
                    }
                    List<int> lstIdProf = new List<int>();
                    // IdsProfessores is filled only when the slot has exactly one technician. With
                    // two or more it stays an empty list, while Professores still lists them all.
                    if (tecnicos.Count == 1)
                        lstIdProf.Add(tecnicos.First().IdProfessor);

                    ConfigAtividadeExtraHorario ev = new ConfigAtividadeExtraHorario
                    {
                        IdAtividade = r.IdAtividade,
                        NomeAtividade = r.Nome,
                        Horario = h,
                        Professores = tecnicos,
                        IdsProfessores = lstIdProf
                    };

                    evs.Add(ev);
                }
                return Result<List<ConfigAtividadeExtraHorario>>.FromOk(evs);
            }
        }

        /// <summary>
        /// Saves one time slot as one row per distinct professor. Rows already on the slot are
        /// reused by professor, new professors get new rows, and rows of professors no longer
        /// listed are deleted.
        /// </summary>
        public static Result Save(AtividadeExtraHorario h, string user, string ip)
        {
            // A slot needs at least one professor; a null model or an empty list is rejected
            // before any database work.
            if (h == null || h.IdProfessores == null || h.IdProfessores.Any() == false)
                return Result.FromError("");

            string userComIp = GetUser(user, ip);
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                List<InovarDal.IdentOrmModel.AtividadeExtraHorario> horariosAntes = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();
                // The sibling rows are found from the stored row's year, activity, start and end,
                // not from the incoming values. So a slot whose time is being changed still finds
                // its old rows: moving 10:00–11:00 to 14:00–15:00 for professors 5 and 7 loads
                // both 10:00 rows and reuses their Ids.
                if (h.Id > 0)
                {
                    InovarDal.IdentOrmModel.AtividadeExtraHorario horarioAntes = db.GetByIdOrNew<InovarDal.IdentOrmModel.AtividadeExtraHorario>(h.Id);
                    horariosAntes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.AnoLetivo == horarioAntes.AnoLetivo && x.IdAtividade == horarioAntes.IdAtividade && x.Inicio == horarioAntes.Inicio && x.Fim == horarioAntes.Fim);
                }
                // The per-professor saves and the deletion of excess rows commit together. An
                // exception rolls back and execution falls through to the error result at the end.
                using (IDbTransaction trans = db.BeginTransaction())
                {
                    try
                    {

                        // Distinct keeps a repeated professor id from producing two rows for the
                        // same slot.
                        List<int> idsProfs = h.IdProfessores.Distinct().ToList();
                        foreach (var prof in idsProfs)
                        {
                            InovarDal.IdentOrmModel.AtividadeExtraHorario horarioAntes = horariosAntes.Find(x => x.IdProfessor == prof);
                            // An Id of 0 marks a new row; a professor already on the slot keeps
                            // the Id of his earlier row.
                            int id = horarioAntes == null ? 0 : horarioAntes.Id;
                            InovarDal.IdentOrmModel.AtividadeExtraHorario horario = new InovarDal.IdentOrmModel.AtividadeExtraHorario
                            {
                                Id = id,
                                AnoLetivo = h.AnoLetivo,
                                IdAtividade = h.IdAtividade,
                                IdProfessor = prof,
                                IdSala = h.IdSala,
                                Inicio = h.Inicio,
                                Fim = h.Fim
                            };

                            db.Save(horario, userComIp);
                        }

                        // These are the old slot rows whose professor was dropped. For example,
                        // old professors 5, 7, 9 against a new list of 5, 7 delete only the row of
                        // professor 9.
                        List<InovarDal.IdentOrmModel.AtividadeExtraHorario> excessos = horariosAntes.FindAll(x => idsProfs.Contains(x.IdProfessor) == false);
                        if (excessos.Any())
                            db.DeleteAll(excessos);

                        trans.Commit();
                        return Result.FromOk("Evento gravado.");
                    }
                    catch { trans.Rollback(); }
                }
            }
            // Reached only after the catch has rolled the transaction back.
            return Result.FromError("");
        }

        /// <summary>
        /// Deletes an event, and on request also its summary together with the summary's professor
        /// rows and absence rows.
        /// </summary>
        public static Result DeleteEvento(AtividadeExtraHorario h, string user, string ip)
        {
            if (h == null)
                return Result.FromError("Dados inválidos.");

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                string msg = "Evento eliminado.";
                try
                {
                    // With one professor the event is exactly row h.Id. Otherwise the rows of all
                    // its professors share the slot, so they are matched by year, activity and
                    // time range instead of by id.
                    if (h.IdProfessores.Count == 1)
                    {
                        db.DeleteById<InovarDal.IdentOrmModel.AtividadeExtraHorario>(h.Id);
                    }
                    else
                    {
                        // The range test is inclusive. Every row of the activity and year that
                        // starts at or after h.Inicio and ends at or before h.Fim is removed,
                        // whichever professor it belongs to.
                        var ev = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select().Where(x => x.AnoLetivo == h.AnoLetivo
                                                                                             && x.IdAtividade == h.IdAtividade
                                                                                             && x.Inicio >= h.Inicio
                                                                                             && x.Fim <= h.Fim);
                        List<InovarDal.IdentOrmModel.AtividadeExtraHorario> lstEventos = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(ev.ToSelectStatement());
                        if (lstEventos != null && lstEventos.Any())
                            db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(lstEventos.Select(x => x.Id));
                    }

                    // The summary is removed only when asked for and only when the event has one.
                    // The event rows deleted above are outside this transaction and stay deleted
                    // even if it rolls back.
                    if (h.EliminaSumario && h.IdSumario > 0 && h.IdSumario.HasValue)
                    {
                        using (IDbTransaction trans = db.BeginTransaction())
                        {
                            try
                            {
                                // The summary row and its dependent professor and absence rows are
                                // deleted together. SumariosService.GravaNumeracaoSumarios is then
                                // called for the activity on the same connection, before the
                                // commit.
                                db.DeleteByIdParam<AtividadeExtraSumario>(h.IdSumario.Value);
                                db.Delete<AtividadeExtraSumarioProfessor>(x => x.IdSumario == h.IdSumario.Value);
                                db.Delete<AtividadeExtraAlunoFalta>(x => x.IdSumario == h.IdSumario.Value);
                                SumariosService.GravaNumeracaoSumarios(db, h.IdAtividade, user, ip);
                                // The message is set before Commit; if Commit throws, the catch
                                // returns the error instead.
                                msg = "Evento e sumário eliminados.";
                                trans.Commit();
                            }
                            catch { trans.Rollback(); return Result.FromError(""); }
                        }

                    }
                }
                catch { return Result.FromError(""); }
                return Result.FromOk(msg);
            }
        }

        /// <summary>
        /// Deletes an activity's events between two dates, optionally only those on one weekday. On
        /// request it also deletes the summaries of the same days through SumariosService.Delete.
        /// </summary>
        public static Result DeleteHorarioEntreDatas(EventoToDelete evento, string user, string ip)
        {
            DateTime dInicio = evento.Inicio.Date;
            // The end is moved to the next midnight so the whole last day is covered; a Fim of
            // Friday 15:00 becomes Saturday 00:00.
            DateTime dFim = evento.Fim.Date.AddDays(1).Date;

            List<AtividadeExtraSumario> listaSumariosAEliminar = new List<AtividadeExtraSumario>();
            List<InovarDal.IdentOrmModel.AtividadeExtraHorario> listaEventosAEliminar = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();
            List<AtividadeExtraSumario> listaSumariosPorDiaSemana = new List<AtividadeExtraSumario>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                string msg = "Eventos eliminados.";
                try
                {
                    var ev = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select().Where(x => x.AnoLetivo == evento.AnoLetivo
                                                                                              && x.IdAtividade == evento.IdAtividade
                                                                                              && x.Inicio >= dInicio
                                                                                              && x.Fim <= dFim);

                    List<InovarDal.IdentOrmModel.AtividadeExtraHorario> listaEventosAEliminarParaFiltro = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(ev.ToSelectStatement());

                    // DiaSemana uses DayOfWeek numbering, from Sunday = 0 to Saturday = 6, so 3
                    // keeps only Wednesday events. Without DiaSemana this list stays empty and the
                    // unfiltered list is deleted below.
                    if (evento.DiaSemana.HasValue)
                        listaEventosAEliminar = listaEventosAEliminarParaFiltro.Where(x => (int)x.Inicio.DayOfWeek == evento.DiaSemana.Value).ToList();

                    if (evento.EliminaSumario)
                    {
                        // Summaries are selected by date alone, with an exclusive upper bound.
                        // Every summary of the activity on the covered days is therefore a
                        // candidate, whatever its professor or time.
                        var se = db.CreateExpression<AtividadeExtraSumario>().Select()
                            .Where(x => x.IdAtividade == evento.IdAtividade
                                        && x.Data >= dInicio
                                        && x.Data < dFim);

                        listaSumariosAEliminar = db.SqlList<AtividadeExtraSumario>(se.ToSelectStatement());

                        if (evento.DiaSemana.HasValue)
                            listaSumariosPorDiaSemana = listaSumariosAEliminar.Where(x => (int)x.Data.DayOfWeek == evento.DiaSemana.Value).ToList();
                    }

                    // Events are deleted before any summary, and a failed summary deletion later
                    // does not restore them.
                    if (evento.DiaSemana.HasValue)
                        db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(listaEventosAEliminar.Select(x => x.Id));
                    else
                        db.DeleteByIds<InovarDal.IdentOrmModel.AtividadeExtraHorario>(listaEventosAEliminarParaFiltro.Select(x => x.Id));

                    if (evento.EliminaSumario)
                    {
                        // falhou collects any failed summary deletion without stopping the loop.
                        // Only when both it and the last result r show success does the message
                        // mention the summaries.
                        Result r = new Result();
                        bool falhou = false;

                        if (evento.DiaSemana.HasValue)
                        {
                            foreach (var sumario in listaSumariosPorDiaSemana)
                            {
                                r = SumariosService.Delete(sumario.Id, user, ip);
                                falhou = falhou || !r.Ok;
                            }

                        }
                        else
                        {
                            foreach (var sumario in listaSumariosAEliminar)
                            {
                                r = SumariosService.Delete(sumario.Id, user, ip);
                                falhou = falhou || !r.Ok;
                            }
                        }

                        if (r.Ok && !falhou)
                            msg = "Eventos e sumários eliminados.";
                    }
                }
                catch { return Result.FromError(""); }
                return Result.FromOk(msg);
            }
        }

        /// <summary>
        /// Flat row shape for the join in GetConfigAtividades, with one instance per slot and
        /// professor. Property names match the aliases of the select.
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

        public static Result<List<AtividadeExtraHorario>> GetHorarioAtividade(int anoLetivo, int idAtividade, DateTime inicio, DateTime fim)
        {
            var resp = GetHorario(anoLetivo, idAtividade, null, inicio, fim);
            // An error from GetHorario, including the no-events error, is returned unchanged.
            if (!resp.Ok)
                return resp;

            List<AtividadeExtraHorario> lstHorarios = new List<AtividadeExtraHorario>();
            // Rows with the same start and end are merged. For example, rows of professors 5 and 7
            // both at 10:00–11:00 become one entry with IdProfessores [5, 7]. That entry keeps the
            // first row's Id, IdProfessor and summary fields.
            foreach (var h in resp.Value.GroupBy(x=> Tuple.Create(x.Inicio,x.Fim)))
            {
                var ha= h.First();
                ha.IdProfessores = h.Select(x => x.IdProfessor).ToList();
                lstHorarios.Add(ha);
            }
            resp.Value = lstHorarios;
            return resp;
        }

        /// <summary>
        /// Returns a professor's own rows without merging, flagging on each whether its summary may
        /// be written and its absences edited.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioTecnico(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim, bool isAdmin)
        {
            var resp = GetHorario(anoLetivo, null, idProfessor, inicio, fim);
            // A failed read, including the case of no events, gives an empty successful list here,
            // unlike GetHorarioAtividade.
            if (!resp.Ok || resp.Value == null)
                return Result<List<AtividadeExtraHorario>>.FromOk(new List<AtividadeExtraHorario>());

            AtividadeExtraConfigSumarioFaltas cfg = ConfiguracoesService.GetLimitesSumarioFaltas(anoLetivo);
            var feriados = InovarServices.GLOBAL_.FeriadosService.DaFeriadosAnoLetivoGuardadosAsDictionary(anoLetivo);

            foreach (var h in resp.Value)
            {
                bool comSumario = false;
                // The late window depends on whether a summary exists. Writing a new one uses
                // NumMinutosEscritaSumario, while editing an existing one uses
                // NumMinutosEditaSumario.
                int limiteDepois = cfg.NumMinutosEscritaSumario;

                if (h.IdSumario > 0 && h.IdSumario.HasValue)
                {
                    comSumario = true;
                    limiteDepois = cfg.NumMinutosEditaSumario;
                }

                // The time check is skipped only when both the early window and the chosen late
                // window are zero.
                bool semRestricao = cfg.NumMinutosEscritaAntecipadaSumario == 0 && limiteDepois == 0;
                h.PodeEscreverSumario = Pode(anoLetivo, h.Inicio, semRestricao,
                      cfg.NumMinutosEscritaAntecipadaSumario, limiteDepois, feriados, comSumario, isAdmin);
                // Admins can always edit absences; everyone else is checked against
                // NumMinutosMarcacaoFaltas from the event start.
                h.PodeEditarFaltas = isAdmin || InovarServices.EnsinoBasico.SumariosService.VerificaPodeEditar(h.Inicio, anoLetivo, cfg.NumMinutosMarcacaoFaltas).IsValid;
            }

            return resp;
        }

        /// <summary>
        /// Todas as atividades do aluno
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioAluno(int anoLetivo, int idAluno, DateTime inicioSemana, DateTime fimSemana)
        {
            // For each of the student's enrollments in the year, the requested week is clipped to
            // the enrollment's dates. The activity's merged events for that clipped range are then
            // appended.
            List<AtividadeExtraHorario> evs = new List<AtividadeExtraHorario>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var alunos = AlunosService.GetMatriculasAluno(db, idAluno, anoLetivo);
                foreach (var a in alunos)
                {
                    //Intervalo sobre o qual vai ser pedido o horário
                    DateTime aluInicio = a.DataInicio ?? inicioSemana;
                    // Open enrollment dates fall back to the bounds of the requested week.
                    DateTime aluFim = a.DataFim ?? fimSemana;

                    //Se a atividade não estiver ativa naquelas datas, ignora esta...
                    if (aluInicio > fimSemana || aluFim < inicioSemana)
                        continue;

                    //Constrói o mínimo e máximo que consegue aceder!
                    DateTime min = aluInicio > inicioSemana ? aluInicio : inicioSemana;
                    // For example, an enrollment starting on Wednesday, within a Monday–Sunday
                    // week, asks only for Wednesday–Sunday.
                    DateTime max = aluFim < fimSemana ? aluFim : fimSemana;
                    // Only a non-null Value is appended; an error from GetHorarioAtividade is not
                    // passed on.
                    List<AtividadeExtraHorario> horarios = GetHorarioAtividade(anoLetivo, a.IdAtividade, min, max).Value;
                    if (horarios != null)
                        evs.AddRange(horarios);
                }
            }

            return Result<List<AtividadeExtraHorario>>.FromOk(evs);
        }

        /// <summary>
        /// Turns the student's events into agenda Evento entries holding the date, the time text,
        /// the activity name and the professor names.
        /// </summary>
        public static Result<List<Evento>> GetHorarioAlunoConsulta(int anoLetivo, int idAluno, DateTime inicio, DateTime fim)
        {
            List<Evento> eventos = new List<Evento>();
            Result<List<AtividadeExtraHorario>> resultado = GetHorarioAluno(anoLetivo, idAluno, inicio, fim);
            if (!resultado.Ok || resultado.Value == null)
                return Result<List<Evento>>.FromOk(eventos);

            List<AtividadeExtraHorario> hors = resultado.Value;
            // Professor names are looked up once across all events, skipping events that have no
            // IdProfessores.
            Dictionary<int, string> hashProfessores = UtilService.HashNomesProfessores(hors.Where(x=>x.IdProfessores!=null).SelectMany(x => x.IdProfessores), true);
            // Grouping by Id tolerates repeated activities in the GetByIds result, keeping the
            // first of each.
            Dictionary<int, AtividadeExtraSimples> hashAtiv = AtividadeService.GetByIds(hors.Select(x=>x.IdAtividade).ToList()).Value.GroupBy(x=>x.Id).ToDictionary(x=>x.Key, z=>z.First());

            foreach (AtividadeExtraHorario h in hors)
            {
                // Events whose activity is missing from the lookup are left out of the agenda.
                if (!hashAtiv.ContainsKey(h.IdAtividade))
                    continue;

                AtividadeExtraSimples a = hashAtiv[h.IdAtividade];
                DateTime data = h.Inicio.Date;
                // Time text is the start and end in 24-hour HH:mm, for example 14:00-15:30.
                string hor = string.Join("-", h.Inicio.ToString("HH:mm"), h.Fim.ToString("HH:mm"));
                IEnumerable<string> profName = h.IdProfessores.Select(x => hashProfessores.Try(x, "")).Where(x=>string.IsNullOrWhiteSpace(x) == false);

                // Blank names are dropped; if none remain, the text becomes "Sem professor".
                string tecBdName = (profName.Any() ? string.Join(", ", profName) : "Sem professor");
                // With isTecnico false, tecName is empty and the professor names reach Evento only
                // through tecBdName.
                bool isTecnico = false;
                string tecName = isTecnico ? tecBdName : "";
                Evento e = new Evento(data, hor, a.Nome, tecBdName, h.Descricao, h.Inicio, h.Fim, Enumeracoes.FonteAgenda.AtividadesExtra, "", isTecnico, tecName, h.IdAtividade);
                eventos.Add(e);
            }

            return Result<List<Evento>>.FromOk(eventos);

        }

        /// <summary>
        /// Central reader. It loads the rows of a year within a day-rounded range, optionally
        /// filtered by activity and professor. Each row becomes a model carrying its room, its
        /// activity name and its matching summary data.
        /// </summary>
        public static Result<List<AtividadeExtraHorario>> GetHorario(int anoLetivo, int? idAtividade, int? idProfessor, DateTime inicio, DateTime fim, bool comSumario = false)
        {
            List<AtividadeExtraHorario> evs = new List<AtividadeExtraHorario>();
            DateTime dInicio = inicio.Date;
            // The end is rounded to the next midnight so events on the last day are included.
            DateTime dFim = fim.Date.AddDays(1).Date;

            List<InovarDal.IdentOrmModel.AtividadeExtraHorario> horarios = new List<InovarDal.IdentOrmModel.AtividadeExtraHorario>();
            List<AtividadeExtraSumario> sumarios = new List<AtividadeExtraSumario>();

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Only rows lying entirely inside the range match; a row that starts before
                // dInicio or ends after dFim is excluded.
                var eh = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select().Where(x => x.AnoLetivo == anoLetivo && x.Inicio >= dInicio && x.Fim <= dFim);

                // Each optional filter is added with AND only when a value is given.
                if (idProfessor != null)
                    eh.And(x => x.IdProfessor == idProfessor.Value);

                if (idAtividade != null)
                    eh.And(x => x.IdAtividade == idAtividade.Value);

                horarios = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(eh.ToSelectStatement());
                // Summaries come from SumariosService.GetFromDB over the same rounded range and
                // activity filter. They are matched to events in memory below.
                sumarios = SumariosService.GetFromDB(db, idAtividade, null, dInicio, dFim);
            }

            // No rows gives an error result. GetHorarioAtividade passes that error on, while
            // GetHorarioTecnico turns it into an empty list.
            if (horarios.Any() == false)
                return Result<List<AtividadeExtraHorario>>.FromError("Não foi encontrado um horário");

            List<int> idSalas = horarios.Where(x => x.IdSala.HasValue).Select(x => x.IdSala.Value).Distinct().ToList();
            Dictionary<int, InovarDal.DALIDENT.Sala> hashSalas = InovarServices.GLOBAL_.SalasService.HashSalas(idSalas);
            List<int> idsAtivs = horarios.Select(x => x.IdAtividade).Distinct().ToList();
            Dictionary<int, string> hashAtiv = AtividadeService.HashNomeAtividades(idsAtivs);
            // Summaries are keyed by activity, day, start and end. The lookup below builds the
            // last two parts as HH:mm strings from each event, so a summary matches an event of
            // the same activity on the same day with the same start and end minute. With
            // duplicates, the first summary wins.
            var hashSumarios = sumarios.GroupBy(x => Tuple.Create(x.IdAtividade, x.Data.Date, x.HoraInicio, x.HoraFim)).ToDictionary(x => x.Key, z => z.First());
            // Maps each summary id to the professor ids that signed it, used for
            // TemSumarioDoProfessor.
            Dictionary<int, List<int>> hashAssinaturas = SumariosService.HashAssinaturasBySumario(sumarios.Select(x => x.Id).Distinct().ToList());

            foreach (InovarDal.IdentOrmModel.AtividadeExtraHorario h in horarios)
            {
                var hor = new AtividadeExtraHorario();
                string nomeAtiv = hashAtiv.Try(h.IdAtividade, "");
                // Uses the room's abbreviation, or "(sem sala)" when the row has no room or the
                // room is not found.
                string salaBd = h.IdSala != null && hashSalas.ContainsKey(h.IdSala.Value) ? hashSalas[h.IdSala.Value].Abreviatura : "(sem sala)";

                var sum = hashSumarios.Try(Tuple.Create(h.IdAtividade, h.Inicio.Date, h.Inicio.ToString("HH:mm"), h.Fim.ToString("HH:mm")), null as AtividadeExtraSumario);
                if (sum != null)
                {
                    hor.IdSumario = sum.Id;
                    // The summary text is copied only when comSumario is set, with null turned
                    // into an empty string.
                    if (comSumario)
                        hor.Sumario = sum.Texto ?? "";

                    // True when this row's professor is among the summary's signatures.
                    hor.TemSumarioDoProfessor = hashAssinaturas.Try(sum.Id, new List<int>()).Contains(h.IdProfessor);
                }
                hor.Id = h.Id;
                hor.AnoLetivo = anoLetivo;
                // The description joins the activity name and the room text with " - ".
                hor.Descricao = nomeAtiv + " - " + salaBd;
                hor.Inicio = h.Inicio;
                hor.Fim = h.Fim;
                hor.IdAtividade = h.IdAtividade;
                hor.NomeAtividade = nomeAtiv;
                hor.IdProfessor = h.IdProfessor;
                hor.IdSala = h.IdSala;
                hor.Sala = salaBd;
                evs.Add(hor);
            }

            return Result<List<AtividadeExtraHorario>>.FromOk(evs);
        }

        /// <summary>
        /// Decides whether a summary may be written for an event starting at inicio. Admins and
        /// unrestricted configurations always pass. Otherwise HorariosService builds a window
        /// around the event from limiteAntes and limiteDepois, using the given feriados, and
        /// VerificaDataValidadeSumarioSimples checks inicio against it.
        /// </summary>
        private static Result Pode(int anoLetivo, DateTime inicio, bool semRestricao, int limiteAntes, int limiteDepois, Dictionary<DateTime, string> feriados, bool edicao, bool isAdmin)
        {
            if (semRestricao || isAdmin)
                return Result.FromOk();

            DateTime dMin = inicio;
            DateTime dMax = inicio;
            HorariosService srv = new HorariosService();
            srv.UpdateDatasMinMaxParaFazerSumario(ref dMin, ref dMax, inicio, anoLetivo, -limiteAntes, 0, true, limiteDepois, 0, true, feriados);

            // Without an early allowance, the window opens at the earlier of now and the event
            // start. Without a late allowance, it closes at the later of the two. For example, an
            // event at 10:00 checked at 09:30 gives dMin 09:30 and dMax 10:00.
            if (limiteAntes <= 0)
                dMin = new[] { DateTime.Now, inicio }.Min();

            if (limiteDepois <= 0)
                dMax = new[] { DateTime.Now, inicio }.Max();

            var r = InovarServices.EnsinoBasico.SumariosService.VerificaDataValidadeSumarioSimples(inicio, dMin, dMax, edicao);
            return new Result(r.IsValid, r.Message);
        }

        #region Salas
        /// <summary>
        /// Maps each room from SalasService.DaListaDeSalas to a Sala, using the abbreviation as the
        /// name.
        /// </summary>
        public static Result<List<Sala>> GetSalasAtivas()
        {
            IEnumerable<DTOHorarioSala> lst = SalasService.DaListaDeSalas(true);
            List<Sala> evs = new List<Sala>();
            foreach (var s in lst)
            {
                Sala e = new Sala();
                e.Id = s.Pk_Sala;
                e.Nome = s.Abreviatura;
                e.Ativa = s.Activa;
                evs.Add(e);
            }

            return Result<List<Sala>>.FromOk(evs);
        }

        public static Result<List<SalaDisponivel>> GetSalasDisponiveis(DateTime inicio, DateTime fim, bool ativas)
        {
            List<SalaDisponivel> evs = new List<SalaDisponivel>();
            try
            {
                // An unset DateTime on either side returns an error before any query runs.
                if (inicio == default(DateTime) || fim == default(DateTime))
                {
                    return Result<List<SalaDisponivel>>.FromError("");
                }

                // Only the date of inicio is passed, with both times as HH:mm, so availability is
                // checked for a same-day interval.
                IEnumerable<DTOHorarioSalaDisponibilidade> lst = GestorSalasService.DaListaSalasComIndicacaoDisponibilidade(inicio.Date, inicio.ToString("HH:mm"), fim.ToString("HH:mm"), ativas);
                foreach (var s in lst)
                {
                    var e = new SalaDisponivel();
                    e.Id = s.Pk_Sala;
                    e.Nome = s.Abreviatura;
                    e.Ativa = s.Activa;
                    e.Disponivel = s.Disponivel;
                    evs.Add(e);
                }
            }
            catch
            {
                return Result<List<SalaDisponivel>>.FromError("");
            }

            return Result<List<SalaDisponivel>>.FromOk(evs);
        }
        #endregion


        #endregion

        #region Actions Globais

        /// <summary>
        /// Expands weekly configuration slots into dated events. For each entry in h.Dados, every
        /// teaching day in the range that falls on the entry's weekday gets one row per professor,
        /// and the rows are bulk-copied within one transaction.
        /// </summary>
        public static Result GerarHorario(AtividadeExtraGerarHorario h, string user, string ip)
        {
            if (h == null)
                return Result.FromError("Dados inválidos.");

            string updUser = GetUser(user, ip);
            try
            {

                Service srv = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(h.AnoLetivo);
                var dt = BuildDatatableHorario();

                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    using (IDbTransaction trans = db.BeginTransaction())
                    {
                        // Optionally clears existing rows of the involved activities first, from
                        // the start date up to the next midnight after the end date.
                        if (h.EliminaHorarios)
                        {
                            List<int> idsAtiv = h.Dados.Select(x => x.IdAtividade).Distinct().ToList();
                            Delete(db, idsAtiv, h.Inicio.Date, h.Fim.Date.AddDays(1));
                        }

                        foreach (var x in h.Dados)
                        {
                            // The same table is reused for each entry, so it is cleared first to
                            // keep earlier rows from being inserted again.
                            dt.Rows.Clear();
                            // The last day is included, since the loop runs while i is on or
                            // before Fim.Date.
                            for (DateTime i = h.Inicio.Date; i <= h.Fim.Date; i = i.AddDays(1))
                            {
                                // DiaSemana follows DayOfWeek numbering, with Sunday = 0.
                                if ((int)i.DayOfWeek != x.Horario.DiaSemana)
                                    continue;
                                // Days that the school year's calendar service does not list as
                                // teaching days are skipped.
                                if (srv.ListarSeEDataLectiva(i) == false)
                                    continue;

                                // Only the time of day of the configured hours is used, added to
                                // the loop date. A HoraInicio at 14:30 on a Tuesday in the loop
                                // gives Tuesday 14:30.
                                DateTime ini = i.Add(x.Horario.HoraInicio.Value.TimeOfDay);
                                DateTime fim = i.Add(x.Horario.HoraFim.Value.TimeOfDay);

                                foreach (var id in x.IdsProfessores)
                                {
                                    // Values must follow the column order of
                                    // BuildDatatableHorario.
                                    dt.Rows.Add(x.IdAtividade, x.IdSala, ini, fim, id, h.AnoLetivo, updUser, DateTime.Now);
                                }
                            }

                            // Rows are sent once per entry while the transaction stays open.
                            // Commit happens only after all entries; an exception skips it, and
                            // disposing the uncommitted transaction rolls it back.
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
        /// Replicates one reference week of an activity onto a target date range. Existing rows in
        /// the target range are deleted, then each source row is repeated on every teaching day of
        /// the range that shares its weekday, with the same times, room and professor.
        /// </summary>
        public static Result CopiarHorario(EventosToCopy h, string user, string ip)
        {
            string updUser = GetUser(user, ip);
            DateTime inicioSemana = h.InicioSemana.Date;
            // Both end dates become the next midnight, so the last day of each range is fully
            // included.
            DateTime fimSemana = h.FimSemana.Date.AddDays(1);
            DateTime dInicio = h.Inicio.Date;
            DateTime dFim = h.Fim.Date.AddDays(1).Date;

            try
            {
                Service srv = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(h.AnoLetivo);
                var dt = BuildDatatableHorario();
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
					var exp = db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraHorario>().Select().Where(x => x.IdAtividade == h.IdAtividade
                                                                                      && x.Inicio >= inicioSemana
                                                                                      && x.Fim <= fimSemana);

                    // The source rows are read before the delete. If the source week lies inside
                    // the target range, its rows are still copied.
                    var eventosParaReplicar = db.SqlList<InovarDal.IdentOrmModel.AtividadeExtraHorario>(exp.ToSelectStatement());

                    using (IDbTransaction trans = db.BeginTransaction())
                    {
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.IdAtividade == h.IdAtividade
                                                             && x.Inicio >= dInicio
                                                             && x.Fim <= dFim);

                        foreach (var x in eventosParaReplicar)
                        {
                            dt.Rows.Clear();
                            // The exclusive bound dFim stops the loop after the last requested
                            // day.
                            for (DateTime i = dInicio; i < dFim; i = i.AddDays(1))
                            {
                                if (i.DayOfWeek != x.Inicio.DayOfWeek)
                                    continue;
                                if (srv.ListarSeEDataLectiva(i) == false)
                                    continue;

                                DateTime ini = i.Add(x.Inicio.TimeOfDay);
                                DateTime fim = i.Add(x.Fim.TimeOfDay);

                                dt.Rows.Add(x.IdAtividade, x.IdSala, ini, fim, x.IdProfessor, h.AnoLetivo, updUser, DateTime.Now);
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
        /// Bulk-inserts every row of dt into the table named by dt.TableName. Columns are mapped by
        /// identical name, and the insert runs within the given transaction.
        /// </summary>
        private static void InsertHorarios(IDbConnection db, IDbTransaction trans, DataTable dt, string user, string ip)
        {
            string updUser = GetUser(user, ip);
            // SqlBulkCopy needs the underlying SqlConnection and SqlTransaction, so the OrmLite
            // wrapper is unwrapped through IHasDbConnection.
            var cn = ((IHasDbConnection)db).DbConnection;
            var sql = cn as SqlConnection;
            using (var bulkcopy = new SqlBulkCopy(sql, SqlBulkCopyOptions.Default, trans as SqlTransaction))
            {
                bulkcopy.DestinationTableName = dt.TableName;
                foreach (DataColumn dc in dt.Columns)
                {
                    bulkcopy.ColumnMappings.Add(dc.ColumnName, dc.ColumnName);
                }
                // Allows up to 300 seconds for large ranges.
                bulkcopy.BulkCopyTimeout = 300;
                bulkcopy.WriteToServer(dt);
            }
        }

        /// <summary>
        /// Deletes, per activity, the rows lying entirely between inicio and fim; both bounds are
        /// inclusive, so callers pass the next midnight as fim.
        /// </summary>
        private static void Delete(IDbConnection db, List<int> idsAtiv, DateTime inicio, DateTime fim)
        {
            foreach (var ativ in idsAtiv)
            {
                db.Delete<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.IdAtividade == ativ
                                                  && x.Inicio >= inicio
                                                  && x.Fim <= fim);
            }
        }

        /// <summary>
        /// The table name and column names also serve as the bulk-copy destination and mappings, so
        /// they must match the database table. The column order is the order GerarHorario and
        /// CopiarHorario use in Rows.Add.
        /// </summary>
        private static DataTable BuildDatatableHorario()
        {
            DataTable dt = new DataTable("AtividadeExtraHorario");
            dt.Columns.Add("IdAtividade", typeof(int));
            dt.Columns.Add("IdSala", typeof(int));
            dt.Columns.Add("Inicio", typeof(DateTime));
            dt.Columns.Add("Fim", typeof(DateTime));
            dt.Columns.Add("IdProfessor", typeof(int));
            dt.Columns.Add("AnoLetivo", typeof(int));
            dt.Columns.Add("CreatedBy", typeof(string));
            dt.Columns.Add("CreatedOn", typeof(DateTime));
            return dt;
        }

        #endregion

        #region Aux
        /// <summary>
        /// Counts rows lying entirely within inicio and fim exactly as given, without the day
        /// rounding GetHorario applies.
        /// </summary>
        public static int GetHorarioCountByAtividade(int idAtividade, DateTime inicio, DateTime fim)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                return (int)db.Count<InovarDal.IdentOrmModel.AtividadeExtraHorario>(x => x.IdAtividade == idAtividade && x.Inicio >= inicio && x.Fim<= fim);
            }
        }

        #endregion



        /// <summary>
        /// Copies the seven stored fields; the derived fields stay at their defaults.
        /// </summary>
        private static AtividadeExtraHorario ToModel(InovarDal.IdentOrmModel.AtividadeExtraHorario h)
        {
            return new AtividadeExtraHorario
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
        /// Inverse of ToModel over the same seven fields.
        /// </summary>
        private static InovarDal.IdentOrmModel.AtividadeExtraHorario FromModel(AtividadeExtraHorario model)
        {
            InovarDal.IdentOrmModel.AtividadeExtraHorario h = new InovarDal.IdentOrmModel.AtividadeExtraHorario();
            h.Id = model.Id;
            h.AnoLetivo = model.AnoLetivo;
            h.IdAtividade = model.IdAtividade;
            h.IdProfessor = model.IdProfessor;
            h.IdSala = model.IdSala;
            h.Inicio = model.Inicio;
            h.Fim = model.Fim;
            return h;
        }

        /// <summary>
        /// Builds the audit user string from user and ip through UtilService.BuildBySubSonic. Save
        /// and the bulk inserts record this string.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
