/*
 * Reads and saves a student's extracurricular activity and study-path choices for a school year,
 * through static methods that either open their own connection or use one passed in. DaAtividades
 * builds the list of offered activities, filtered by the student's year, the available types and
 * the period's exclusions. The listing methods then add the student's enrolment state,
 * waiting-list flags and limits to it; the path listing places deep copies of the same activities
 * inside each path. SaveInscricoes cancels the requested enrolments in one transaction, then
 * checks the period, count, type, schedule and same-day rules before enrolling each activity, and
 * gathers every refusal into one message. The remaining methods build the enrolment history and
 * the evaluation and absence rows for term reports, the latter only when the activities feature is
 * switched on.
 */
using ServiceStack.OrmLite;
using Telerik.Reporting;
using galnevex.Services.AtividadesExtra.Models;
using InovarDal;
using InovarDal.IdentOrmModel;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices.Semestres;
using Relatorios.Alunos;
using System.Drawing.Imaging;
using static InovarDal.IdentDataConnection;
using AtividadeExtraConfigHorario = InovarDal.IdentOrmModel.AtividadeExtraConfigHorario;
using AtividadeExtraConfigTipo = InovarDal.IdentOrmModel.AtividadeExtraConfigTipo;
using AtividadeExtraPercursoInscricao = InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao;
using AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraTecnico = InovarDal.IdentOrmModel.AtividadeExtraTecnico;
using AtividadeExtraAnoEscolar = InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar;
using AtividadeExtraPercurso = InovarDal.IdentOrmModel.AtividadeExtraPercurso;
using AtividadeExtraConfigPeriodo = InovarDal.IdentOrmModel.AtividadeExtraConfigPeriodo;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ConsultaService
    {
        #region Utils Classes

        /// <summary>
        /// Row shape returned by GetInfoPercursosInscrito: one entry per path activity linked to a
        /// path enrolment of the student. The path listing and the history use IdPercurso and
        /// IdAtividade from it.
        /// </summary>
        public class PercursoInscritoInfo
        {
            public int IdPercurso { get; set; }
            public int IdAtividade { get; set; }
            /// <summary>
            /// Filled from the path enrolment's CreatedOn column; GetHistoricoInscricoes copies it
            /// into the history records it builds for paths.
            /// </summary>
            public DateTime DataInscricao { get; set; }
            /// <summary>
            /// DataInicio, DataFim, IdPeriodo and Cancelada are not in the select list of
            /// GetInfoPercursosInscrito, so rows produced there keep the default values of these
            /// properties.
            /// </summary>
            public DateTime DataInicio { get; set; }
            public DateTime DataFim { get; set; }
            public int IdPeriodo { get; set; }
            public bool Cancelada { get; set; }
        }

        #endregion

        #region Inscrever Alunos

        /// <summary>
        /// Forwards to the three-argument overload with year id 0. The year filter in DaAtividades
        /// then keeps only activities with no year rows or with a year row whose IdAno is 0.
        /// </summary>
        public static Result<List<AtividadeExtraDoAluno>> GetAtividadesParaInscrever(int anoLetivo, int idAluno, int idTurma, AppItem app)
        {
            int idAnoAluno = 0; //NAO é obrigatorio

            return GetAtividadesParaInscrever(anoLetivo, idAluno, idAnoAluno);
        }

        /// <summary>
        /// Builds the shared list of offered activities for a school year. It picks the available
        /// types whose ApenasPercursos equals isPercursos and loads activities of those types that
        /// have no year link or are linked to idAnoAluno. It can drop the active period's excluded
        /// activities, then converts the rest to models with schedules, technicians and per-type
        /// display rules. An empty result is returned as Ok; it returns an error only when
        /// validaExcecoes is set and no period is active now.
        /// </summary>
        private static Result<List<AtividadeExtraDoAluno>> DaAtividades(IDbConnection db, AtividadeExtraConfigGeralModel config, int anoLetivo, int idAnoAluno, bool validaExcecoes, bool validaPeriodoPercurso, bool isPercursos)
        {
            AtividadeExtraConfigPeriodo periodoAtivo = null;
            // Only with validaExcecoes is an active period required; otherwise periodoAtivo stays
            // null and is passed as null to GetTiposDisponiveis.
            if (validaExcecoes)
            {
                periodoAtivo = ConfiguracoesService.GetPeriodoAtivo(db, anoLetivo, DateTime.Now);
                if (periodoAtivo == null)
                {
                    return Result<List<AtividadeExtraDoAluno>>.FromError("Não existem períodos ativos.");
                }
            }

            // Keyed by type number, keeping the first config when several share a type, so the
            // loop at the end can read each activity's type rules by key.
            var tiposNormais = ConfiguracoesService.GetTiposDisponiveis(db, config, periodoAtivo)
                .Where(x => x.ApenasPercursos == isPercursos)
                .GroupBy(x => x.Tipo)
                .ToDictionary(x => x.Key, z => z.First());

            // Type numbers selected above, used as the IN filter of the activity query; with none,
            // the method returns before any activity query runs.
            var tiposPercursos = tiposNormais.Keys.ToList();

            if (!tiposPercursos.Any())
            {
                return Result<List<AtividadeExtraDoAluno>>.FromOk(new List<AtividadeExtraDoAluno>());
            }

            #region Atividades

            var atividades = new List<AtividadeExtra>();
            var atividadesTecnicos = new List<AtividadeExtraTecnico>();
            var horarios = new List<AtividadeExtraConfigHorario>();

            //Configuradas para o tipo de escola
            var jsel = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                .LeftJoin<AtividadeExtra, AtividadeExtraAnoEscolar>(x => x.Id, z => z.IdAtividade)
                .SelectAll<AtividadeExtra>()
                .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                .And<AtividadeExtraAnoEscolar>(x => x.Id == null || x.IdAno == idAnoAluno)
                .And<AtividadeExtra>(x => Sql.In(x.Tipo, tiposPercursos));

            // The left join keeps activities with no AtividadeExtraAnoEscolar row (the joined Id
            // is null) as well as those with a row for idAnoAluno. For example, an activity linked
            // only to year 5 is dropped for a student of year 6.
            atividades = db.SqlList<AtividadeExtra>(jsel.ToSql());
            if (!atividades.Any())
            {
                return Result<List<AtividadeExtraDoAluno>>.FromOk(new List<AtividadeExtraDoAluno>());
            }

            var idsActivs = new List<int>();

            // Activity ids used to load schedules and technicians; they are recomputed below when
            // period exceptions remove activities.
            idsActivs = atividades.Distinct(x => x.Id).ToList();

            if (validaExcecoes)
            {
                // periodoAtivo is non-null here because the same flag made a missing period an
                // early return above.
                var ativsIgnorar = db.SelectParam<AtividadeExtraPeriodoExcecao>(x => x.IdPeriodo == periodoAtivo.Id);
                if (ativsIgnorar.Any())
                {
                    atividades = atividades.FindAll(x => !ativsIgnorar.Any(z => z.IdAtividade == x.Id)).ToList();

                    idsActivs = atividades.Distinct(x => x.Id).ToList();
                }
            }

            //Horários das atividades
            horarios = db.SelectParam<AtividadeExtraConfigHorario>(x => Sql.In(x.IdAtividade, idsActivs));

            //Técnicos de cada atividade
            atividadesTecnicos = db.SelectParam<AtividadeExtraTecnico>(x => Sql.In(x.IdAtividade, idsActivs));

            // Converts the entity rows to student-facing models, attaching schedules and
            // technicians by activity id, with type names taken from the config.
            var atividadesDoAluno = AtividadeService.ToModels<AtividadeExtraDoAluno>(atividades, atividadesTecnicos, horarios, null, AtividadeService.ToNomesTipos(config));

            foreach (var item in atividadesDoAluno)
            {
                // Every activity here has a type among the keys of tiposNormais because the query
                // filtered on those keys, so the indexer finds a value.
                var tip = tiposNormais[item.Tipo];

                // Copies the type rules onto each activity, so the client can apply per-type min
                // and max and hide fields without reading the config again.
                item.MinAtividadesTipo = tip.MinAtividades;
                item.MaxAtividadesTipo = tip.MaxAtividades;
                item.OcultaTecnicos = tip.OcultaTecnicos;
                item.OcultaPropina = tip.OcultaPropina;
                item.OcultaNumInscricoes = tip.OcultaNumInscricoes;
                item.OcultaDescricao = tip.OcultaDescricao;
                item.OcultaListaEspera = tip.OcultaListaEspera;
                item.NaoPermiteCancelar = tip.NaoPermiteCancelar;
                item.EscolhaUnicaDiaHora = tip.EscolhaUnicaDiaHora;
            }

            #endregion

            return Result<List<AtividadeExtraDoAluno>>.FromOk(atividadesDoAluno);
        }

        /// <summary>
        /// Lists the activities a student of year idAnoAluno may join now. For each one it marks
        /// the student's existing enrolment, the waiting-list state and the active period's text
        /// and limits, then drops full activities the student cannot join. Any failure in
        /// DaAtividades, including having no active period, is reported with the single message
        /// below.
        /// </summary>
        public static Result<List<AtividadeExtraDoAluno>> GetAtividadesParaInscrever(int anoLetivo, int idAluno, int idAnoAluno)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // The config supplies both the type rules used by DaAtividades and the
                // waiting-list flag of each type.
                var config = ConfiguracoesService.GetConfig(anoLetivo).Value;

                // validaExcecoes true requires an active period and hides its excluded activities;
                // isPercursos false keeps only types that are not restricted to paths.
                var resultado = DaAtividades(db, config, anoLetivo, idAnoAluno, true, false, false);
                if (!resultado.Ok || resultado.Value == null)
                {
                    return Result<List<AtividadeExtraDoAluno>>.FromError("Não existem atividades.");
                }

                // The enrolment dictionary built next keeps one record per activity: the open one
                // (not cancelled, no DataFim) when present, else the one with the highest Id. For
                // example, cancelled records 10 and 14 give 14.
                var atividadesDoAluno = resultado.Value;

                //Inscricoes do aluno
                var inscricoesAluno = AlunosService.GetInscricoesAlunoTodas(idAluno, anoLetivo)
                    .GroupBy(x => x.IdAtividade)
                    .ToDictionary(x => x.Key, z => z.FirstOrDefault(y => !y.Cancelada && !y.DataFim.HasValue) ?? z.OrderByDescending(a => a.Id).First());

                // Fetched again so each activity can show the period dates and the period's min
                // and max counts; null leaves InPeriodoInscricao false.
                var periodoGeral = ConfiguracoesService.GetPeriodoAtivo(db, anoLetivo, DateTime.Now);
                // Maps each type number to its waiting-list flag; types missing from the config
                // count as having no waiting list.
                var listaEsperaPorTipo = GetListaEsperaPorTipo(config);
                foreach (var atividade in atividadesDoAluno)
                {
                    var temListaEspera = TemListaEspera(listaEsperaPorTipo, atividade.Tipo);

                    atividade.InPeriodoInscricao = periodoGeral != null;
                    // The activity waits when its type allows waiting lists, it has a positive
                    // cap, and enrolled plus waiting reach that cap. For example, cap 20 with 18
                    // enrolled and 2 waiting gives 20 >= 20, so true; a cap of 0 never waits.
                    atividade.ListaEspera = temListaEspera && atividade.MaxInscricoes > 0 && (atividade.TotalInscricoes + atividade.TotalListaEspera) >= atividade.MaxInscricoes;

                    // With per-slot limits, the activity-level flag above is replaced. Each slot
                    // waits when it is full, and the activity waits only when every slot is full;
                    // for example, a full Monday slot with an open Thursday slot gives false.
                    if (atividade.LimitesPorHorario)
                    {
                        foreach (var horario in atividade.Horario)
                        {
                            horario.ListaEspera = temListaEspera && horario.Esgotado;
                        }
                        // All is true for an empty slot list, so an activity with per-slot limits
                        // but no slots is marked as waiting when its type has a waiting list.
                        atividade.ListaEspera = temListaEspera && atividade.Horario.All(h => h.Esgotado);
                    }

                    //Periodo inscricoes
                    if (periodoGeral != null)
                    {
                        // The text is set only when at least one bound differs from
                        // DateTime.MinValue.
                        if (periodoGeral.Inicio != DateTime.MinValue || periodoGeral.Fim != DateTime.MinValue)
                        {
                            atividade.DataPeriodoInscricaoAtividade =
                                "Inscrições de " + periodoGeral.Inicio.ToString("dd-MM-yyyy") + " a " + periodoGeral.Fim.ToString("dd-MM-yyyy");
                        }
                    }

                    // The period's min and max are copied onto every activity for display;
                    // SaveInscricoes checks the same limits on the server when the choices are
                    // saved.
                    if (periodoGeral != null)
                    {
                        atividade.MinAtividadesPeriodo = periodoGeral.MinAtividades;
                        atividade.MaxAtividadesPeriodo = periodoGeral.MaxAtividades;
                    }

                    //Verifica se o aluno já se inscreveu
                    if (inscricoesAluno.Any() && inscricoesAluno.ContainsKey(atividade.Id))
                    {
                        //Id da inscrição
                        var registoInscricao = inscricoesAluno[atividade.Id];
                        // The state comes from the chosen record. Inscrito (pending) means not
                        // cancelled and no DataInicio, and Matriculado means not cancelled with
                        // DataInicio set; a cancelled record sets only Cancelado among the three.
                        atividade.IdInscricao = registoInscricao.Id;
                        // Waiting status needs the type to allow waiting lists as well as the
                        // record's own ListaEspera flag on a pending record.
                        atividade.InscritoListaEspera = temListaEspera && !registoInscricao.Cancelada && !registoInscricao.DataInicio.HasValue && registoInscricao.ListaEspera;
                        atividade.Inscrito = !registoInscricao.Cancelada && !registoInscricao.DataInicio.HasValue;
                        atividade.Matriculado = !registoInscricao.Cancelada && registoInscricao.DataInicio.HasValue;
                        atividade.Cancelado = registoInscricao.Cancelada;
                        atividade.DataTermo = registoInscricao.DataFim;
                        atividade.IdHorarioEscolhido = registoInscricao.IdHorario;
                    }
                }

                //Remove as atividades em que os limites ja foram atingidos
                atividadesDoAluno.RemoveAll(m =>
                    !TemListaEspera(listaEsperaPorTipo, m.Tipo)
                    && !m.Inscrito
                    && !m.Matriculado
                    && (m.LimitesPorHorario ? m.Horario.All(h => h.MaxInscricoes > 0 && h.TotalInscricoes >= h.MaxInscricoes) : (m.MaxInscricoes > 0 && m.TotalInscricoes >= m.MaxInscricoes))
                );

                return Result<List<AtividadeExtraDoAluno>>.FromOk(atividadesDoAluno);
            }
        }

        /// <summary>
        /// Maps each configured type number to its ListaEspera flag, taking the first config entry
        /// when a type appears more than once.
        /// </summary>
        private static Dictionary<int, bool> GetListaEsperaPorTipo(AtividadeExtraConfigGeralModel config)
        {
            return config.Tipos.GroupBy(x => x.Tipo).ToDictionary(x => x.Key, z => z.First().ListaEspera);
        }

        /// <summary>
        /// Checks a proposed final set of activities against the non-path types available in the
        /// period. It returns a message when a requested activity is unknown or of an unavailable
        /// type, or when any available type ends up above its max or below its min, and null when
        /// all checks pass. Kept and requested ids are merged without duplicates before counting.
        /// </summary>
        private static string ValidaLimitesTipo(IDbConnection db, AtividadeExtraConfigGeralModel config, AtividadeExtraConfigPeriodo periodo, List<int> idsMantidas, List<int> idsInscrever)
        {
            var tipos = ConfiguracoesService.GetTiposDisponiveis(db, config, periodo).Where(x => !x.ApenasPercursos).ToList();
            var idsTiposDisponiveis = tipos.Select(x => x.Tipo).ToList();

            var idsFinais = idsMantidas.Union(idsInscrever).Distinct().ToList();
            // An empty final set skips the query; ids not found in the table stay out of the map
            // and fail the availability check when they were requested.
            var tipoPorAtividade = !idsFinais.Any()
                ? new Dictionary<int, int>()
                : db
                    .SelectParam<AtividadeExtra>(x => Sql.In(x.Id, idsFinais))
                    .ToDictionary(x => x.Id, z => z.Tipo);

            //Não pode inscrever em atividades que não estão no tipo disponibilizado
            if (idsInscrever.Any(id => !tipoPorAtividade.ContainsKey(id) || !idsTiposDisponiveis.Contains(tipoPorAtividade[id])))
            {
                return "Tipo de atividade indisponível no período de inscrição";
            }

            // Every available type with a positive minimum is checked, including types the student
            // chose nothing from, so a type with min 1 and count 0 rejects the request. For
            // example, with max 2, one kept activity and two requested activities of that type
            // give count 3 and the max message.
            foreach (var t in tipos)
            {
                var count = idsFinais.Count(id => tipoPorAtividade.ContainsKey(id) && tipoPorAtividade[id] == t.Tipo);

                if (t.MaxAtividades > 0 && count > t.MaxAtividades)
                {
                    return "Só é possível a inscrição em " + t.MaxAtividades + " atividade(s) do tipo " + t.Nome;
                }

                if (t.MinAtividades > 0 && count < t.MinAtividades)
                {
                    return "Deve escolher no mínimo " + t.MinAtividades + " atividade(s) do tipo " + t.Nome;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false for a type that is not in the map, otherwise the configured flag.
        /// </summary>
        private static bool TemListaEspera(Dictionary<int, bool> listaEsperaPorTipo, int tipo)
        {
            if (!listaEsperaPorTipo.TryGetValue(tipo, out var temListaEspera))
            {
                return false;
            }

            return temListaEspera;
        }

        #endregion

        #region Inscrever Percursos

        /// <summary>
        /// Lists the study paths for the student's year, each holding a copy of its member
        /// activities that are offered to the student. It requires a period that covers today and
        /// is open to paths. Each copy carries the path link data, the student's enrolment state
        /// and the waiting-list flags. Each path gets limit flags and becomes ReadOnly when the
        /// student already has a path enrolment in it. The connection below serves the initial
        /// reads, and the assembly loop runs after it is disposed.
        /// </summary>
        public static Result<List<AtividadeExtraDoAlunoPercurso>> GetPercursosParaInscrever(int anoLetivo, int idAluno, int idAnoAluno)
        {
            // Both bounds are today's date, so the period query needs Inicio on or before today
            // and Fim on or after it.
            var dataInicio = DateTime.Now.Date;
            var dataFim = DateTime.Now.Date;
            var percursos = new List<AtividadeExtraDoAlunoPercurso>();
            var atividadesDoAluno = new Dictionary<int, AtividadeExtraDoAluno>();
            List<AtividadeExtraPercurso> todosPercursos = null;
            AtividadeExtraConfigPeriodo periodo = null;
            var registoInscricoes = new Dictionary<int, AtividadeExtraAluno>();
            ILookup<int, AtividadeExtraPercursoAtividade> atividadesPercurso = null;
            List<PercursoInscritoInfo> inscritosNosPercursos = new List<PercursoInscritoInfo>();
            List<AtividadeExtraPercursoInscricao> inscricoesPercursos = new List<AtividadeExtraPercursoInscricao>();
            Dictionary<int, bool> listaEsperaPorTipo = new Dictionary<int, bool>();

            using (var db = DBFactory.OpenDbConnection())
            {
                // Looks the period up directly instead of through GetPeriodoAtivo, and requires
                // DisponivelPercursos.
                periodo = db.FirstOrDefault<AtividadeExtraConfigPeriodo>(x => x.AnoLetivo == anoLetivo && x.Inicio <= dataInicio && x.Fim >= dataFim && x.DisponivelPercursos);
                if (periodo == null)
                {
                    return Result<List<AtividadeExtraDoAlunoPercurso>>.FromError("Não existem períodos ativos.");
                }

                var config = ConfiguracoesService.GetConfig(anoLetivo).Value;

                listaEsperaPorTipo = GetListaEsperaPorTipo(config);

                //1º Vai buscar todas as atividades
                var resultado = DaAtividades(db, config, anoLetivo, idAnoAluno, false, false, true);
                // DaAtividades was called with validaExcecoes false, so no general active period
                // is needed and exceptions are not removed; isPercursos true limits it to
                // path-only types. Its error message is passed through unchanged.
                if (!resultado.Ok || resultado.Value == null)
                {
                    return Result<List<AtividadeExtraDoAlunoPercurso>>.FromError(resultado.Message);
                }

                // Indexed by activity id, keeping the first model per id, so each path can clone
                // the activities it lists.
                atividadesDoAluno = resultado.Value.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First());

                //2º Vai buscar as atividades que ele já esteja inscrito/matriculado e não estão canceladas
                registoInscricoes = AlunosService.GetInscricoesAlunoPercursos(db, idAluno, anoLetivo)
                    .GroupBy(x => x.IdAtividade)
                    .ToDictionary(
                        g => g.Key,
                        g => g.FirstOrDefault(x => !x.Cancelada && x.DataInicio.HasValue) ?? g.First()
                    );

                //3º Vai buscar os percursos que estão dispnoiveis na escola do aluno tendo em conta o ano do aluno
                todosPercursos = db.SelectParam<AtividadeExtraPercurso>(x => x.IdAno == idAnoAluno && x.AnoLetivo == anoLetivo);

                // With no paths for the year the result is an empty Ok list. The enrolment map
                // built above keeps, per activity, an accepted record (not cancelled, DataInicio
                // set) when one exists, else the first record.
                if (!todosPercursos.Any())
                {
                    return Result<List<AtividadeExtraDoAlunoPercurso>>.FromOk(percursos);
                }

                // Distinct path ids feed the IN query for the path membership rows.
                var idsPercursos = todosPercursos.Select(x => x.Id).Distinct().ToList();

                //4º Todas as atividades, de TODOS os percursos, que vão buscar as atividades
                atividadesPercurso = db.SelectParam<AtividadeExtraPercursoAtividade>(x => Sql.In(x.IdPercurso, idsPercursos))
                    .ToLookup(x => x.IdPercurso);

                //5º Percursos em que o aluno já está inscrito
                inscritosNosPercursos = GetInfoPercursosInscrito(db, idAluno, anoLetivo);

                //6º esta list é apenas para perceber quais é que são OBRIGATORIAS
                inscricoesPercursos = db.SelectParam<AtividadeExtraPercursoInscricao>(x => x.IdAluno == idAluno);
            }

            // Both are deferred projections over the list, enumerated again each time Contains is
            // called in the loops below.
            var idsReadOnly = inscritosNosPercursos.Select(x => x.IdPercurso);
            var idsInscritosNosPercursos = inscritosNosPercursos.Select(x => x.IdAtividade);

            // One output entry per path of the student's year, even when none of its activities is
            // offered; in that case Atividades stays empty.
            foreach (var p in todosPercursos)
            {
                var novo = new AtividadeExtraDoAlunoPercurso()
                {
                    IdPercurso = p.Id,
                    Nome = p.Nome,
                    Atividades = new List<AtividadeExtraDoAluno>(),
                    DentroDoPeriodo = true,
                    DataPeriodoInscricao = "Inscrições de " + periodo.Inicio.ToString("dd-MM-yyyy") + " a " + periodo.Fim.ToString("dd-MM-yyyy"),
                    MinInscricoes = p.MinInscricoes,
                    MaxInscricoes = p.MaxInscricoes
                };

                // Indexing an ILookup with a missing key yields an empty sequence, so a path
                // without membership rows adds no activities; members not returned by DaAtividades
                // are skipped.
                foreach (var atividadePercurso in atividadesPercurso[p.Id])
                {
                    if (atividadesDoAluno.ContainsKey(atividadePercurso.IdAtividade))
                    {
                        // A deep copy is needed because one activity can belong to several paths,
                        // and each copy receives its own path id, obligation flag, period and
                        // enrolment state.
                        var copia = atividadesDoAluno[atividadePercurso.IdAtividade].DeepClone();
                        copia.IdPercurso = atividadePercurso.IdPercurso;
                        copia.Obrigatoria = atividadePercurso.Obrigatoria;
                        copia.IdPeriodo = atividadePercurso.IdPeriodo;
                        copia.IdAtividadePercurso = atividadePercurso.Id;
                        // First value comes from the student's path enrolments in any path; it is
                        // overwritten below when an activity enrolment record exists.
                        copia.Inscrito = idsInscritosNosPercursos.Contains(atividadePercurso.IdAtividade);

                        //Esta atividade pertencente ao percurso inscrito consegue ter a possibilidade de inscrever alguem?
                        var temListaEspera = TemListaEspera(listaEsperaPorTipo, copia.Tipo);
                        // Only mandatory members of a path with a positive MaxInscricoes recount
                        // enrolments. The count leaves out accepted (Matriculado) ones, so, for
                        // example, a limit of 10 with 10 non-accepted enrolments flags the path as
                        // full.
                        if (p.MaxInscricoes != null && p.MaxInscricoes > 0 && atividadePercurso.Obrigatoria)
                        {
                            // IdAtividadePercurso was set from the membership row just above, so
                            // Value is present.
                            var todosInscritos = PercursosService.GetInscricoes(copia.IdAtividadePercurso.Value);

                            //Retiramos os aceites
                            var inscritosNaoaceites = todosInscritos.Value
                                .FindAll(x => x.Matriculado == false)
                                .Count;

                            //O numero de inscritos nao aceites e igual ao limite de inscricoes no percurso (incluido no periodo atual)?
                            var listaEspera = inscritosNaoaceites >= p.MaxInscricoes;
                            novo.PercursoAtingiuLimite = listaEspera;
                        }

                        // The enrolment record chosen for this activity id sets the displayed
                        // state of the copy.
                        if (registoInscricoes.ContainsKey(copia.Id))
                        {
                            var registoInscricao = registoInscricoes[copia.Id];
                            copia.IdInscricao = registoInscricao.Id;
                            // Waiting status requires a pending record flagged ListaEspera and
                            // also that the activity is full under a type that allows waiting,
                            // using the same cap test as ListaEspera below.
                            copia.InscritoListaEspera = !registoInscricao.Cancelada && registoInscricao.ListaEspera && !registoInscricao.DataInicio.HasValue
                                && temListaEspera && copia.MaxInscricoes > 0 && (copia.TotalInscricoes + copia.TotalListaEspera) >= copia.MaxInscricoes;
                            copia.Inscrito = !registoInscricao.Cancelada && !registoInscricao.DataInicio.HasValue;
                            // As in the non-path listing, a cancelled record is not enrolled.
                            copia.Matriculado = !registoInscricao.Cancelada && registoInscricao.DataInicio.HasValue;
                            copia.Cancelado = registoInscricao.Cancelada;
                            copia.IdHorarioEscolhido = registoInscricao.IdHorario;
                        }
                        // Set for every copy, enrolled or not: true when the type allows waiting
                        // and enrolled plus waiting reach a positive cap.
                        copia.ListaEspera = temListaEspera && copia.MaxInscricoes > 0 && (copia.TotalInscricoes + copia.TotalListaEspera) >= copia.MaxInscricoes;

                        novo.Atividades.Add(copia);
                    }
                }

                // True when any mandatory member reports LimiteInscricoesAtingido, a property of
                // the activity model.
                novo.ObrigatoriasAtingiramLimite = novo.Atividades.Any(a => a.Obrigatoria && a.LimiteInscricoesAtingido);

                // Marks paths in which the student already has a path enrolment for this school
                // year.
                novo.ReadOnly = idsReadOnly.Contains(novo.IdPercurso);

                percursos.Add(novo);
            }

            return Result<List<AtividadeExtraDoAlunoPercurso>>.FromOk(percursos);
        }

        #endregion

        #region Next Year

        /// <summary>
        /// Moves the student's year id to the next one and reuses the current listing with the same
        /// anoLetivo; when there is no next year it returns an empty Ok list.
        /// </summary>
        public static Result<List<AtividadeExtraDoAluno>> GetAtividadesParaInscreverProximoAno(int anoLetivo, int idAluno, int idAnoAluno)
        {
            var idNew = GetProximoIdAnoAluno(idAnoAluno);
            if (!idNew.HasValue)
            {
                return Result<List<AtividadeExtraDoAluno>>.FromOk(new List<AtividadeExtraDoAluno>());
            }

            idAnoAluno = idNew.Value;
            return GetAtividadesParaInscrever(anoLetivo, idAluno, idAnoAluno);
        }

        /// <summary>
        /// Same year shift as above, applied to the path listing.
        /// </summary>
        public static Result<List<AtividadeExtraDoAlunoPercurso>> GetPercursosParaInscreverProximoAno(int anoLetivo, int idAluno, int idAnoAluno)
        {
            var idNew = GetProximoIdAnoAluno(idAnoAluno);
            if (!idNew.HasValue)
            {
                return Result<List<AtividadeExtraDoAlunoPercurso>>.FromOk(new List<AtividadeExtraDoAlunoPercurso>());
            }

            idAnoAluno = idNew.Value;
            return GetPercursosParaInscrever(anoLetivo, idAluno, idAnoAluno);
        }

        #endregion

        #region Inscricoes Realizadas Alunos

        /// <summary>
        /// Returns every enrolment of the student in the school year, cancelled ones included, as
        /// activity models with names, path names and all slots of each activity. A null or empty
        /// set of enrolments is an error, not an empty list.
        /// </summary>
        public static Result<List<AtividadeExtraDoAluno>> GetTodasInscricoesAluno(int idAluno, int anoLetivo)
        {
            var inscricoesAluno = AlunosService.GetInscricoesAlunoTodas(idAluno, anoLetivo);
            if (inscricoesAluno == null || !inscricoesAluno.Any())
            {
                return Result<List<AtividadeExtraDoAluno>>.FromError("Não existem inscrições.");
            }

            //Nomes das atividades e dos percursos
            var idsActivs = inscricoesAluno.Select(x => x.IdAtividade).Distinct().ToList();
            // The name maps fall back to an empty string through Try when an id has no entry.
            var hashAtivs = AtividadeService.HashNomeAtividades(idsActivs);
            var hashPercursos = PercursosService.HashNomePercursos(inscricoesAluno
                .Where(x => x.IdPercurso.HasValue)
                .Select(x => x.IdPercurso.Value)
                .Distinct()
                .ToList());

            using (var db = DBFactory.OpenDbConnection())
            {
                //Horários das atividades
                var horariosAtividades = db.SelectParam<AtividadeExtraConfigHorario>(x => Sql.In(x.IdAtividade, idsActivs))
                    .ToLookup(x => x.IdAtividade);

                //Adapta a um model
                var resultados = new List<AtividadeExtraDoAluno>();
                // One model per enrolment record, so an activity enrolled twice appears twice;
                // Inscrito is true for any non-cancelled record, accepted or not.
                foreach (var matricula in inscricoesAluno)
                {
                    resultados.Add(new AtividadeExtraDoAluno
                    {
                        IdPercurso = matricula.IdPercurso,
                        Id = matricula.IdAtividade,
                        Nome = hashAtivs.Try(matricula.IdAtividade, ""),
                        NomePercurso = matricula.IdPercurso.HasValue ? hashPercursos.Try(matricula.IdPercurso.Value, "") : "",
                        Cancelado = matricula.Cancelada,
                        Inscrito = !matricula.Cancelada,
                        Matriculado = matricula.DataInicio.HasValue,
                        Horario = horariosAtividades[matricula.IdAtividade]
                            .Select(x => new Models.AtividadeExtraConfigHorario
                            {
                                Id = x.Id,
                                DiaSemana = x.DiaSemana,
                                HoraInicio = x.HoraInicio,
                                HoraFim = x.HoraFim
                            })
                            .ToList()
                    });
                }

                return Result<List<AtividadeExtraDoAluno>>.FromOk(resultados);
            }
        }

        /// <summary>
        /// Builds the dated enrolment history: one row per non-path enrolment, named with its
        /// chosen slot when there is one, plus one row per path, sorted by Data. An empty history
        /// is reported as an error.
        /// </summary>
        public static Result<List<AtividadeExtraHistoricoInscricoes>> GetHistoricoInscricoes(int idAluno, int anoLetivo)
        {
            var historico = new List<AtividadeExtraHistoricoInscricoes>();

            //Busca as inscricoes do aluno em atividades (Percursos e Extras)
            var matriculasAluno = AlunosService.GetInscricoesAlunoTodas(idAluno, anoLetivo);
            // Enrolments without a path are listed one by one; those with a path are grouped per
            // path further down.
            var matriculasNaoPercursos = matriculasAluno.FindAll(x => !x.IdPercurso.HasValue);

            if (matriculasNaoPercursos.Any())
            {
                //Nomes e horários
                var idsActivs = matriculasNaoPercursos.Select(x => x.IdAtividade).Distinct().ToList();
                var hashAtivs = AtividadeService.HashNomeAtividades(idsActivs);
                // Only chosen slots are loaded, so the connection opens only when at least one
                // enrolment has IdHorario.
                var idsHorarios = matriculasNaoPercursos
                    .Where(x => x.IdHorario.HasValue)
                    .Select(x => x.IdHorario.Value)
                    .Distinct()
                    .ToList();
                var horariosAtividades = new Dictionary<int, AtividadeExtraConfigHorario>();
                if (idsHorarios.Any())
                {
                    using (var db = DBFactory.OpenDbConnection())
                    {
                        horariosAtividades =
                            db.SelectParam<AtividadeExtraConfigHorario>(x => Sql.In(x.Id, idsHorarios)).ToDictionary(x => x.Id);
                    }
                }

                //Adapta a um model
                foreach (var matricula in matriculasNaoPercursos)
                {
                    var nomeAtividade = hashAtivs.Try(matricula.IdAtividade, "");

                    if (matricula.IdHorario.HasValue)
                    {
                        if (horariosAtividades.ContainsKey(matricula.IdHorario.Value))
                        {
                            // Appends the slot as formatted by ConsultaEmailService in
                            // parentheses; a slot id missing from the table leaves the bare
                            // activity name.
                            nomeAtividade += " (" + ConsultaEmailService.FormatHorario(horariosAtividades[matricula.IdHorario.Value]) + ")";
                        }
                    }

                    // The last argument is the path name, empty for non-path rows; path rows below
                    // pass an empty activity name instead.
                    var registoAdd = new AtividadeExtraHistoricoInscricoes(matricula, anoLetivo, nomeAtividade, "");
                    historico.Add(registoAdd);
                }
            }

            var matriculasPercursos = matriculasAluno.FindAll(x => x.IdPercurso.HasValue);

            var info = new List<PercursoInscritoInfo>();
            using (var db = DBFactory.OpenDbConnection())
            {
                // Path enrolments are read to cover paths in which the student has no activity
                // enrolment record.
                info = GetInfoPercursosInscrito(db, idAluno, anoLetivo);
            }

            //Percursos que n ão estão na lista das matriculas em percursos
            var percursosSemMatricula = info
                .Where(x => !matriculasPercursos.Any(z => x.IdPercurso == z.IdPercurso && z.IdPercurso.HasValue))
                .Select(x => new AtividadeExtraAluno { IdAtividade = x.IdAtividade, IdPercurso = x.IdPercurso, DataInscricao = x.DataInscricao })
                .ToList();

            // The added records carry only the activity, path and DataInscricao, so a path known
            // only from path enrolments still gets a history row.
            matriculasPercursos.AddRange(percursosSemMatricula);

            //Há percursos?
            if (matriculasPercursos.Any())
            {
                var idsPercursos = matriculasPercursos.Select(x => x.IdPercurso.Value).Distinct().ToList();
                var percursos = PercursosService.HashNomePercursos(idsPercursos);
                // Grouped by path id; the first record of each group stands for the whole path, so
                // the row's date and status come from it.
                foreach (var group in matriculasPercursos.GroupBy(x => x.IdPercurso))
                {
                    var first = group.First();
                    var nomePercurso = first.IdPercurso.HasValue ? percursos.Try(first.IdPercurso.Value, "") : "";
                    var registoPercursoAdd = new AtividadeExtraHistoricoInscricoes(first, anoLetivo, "", nomePercurso);
                    historico.Add(registoPercursoAdd);
                }
            }

            if (historico == null || !historico.Any())
            {
                return Result<List<AtividadeExtraHistoricoInscricoes>>.FromError("Não existe histórico.");
            }

            // Ordered by each row's Data, so activities and paths share one timeline.
            return Result<List<AtividadeExtraHistoricoInscricoes>>.FromOk(historico.OrderBy(x => x.Data).ToList());
        }

        #endregion

        #region Get Bools

        /// <summary>
        /// True when any path is defined for the school year, whatever its student year.
        /// </summary>
        public static bool ExistemPercursos(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                return db.Count<AtividadeExtraPercurso>(x => x.AnoLetivo == anoLetivo) > 0;
            }
        }

        /// <summary>
        /// True when the school year has at least one activity and at least one period that
        /// includes today. The inner join on AnoLetivo returns activity rows only when both exist.
        /// </summary>
        public static bool MostraProximoAnoLetivo(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                //Configuradas para o tipo de escola
                var jsel = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                .Join<AtividadeExtra, AtividadeExtraConfigPeriodo>(x => x.AnoLetivo, z => z.AnoLetivo)
                    .SelectAll<AtividadeExtra>()
                    .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                    .And<AtividadeExtraConfigPeriodo>(x => x.AnoLetivo == anoLetivo && x.Inicio <= DateTime.Now.Date && x.Fim >= DateTime.Now.Date);

                var atividades = db.SqlList<AtividadeExtra>(jsel.ToSql());
                if (atividades == null)
                {
                    return false;
                }

                return atividades.Count > 0;
            }
        }

        /// <summary>
        /// Returns null for 16, otherwise idAno + 1; callers treat null as having no next year and
        /// return an empty list.
        /// </summary>
        private static int? GetProximoIdAnoAluno(int idAno)
        {
            if (idAno == 16)
            {
                return null;
            }

            return idAno + 1;
        }

        #endregion

        #region Save Inscricoes Alunos

        /// <summary>
        /// Applies a student's requested changes. It cancels the listed enrolments in one
        /// transaction, skipping those of types that forbid cancelling, then validates and enrols
        /// each requested activity in a second transaction and sends one confirmation. Failures are
        /// collected per activity and reason and returned as one multi-line message. The result's
        /// flag is true when at least one cancellation or enrolment succeeded, even if messages
        /// exist. A config load failure, or any exception in the second phase, returns a generic
        /// error.
        /// </summary>
        public static Result SaveInscricoes(AtividadeExtraInscreverAlunoObj model, string user, string ip)
        {
            // Set true by a committed cancellation or by any successful enrolment.
            var ok = false;
            // Enrolment ids whose cancellation failed, reported in the final message.
            var desistencias = new List<int>();
            // Receives the cancelled enrolment ids after a committed cancellation and is passed to
            // the confirmation email.
            var idsInscritos = new List<int>();
            // Activity ids whose enrolment went onto a waiting list.
            var listaEspera = new List<int>();
            // Activity ids whose cancellation was refused because their type does not allow
            // cancelling.
            var idsKeep = new List<int>();

            AtividadeExtraConfigGeralModel config;
            try
            {
                config = ConfiguracoesService.GetConfig(model.AnoLetivo).Value;
            }
            catch
            {
                return Result.FromError("Não foi possível concluir a operação. Por favor, tente novamente.");
            }

            using (var db = DBFactory.OpenDbConnection())
            {
                //Faz as desistencias das inscricoesANTIGAS
                //Desistencias
                if (model.IdsInscricoesRemover != null && model.IdsInscricoesRemover.Any())
                {
                    // Only records belonging to model.IdAluno are read, so ids of other students'
                    // enrolments drop out of the removal list.
                    var desistenciasAluno = db.SelectParam<AtividadeExtraAluno>(x => Sql.In(x.Id, model.IdsInscricoesRemover) && x.IdAluno == model.IdAluno);
                    // A null config or null type list gives null, which is replaced by an empty
                    // list below.
                    var tiposNaoCancelaveis = config?.Tipos?.Where(x => x.NaoPermiteCancelar).Select(x => x.Tipo).ToList();

                    if (tiposNaoCancelaveis == null)
                    {
                        tiposNaoCancelaveis = new List<int>();
                    }

                    if (tiposNaoCancelaveis.Any())
                    {
                        var idsAtividades = desistenciasAluno.Select(x => x.IdAtividade).Distinct().ToList();
                        var tipoPorAtividade = db
                            .SelectParam<AtividadeExtra>(x => Sql.In(x.Id, idsAtividades))
                            .ToDictionary(x => x.Id, x => x.Tipo);

                        // Enrolments of a type with NaoPermiteCancelar are kept, unless they are
                        // on a waiting list; waiting-list entries of such types are still
                        // cancelled.
                        var naoProcessaveis = desistenciasAluno
                            .Where(x => !x.ListaEspera && tipoPorAtividade.ContainsKey(x.IdAtividade) && tiposNaoCancelaveis.Contains(tipoPorAtividade[x.IdAtividade]))
                            .ToList();

                        // Contains compares object references, which matches here because both
                        // lists hold the same loaded objects.
                        var processaveis = desistenciasAluno.Where(x => !naoProcessaveis.Contains(x)).ToList();

                        // The request's removal list is replaced with the filtered ids, so the
                        // later count checks see only the cancellations that will be attempted.
                        model.IdsInscricoesRemover = processaveis.Select(x => x.Id).ToList();
                        idsKeep = naoProcessaveis.Select(x => x.IdAtividade).Distinct().ToList();
                    }
                    else
                    {
                        model.IdsInscricoesRemover = desistenciasAluno.Select(x => x.Id).ToList();
                    }
                }

                // Runs only when something is left to cancel after filtering.
                if (model.IdsInscricoesRemover != null && model.IdsInscricoesRemover.Any())
                {
                    using (var trans = db.OpenTransaction())
                    {
                        // Cancellation uses this connection inside the transaction; on failure the
                        // transaction is left uncommitted and the ids go to desistencias for the
                        // message.
                        var resDesistencias = AlunosService.CancelarInscricoes(db, model.IdsInscricoesRemover, user, ip);
                        if (resDesistencias.Ok)
                        {
                            trans.Commit();
                            idsInscritos = model.IdsInscricoesRemover;
                            ok = true;
                        }
                        else
                        {
                            desistencias = model.IdsInscricoesRemover;
                        }
                    }
                }

                // Second phase: validation and enrolment, committed once after the loop.
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        var tiposSalvar = new List<Tuple<string, int>>();
                        // A null request list becomes empty, so validation is skipped and only
                        // messages from the cancellation phase can result.
                        var idsFinais = model.IdsAtividadesInscrever ?? new List<int>();

                        //Inscricoes do aluno que se mantêm
                        var outrasInscricoesAtivs = new List<AtividadeExtraAluno>();

                        if (idsFinais.Any())
                        {
                            //Busca o periodo de acordo com o tipo de escola do atual aluno
                            var now = DateTime.Now;
                            // Without an active period, every requested activity gets the same
                            // reason and none is enrolled.
                            var periodo = ConfiguracoesService.GetPeriodoAtivo(db, model.AnoLetivo, now);

                            if (periodo == null)
                            {
                                foreach (int id in idsFinais)
                                {
                                    tiposSalvar.Add(Tuple.Create("Fora do período de inscrição", id));
                                }

                                idsFinais = new List<int>();
                            }
                            else
                            {
                                //Validacoes de quantidade de inscricoes do aluno ANTES DE GRAVAR
                                var outrasInscricoes = AlunosService.GetInscricoesAlunoApenasAtividades(db, model.IdAluno, model.AnoLetivo).Where(x => !x.Cancelada && !x.DataFim.HasValue).ToList();
                                // Open enrolments (not cancelled, no DataFim) are split into those
                                // being cancelled in this request and those kept. The kept ones
                                // also serve the same-day rule.
                                var idsARemover = outrasInscricoes
                                    .Where(x => model.IdsInscricoesRemover != null && model.IdsInscricoesRemover.Contains(x.Id))
                                    .Select(x => x.IdAtividade)
                                    .ToList();

                                outrasInscricoesAtivs = outrasInscricoes.Where(x => model.IdsInscricoesRemover == null || !model.IdsInscricoesRemover.Contains(x.Id)).ToList();
                                // Distinct count of activities after the change. For example, open
                                // {1,2,3}, cancelling the enrolment in 2 and requesting {3,4}
                                // gives {1,3} ∪ {3,4} = {1,3,4}, count 3, which fails a
                                // MaxAtividades of 2.
                                var finalLength = outrasInscricoes.Select(x => x.IdAtividade).Except(idsARemover).Union(idsFinais).Distinct().Count();

                                // A breach of the period's max or min rejects the whole request,
                                // not only the surplus activities.
                                if (periodo.MaxAtividades > 0 && finalLength > periodo.MaxAtividades)
                                {
                                    foreach (int ativ in idsFinais)
                                    {
                                        tiposSalvar.Add(Tuple.Create("Pode escolher no máximo " + periodo.MaxAtividades + " atividade(s)", ativ));
                                    }

                                    idsFinais = new List<int>();
                                }
                                else if (periodo.MinAtividades > 0 && finalLength < periodo.MinAtividades)
                                {
                                    foreach (int ativ in idsFinais)
                                    {
                                        tiposSalvar.Add(Tuple.Create("Deve escolher no mínimo " + periodo.MinAtividades + " atividade(s)", ativ));
                                    }

                                    idsFinais = new List<int>();
                                }
                                else
                                {
                                    // Type limits are checked on the kept activities plus the
                                    // requested ones.
                                    var idsMantidas = outrasInscricoes.Select(x => x.IdAtividade).Except(idsARemover).ToList();

                                    var mensagemErroTipo = ValidaLimitesTipo(db, config, periodo, idsMantidas, idsFinais);
                                    if (mensagemErroTipo != null)
                                    {
                                        foreach (var _id in idsFinais)
                                        {
                                            tiposSalvar.Add(Tuple.Create(mensagemErroTipo, _id));
                                        }

                                        idsFinais = new List<int>();
                                    }
                                }
                            }
                        }

                        // Activities enrolled in this call, passed to the confirmation email.
                        var finais = new List<int>();
                        foreach (var idAtiv in idsFinais)
                        {
                            // Reads the activity's type to find its type config for this school
                            // year; tipoConfig is null when no config matches.
                            var atividadeTipo = db.GetScalar<AtividadeExtra, int>(x => x.Tipo, z => z.Id == idAtiv);
                            var tipoConfig = config.Tipos.FirstOrDefault(x => x.Tipo == atividadeTipo && x.AnoLetivo == model.AnoLetivo);

                            //Verifica se o horário é obrigatório, se sim verificar se tem um horário selecionado associado
                            var idHorarioEscolhido = model.HorariosEscolhidos?.FirstOrDefault(x => x.IdAtividade == idAtiv)?.IdHorario;

                            // The chosen slot, if any, is taken from model.HorariosEscolhidos by
                            // activity id. When the activity requires a single slot choice, that
                            // slot must exist and belong to this activity, otherwise the activity
                            // is refused before enrolment.
                            var atividadeTemEscolhasHorario = AtividadeService.GetEscolhaUnicaHorario(idAtiv);

                            if (atividadeTemEscolhasHorario)
                            {
                                var temHorario = idHorarioEscolhido.HasValue && db.Count<AtividadeExtraConfigHorario>(x => x.Id == idHorarioEscolhido.Value && x.IdAtividade == idAtiv) > 0;

                                if (!temHorario)
                                {
                                    tiposSalvar.Add(Tuple.Create("Escolha de horário obrigatória", idAtiv));
                                    continue;
                                }
                            }

                            // When the type has EscolhaUnicaDiaHora, the activity is refused if
                            // another kept or newly enrolled activity of the same type shares a
                            // weekday with it.
                            if (tipoConfig != null && tipoConfig.EscolhaUnicaDiaHora)
                            {
                                var atTemAtividadeNoMesmoDia = TemAtividadeNoMesmoDia(db, idAtiv, idHorarioEscolhido, atividadeTipo, outrasInscricoesAtivs.ToList());
                                if (atTemAtividadeNoMesmoDia)
                                {
                                    tiposSalvar.Add(Tuple.Create("Já tem outra atividade do tipo " + tipoConfig.Nome + " no mesmo dia", idAtiv));
                                    continue;
                                }
                            }

                            // Capacity, schedule and per-student checks happen inside
                            // AlunosService.Inscrever. Its flags are mapped to messages below,
                            // tested in order, so only the first flag that is set is used.
                            var insc = AlunosService.Inscrever(idAtiv, model.IdAluno, user, ip, model.IdPercurso, idHorarioEscolhido);
                            if (!insc.Ok)
                            {
                                if (insc.HorarioIncompativel)
                                {
                                    tiposSalvar.Add(Tuple.Create("Horário incompatível", idAtiv));
                                }
                                else if (insc.LimiteInscricoesHorario)
                                {
                                    tiposSalvar.Add(Tuple.Create(insc.Message, idAtiv));
                                }
                                else if (insc.LimiteInscricoes)
                                {
                                    tiposSalvar.Add(Tuple.Create("Atingido limite de inscrições à atividade", idAtiv));
                                }
                                else if (insc.HorarioObrigatorio)
                                {
                                    tiposSalvar.Add(Tuple.Create("Escolha de horário obrigatória", idAtiv));
                                }
                                else if (insc.LimiteInscricoesAluno)
                                {
                                    tiposSalvar.Add(Tuple.Create("Atingido limite de inscrições a atividades", idAtiv));
                                }
                                else if (insc.LimiteInscricoesTipo)
                                {
                                    tiposSalvar.Add(Tuple.Create("Só é possivel a inscrição em " + tipoConfig.MaxAtividades + " atividade(s) do tipo " + tipoConfig.Nome, idAtiv));
                                }

                                // A failed enrolment with none of the flags set adds no message
                                // and is only skipped.
                                continue;
                            }

                            ok = true;
                            finais.Add(idAtiv);
                            // Adding the new enrolment lets the same-day rule for later activities
                            // in this request take it into account.
                            outrasInscricoesAtivs.Add(new AtividadeExtraAluno
                            {
                                IdAtividade = idAtiv,
                                IdHorario = idHorarioEscolhido
                            });

                            // A waiting-list enrolment counts as a success but is also reported in
                            // the message.
                            if (insc.ListaEspera)
                            {
                                listaEspera.Add(idAtiv);
                            }
                        }

                        //Mensagens de erro final.
                        var idsErro = new List<int>();
                        // idsErro gathers every activity id that a message must name, so all names
                        // load in one call.
                        if (tiposSalvar.Any())
                        {
                            idsErro.AddRange(tiposSalvar.Select(x => x.Item2).Distinct().ToList());
                        }
                        if (listaEspera.Any())
                        {
                            idsErro.AddRange(listaEspera);
                        }
                        if (desistencias.Any())
                        {
                            // desistencias holds enrolment ids, so they are converted to activity
                            // ids for the name lookup.
                            idsErro.AddRange(AlunosService.GetIdsAtividades(desistencias));
                        }

                        idsErro.AddRange(idsKeep);

                        var hashAtivs = new Dictionary<int, string>();
                        if (idsErro.Any())
                        {
                            // Names keyed by activity id, with duplicate rows collapsed to the
                            // first.
                            hashAtivs = AtividadeService.GetByIds(idsErro).Value.GroupBy(x => x.Id)
                                .ToDictionary(x => x.Key, z => z.First().Nome);
                        }

                        //Mensagens de erro do salvamento
                        var mensagens = new List<string>();
                        if (desistencias.Any())
                        {
                            mensagens.Add("Não foi possível remover a inscrição na(s) atividade(s):");
                            mensagens.Add(string.Join(Environment.NewLine, AlunosService.GetIdsAtividades(desistencias).Select(x => hashAtivs.Try(x, null))));
                        }

                        if (idsKeep.Any())
                        {
                            mensagens.Add("Não é permitido cancelar a inscrição na(s) atividade(s): " + string.Join(", ", idsKeep.Select(x => hashAtivs.Try(x, null))));
                        }

                        if (tiposSalvar.Any())
                        {
                            mensagens.Add("Não foi possível inscrever na(s) seguinte(s) atividade(s):" + Environment.NewLine);
                            // Failures are grouped by reason, so the message has one line per
                            // reason with the affected activity names, for example "A, B - Horário
                            // incompatível".
                            foreach (var grp in tiposSalvar.GroupBy(x => x.Item1))
                            {
                                var arr = string.Join(", ", grp.Select(x => hashAtivs.Try(x.Item2, null)));
                                mensagens.Add(arr + " - " + grp.Key + Environment.NewLine);
                            }
                        }

                        if (listaEspera.Any())
                        {
                            var atividadesListaEspera = string.Join(", ", listaEspera.Select(x => hashAtivs.Try(x, null)));
                            mensagens.Add("A(s) seguinte(s) atividade(s) atingiram o limite de inscrições, pelo que a inscrição entrará em lista de espera:"
                                + Environment.NewLine
                                + atividadesListaEspera
                                );
                        }

                        // The commit comes before the email, so an exception while sending reaches
                        // the catch after the data is saved and returns the generic error.
                        trans.Commit();
                        ConsultaEmailService.EnviarConfirmacaoAtividades(model.IdAluno, model.AnoLetivo, finais, idsInscritos, model.HorariosEscolhidos);

                        if (mensagens.Any())
                        {
                            // With messages, the result carries ok from above: true if anything
                            // was cancelled or enrolled.
                            return new Result(ok, string.Join(Environment.NewLine, mensagens));
                        }

                        return Result.FromOk();
                    }
                    catch
                    {
                        return Result.FromError("Não foi possível concluir a operação. Por favor, tente novamente.");
                    }
                }
            }
        }

        /// <summary>
        /// Slots to compare for a day clash: only the chosen slot, looked up by its id alone, when
        /// one is given; otherwise all slots of the activity.
        /// </summary>
        private static List<AtividadeExtraConfigHorario> DaHorariosInscricao(IDbConnection db, int idAtividade, int? idHorario)
        {
            if (idHorario != null)
            {
                var id = idHorario.Value;
                return db.SelectParam<AtividadeExtraConfigHorario>(x => x.Id == id);
            }

            return db.SelectParam<AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
        }

        /// <summary>
        /// Decides whether the new activity shares a weekday with another open enrolment of the
        /// same type. Other enrolments in the same activity are ignored, the type filter is read
        /// from the database, and each side's slots come from DaHorariosInscricao. For example, a
        /// new activity with Monday and Wednesday slots and no choice, against a same-type
        /// enrolment with its Wednesday slot chosen, gives true.
        /// </summary>
        private static bool TemAtividadeNoMesmoDia(
            IDbConnection db,
            int idAtividade,
            int? idHorario,
            int tipo,
            List<AtividadeExtraAluno> outrasInscricoes)
        {
            //Inscricoes do aluno em alguma atividade do tipo atual com a mesma data
            var outrasInscricoesTipoAtual = outrasInscricoes
                .Where(x => x.IdAtividade != idAtividade)
                .ToList();

            if (!outrasInscricoesTipoAtual.Any())
            {
                return false;
            }

            var idsOutras = outrasInscricoesTipoAtual.Select(x => x.IdAtividade).Distinct().ToList();
            // Keeps only the other activities whose type equals the type of the new one.
            var idsMesmoTipo = db.SelectParam<AtividadeExtra>(x => Sql.In(x.Id, idsOutras) && x.Tipo == tipo).Select(x => x.Id).ToList();
            var outrasMesmoTipo = outrasInscricoesTipoAtual.Where(x => idsMesmoTipo.Contains(x.IdAtividade)).ToList();

            if (!outrasMesmoTipo.Any())
            {
                return false;
            }

            var horariosNova = DaHorariosInscricao(db, idAtividade, idHorario);

            // Loads the slots of each other enrolment with its own query and compares only
            // DiaSemana, not hours.
            return outrasMesmoTipo.Any(o => DaHorariosInscricao(db, o.IdAtividade, o.IdHorario)
                .Any(h => horariosNova.Any(n => n.DiaSemana == h.DiaSemana))
            );
        }

        /// <summary>
        /// Returns one row per path activity that has a path enrolment of the student, limited to
        /// paths of the school year. The join is on the membership row id, so a path enrolled
        /// through several member rows yields several rows for that path.
        /// </summary>
        public static List<PercursoInscritoInfo> GetInfoPercursosInscrito(IDbConnection db, int idAluno, int anoLetivo)
        {
            var jsel = new JoinSqlBuilder<AtividadeExtraPercursoAtividade, AtividadeExtraPercursoAtividade>()
                .Join<AtividadeExtraPercursoAtividade, AtividadeExtraPercursoInscricao>(x => x.Id, z => z.IdAtividadePercurso)
                .Join<AtividadeExtraPercursoAtividade, AtividadeExtraPercurso>(x => x.IdPercurso, z => z.Id)
                .Select<AtividadeExtraPercursoAtividade>(x => new { x.IdPercurso, x.IdAtividade })
                .Select<AtividadeExtraPercursoInscricao>(x => new { DataInscricao = x.CreatedOn })
                .Where<AtividadeExtraPercursoInscricao>(x => x.IdAluno == idAluno)
                .And<AtividadeExtraPercurso>(x => x.AnoLetivo == anoLetivo);

            // Each row fills only IdPercurso, IdAtividade and DataInscricao, the aliases selected
            // above.
            return db.SqlList<PercursoInscritoInfo>(jsel.ToSql());
        }

        #endregion

        #region

        /// <summary>
        /// Overload with no moment and no date filter; as the overload that needs no default
        /// arguments, C# picks it for two-argument calls.
        /// </summary>
        public static Result<List<AtividadesExtraAvaliacaoHelper>> GetAvaliacaoAluno(int idAluno, int anoLetivo)
        {
            return GetAvaliacaoAluno(idAluno, anoLetivo, null, null);
        }

        /// <summary>
        /// Forwards with a moment filter and no date filter.
        /// </summary>
        public static Result<List<AtividadesExtraAvaliacaoHelper>> GetAvaliacaoAluno(int idAluno, int anoLetivo, int? idMomento = null)
        {
            return GetAvaliacaoAluno(idAluno, anoLetivo, idMomento, null);
        }

        /// <summary>
        /// Returns evaluation rows for the student's started enrolments (DataInicio set) in
        /// activities of the school year, joined with the activity name and type. Each enrolment
        /// gives one row per evaluation record, or one row with null evaluation fields when it has
        /// none. Any exception is swallowed, and the result is Ok with an empty list.
        /// </summary>
        public static Result<List<AtividadesExtraAvaliacaoHelper>> GetAvaliacaoAluno(int idAluno, int anoLetivo, int? idMomento = null, DateTime? dataTermoMomento = null)
        {
            var result = new List<AtividadesExtraAvaliacaoHelper>();

            try
            {
                using (var db = DBFactory.OpenDbConnection())
                {
                    var jsel = new JoinSqlBuilder<AtividadeExtraAluno, AtividadeExtraAluno>()
                        .Join<AtividadeExtraAluno, AtividadeExtra>(a => a.IdAtividade, ae => ae.Id)
                        .LeftJoin<AtividadeExtraAluno, AtividadeExtraAvaliacao>(a => a.Id, av => av.IdAtividadeAluno)
                        .Select<AtividadeExtraAvaliacao>(av => new
                        {
                            av.IdMomento,
                            av.Sintese,
                            av.Nota,
                            av.NotaDescricao
                        })
                        .Select<AtividadeExtra>(ae => new
                        {
                            ae.Nome,
                            IdAtividade = ae.Id,
                            ae.Tipo
                        })
                        .Select<AtividadeExtraAluno>(a => new
                        {
                            a.DataInicio,
                            a.DataFim,
                            IdAtividadeAluno = a.Id
                        })
                        .Where<AtividadeExtraAluno>(a => a.IdAluno == idAluno)
                        .And<AtividadeExtra>(ae => ae.AnoLetivo == anoLetivo)
                        .And<AtividadeExtraAluno>(a => a.DataInicio != null);

                    // Filtering on the left-joined evaluation's moment also removes enrolments
                    // without an evaluation row, since their IdMomento is NULL in SQL.
                    if (idMomento.HasValue)
                    {
                        jsel.And<AtividadeExtraAvaliacao>(ae => ae.IdMomento == idMomento);
                    }

                    if (dataTermoMomento.HasValue)
                    {
                        // Dates in or before 1900, such as DateTime.MinValue, skip the date
                        // filter.
                        if (dataTermoMomento.Value.Year > 1900)
                        {
                            // Keeps enrolments active at the given date: started on or before it,
                            // and either not ended or ended after it. For example, an enrolment
                            // that ended exactly on that date is excluded.
                            jsel.And<AtividadeExtraAluno>(a => a.DataInicio <= dataTermoMomento && (a.DataFim == null || a.DataFim > dataTermoMomento));
                        }
                    }

                    result = db.SqlList<AtividadesExtraAvaliacaoHelper>(jsel.ToSql());
                }
            }
            catch (Exception)
            {
            }

            return Result<List<AtividadesExtraAvaliacaoHelper>>.FromOk(result);
        }

        /// <summary>
        /// Same rows as GetAvaliacaoAluno with the date filter, minus activities whose type is
        /// configured for the year with RegistoAvaliacao off; types without a config row are kept.
        /// </summary>
        public static List<AtividadesExtraAvaliacaoHelper> GetAvaliacaoAlunoComRegistoAvaliacao(int idAluno, int anoLetivo, DateTime? dataTermoMomento)
        {
            var result = GetAvaliacaoAluno(idAluno, anoLetivo, null, dataTermoMomento).Value;

            using (var db = DBFactory.OpenDbConnection())
            {
                var tiposSemRegisto = db.Select<AtividadeExtraConfigTipo>(x => x.AnoLetivo == anoLetivo && !x.RegistoAvaliacao)
                    .Select(x => x.Tipo)
                    .ToList();

                return result
                    .Where(x => !tiposSemRegisto.Contains(x.Tipo))
                    .ToList();
            }
        }

        #endregion

        #region Relatorios

        /// <summary>
        /// Builds one report line per enrolment active at the end of the period, with attendance
        /// counts and the note for this period if one exists. Enrolments without an attendance
        /// record are left out. Returns an empty list when the activities feature is off or nothing
        /// qualifies.
        /// </summary>
        public static List<AtividadesPeriodo.Formula> GetAtividadesParaRelatorioPeriodo(int idAluno, int anoLetivo, int periodo, string nomePeriodo)
        {
            var resultado = new List<AtividadesPeriodo.Formula>();

            var serviceManager = new InovarServices.ConfigInovarAlunosManager(AppItem.Inovar_Alunos);
            if (!serviceManager.UsaAtividadesExtra())
            {
                return resultado;
            }

            // Finds the period or evaluation moment with the given id. When it is absent, the
            // attendance window runs from MinValue to MaxValue, and no date filter applies because
            // a null date is passed on.
            var periodoAvaliacao = MomentosAvaliacaoHelper
                .GetMomentosOuPeriodosByAnoLetivo(anoLetivo)
                .FirstOrDefault(p => p.Id == periodo);

            var inicioPeriodo = periodoAvaliacao != null ? periodoAvaliacao.Inicio : DateTime.MinValue;
            var fimPeriodo = periodoAvaliacao != null ? periodoAvaliacao.Fim : DateTime.MaxValue;

            var comAvaliacao = GetAvaliacaoAlunoComRegistoAvaliacao(idAluno, anoLetivo, periodoAvaliacao?.Fim);
            // Returns early when no started enrolment is left after the type and date filters.
            if (!comAvaliacao.Any())
            {
                return resultado;
            }

            // Rows come without a moment filter, so an enrolment may appear once per evaluation;
            // the first row is kept per enrolment and the list is ordered by activity name.
            var tratados = comAvaliacao.GroupBy(x => x.IdAtividadeAluno).Select(g => g.First()).OrderBy(x => x.Nome).ToList();

            using (var db = DBFactory.OpenDbConnection())
            {
                foreach (var item in tratados)
                {
                    // Attendance is read per enrolment with the period window and the enrolment's
                    // own dates; a null result keeps the activity off the report.
                    var registoPDA = PDAsService.GetByAluno(
                            db,
                            anoLetivo,
                            periodo,
                            inicioPeriodo,
                            fimPeriodo,
                            idAluno,
                            item.IdAtividade,
                            item.IdAtividadeAluno,
                            item.DataInicio,
                            item.DataFim
                        );

                    if (registoPDA != null)
                    {
                        // The note is taken from this enrolment's row for the moment equal to
                        // periodo. NotaDescricao wins over Nota when it is not empty, and the note
                        // is null when no such evaluation exists.
                        var avaliacao = comAvaliacao.FirstOrDefault(x => x.IdAtividadeAluno == item.IdAtividadeAluno && x.IdMomento == periodo);
                        string notaComent = avaliacao == null ? null : (!string.IsNullOrEmpty(avaliacao.NotaDescricao) ? avaliacao.NotaDescricao : avaliacao.Nota);

                        resultado.Add(new AtividadesPeriodo.Formula
                        {
                            Nome = item.Nome,
                            Periodo = nomePeriodo,
                            APrevistas = registoPDA.Previstas,
                            ADadas = registoPDA.Dadas,
                            AAssistidas = registoPDA.Assistidas,
                            FInjustificadas = registoPDA.FI,
                            FJustificadas = registoPDA.FJ,
                            Nota = notaComent
                        });
                    }
                }
            }

            return resultado;
        }

        /// <summary>
        /// Appends one row per evaluation of the given moment to the caller's table, using the
        /// supplied column names, which must already exist in it. The synthesis is copied only when
        /// incluiSintese is set, and the qualitative column always gets "--". Absence columns are
        /// filled only when an attendance record exists, and the total adds FJ, FI and FD. Does
        /// nothing when the activities feature is off.
        /// </summary>
        public static void GetAvaliacaoParaReports(
            ref DataTable dataTableReport,
            int idAluno,
            int anoLetivo,
            int periodo,
            DateTime inicioPeriodo,
            DateTime fimPeriodo,
            bool incluiSintese,
            string nomeColunaAtividade = "Disciplina",
            string nomeColunaSintese = "SinteseDescritiva",
            string nomeColunaAvalQualitativa = "Avaliacao_Qualitativa",
            string nomeColunaFJ = "F_Justificadas",
            string nomeColunaFI = "F_InJustificadas",
            string nomeColunaTotalFaltas = "F_Total")
        {
            var serviceManager = new InovarServices.ConfigInovarAlunosManager(AppItem.Inovar_Alunos);
            if (!serviceManager.UsaAtividadesExtra())
            {
                return;
            }

            using (var db = DBFactory.OpenDbConnection())
            {
                // Passing periodo as the moment keeps only enrolments with an evaluation for it;
                // fimPeriodo keeps those active at the end of the period.
                var atividades = GetAvaliacaoAluno(idAluno, anoLetivo, periodo, fimPeriodo).Value;

                foreach (var item in atividades)
                {
                    var registo = dataTableReport.NewRow();

                    registo[nomeColunaAtividade] = item.Nome;
                    registo[nomeColunaSintese] = incluiSintese && !string.IsNullOrWhiteSpace(item.Sintese) ? item.Sintese : "";
                    registo[nomeColunaAvalQualitativa] = "--";

                    var registoPDA = PDAsService.GetByAluno(
                            db,
                            anoLetivo,
                            periodo,
                            inicioPeriodo,
                            fimPeriodo,
                            idAluno,
                            item.IdAtividade,
                            item.IdAtividadeAluno,
                            item.DataInicio,
                            item.DataFim
                        );

                    if (registoPDA == null)
                    {
                        // Without an attendance record the row is still added, with the absence
                        // columns left unset.
                        dataTableReport.Rows.Add(registo);
                    }
                    else
                    {
                        registo[nomeColunaFJ] = registoPDA.FJ;
                        registo[nomeColunaFI] = registoPDA.FI;
                        registo[nomeColunaTotalFaltas] = registoPDA.FJ + registoPDA.FI + registoPDA.FD;
                        dataTableReport.Rows.Add(registo);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Maps period ids to their short designation, keeping the first record per id.
        /// </summary>
        internal static Dictionary<int, string> HashNomeReduzidoPeriodo(List<int> ids)
        {
            return GetByIds_Internal(ids).GroupBy(x => x.Id).ToDictionary(x => x.Key, z => z.First().DesignacaoCurta);
        }

        internal static List<OrganizacaoPeriodo> GetByIds_Internal(List<int> ids)
        {
            // A null or empty id list returns an empty list without running a query.
            if (ids == null || !ids.Any())
            {
                return new List<OrganizacaoPeriodo>();
            }

            return InovarDal.IdentDataConnection.DBFactory.SelectParam<OrganizacaoPeriodo>(x => Sql.In(x.Id, ids));
        }
    }
}
