/*
 * Reads and writes a school year's extracurricular activities through OrmLite and turns database
 * rows into front-end models. The listing methods open their own connection and gather related
 * rows (schedules, school years, staff, enrolment totals, type names) into dictionaries or lookups
 * keyed by activity id. They then build one model per activity, and GetAtividades and GetById both
 * go through ToModel and ToModels. Save checks per-schedule limits before opening a transaction,
 * then writes the activity row before SaveHorario, SaveAnos and SaveProfessores, each of which
 * compares the incoming list with the stored rows. Delete removes the activity and its dependent
 * rows in one transaction, and PodeApagarAtividade is a separate check that callers can run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using System.Data;
using galnevex.Services.AtividadesExtra.Models;
using InovarServices;
using InovarDal;
using ServiceStack.OrmLite;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// Classe de serviço para as atividades de extra letivo.
    /// Trata-se de uma camada intermediária para tratar os dados e passar a sua versão tabelada.
    /// 
    /// A criação da mesma foi feita para simplificar o processo de criar a classe e adicionar os métodos sem poluir as restantes classes.
    /// </summary>
    public class AtividadeService
    {
        /// <summary>
        /// Obtem a lista de atividades
        /// </summary>
        /// <param name="anoLetivo">Ano letivo</param>
        /// <returns>Retorna a lista de atividades extra letivo do ano letivo selecionado</returns>
        public static Result<List<Models.AtividadeExtra>> GetAtividades(int anoLetivo, bool isPercursos)
        {
            // One connection serves the whole method, and the schedule and school-year queries
            // inside the loop reuse it. The listing therefore costs two extra queries per activity
            // on top of the first select.
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Every activity of the given school year is loaded here. The Percursos filter is
                // applied afterwards in memory, not in SQL.
                List<InovarDal.IdentOrmModel.AtividadeExtra> atividadesBD = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                if (atividadesBD == null)
                {
                    return Result<List<Models.AtividadeExtra>>.FromError("Atividades não encontradas");
                }

                List<Models.AtividadeExtra> atividadesExtra = new List<Models.AtividadeExtra>();

                // Type names come from the year's configuration (ToNomesTipos), not from the type
                // table that GetNomesTipos reads. They are built once here and passed to ToModel,
                // so ToModels reuses them instead of opening another connection for every
                // activity.
                var config = ConfiguracoesService.GetConfig(anoLetivo).Value;
                var nomesTipos = ToNomesTipos(config);

                if (isPercursos)
                {
                    // With isPercursos set, only activities whose Tipo is marked ApenasPercursos
                    // in the config are kept. For example, if types 2 and 5 are marked, an
                    // activity of type 3 is dropped. If no type is marked, the list ends up empty
                    // and an empty Ok list is returned.
                    var tiposPercursos = config.Tipos.Where(x => x.ApenasPercursos).Select(x => x.Tipo).ToList();
                    atividadesBD = atividadesBD.Where(x => tiposPercursos.Contains(x.Tipo)).ToList();
                }

                foreach (var ativ in atividadesBD)
                {
                    // Staff are passed as null, which ToModels replaces with an empty list, so
                    // activities in this listing carry no Tecnicos. Only schedules and school
                    // years are loaded per activity.
                    var horarios = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == ativ.Id);
                    var anos = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == ativ.Id);

                    atividadesExtra.Add(ToModel<Models.AtividadeExtra>(ativ, null, horarios, anos, nomesTipos));
                }

                if (atividadesExtra == null)
                {
                    return Result<List<Models.AtividadeExtra>>.FromError("");
                }

                return Result<List<Models.AtividadeExtra>>.FromOk(atividadesExtra);
            }
        }

        /// <summary>
        /// Obtem a lista de professores
        /// </summary>
        /// <returns>Retorna a lista de professores ainda em serviço</returns>
        public static Result<List<NamedItem<int>>> GetProfessores()
        {
            // Each professor returned by DaListaProfessores(1, true) is reduced to a NamedItem
            // built from PK_Professor and NomeReduzido, in the order the service returns them.
            ProfessorService professorService = new ProfessorService();
            return Result<List<NamedItem<int>>>.FromOk(
                    professorService.DaListaProfessores(1, true)
                        .Select(x => new NamedItem<int>(x.PK_Professor, x.NomeReduzido))
                        .ToList()
                );
        }

        /// <summary>
        /// Obtem a lista de anos
        /// </summary>
        /// <returns>Retorna a lista de anos ainda em serviço</returns>
        public static Result<List<NamedItem<int>>> GetAnos(int anoLetivo)
        {
            List<NamedItem<int>> anos = new List<NamedItem<int>>();
            foreach (var g in FiltrarDocenteService.GetAnosComNivelEmUso(anoLetivo))
            {
                // Years whose IdNivel is 47 or 999 are not offered.
                if (!g.IdNivel.IsIn(47, 999))
                {
                    string nome = "";
                    // Years at level 46 get the "Prof - " prefix, so Ano = 10 at level 46 is
                    // labelled "Prof - 10". Other levels show the bare Ano value, and the item's
                    // id is always IdAno.
                    if (g.IdNivel == 46)
                    {
                        nome = "Prof - ";
                    }

                    nome += g.Ano;
                    anos.Add(new NamedItem<int>(g.IdAno, nome));
                }
            }
            return Result<List<NamedItem<int>>>.FromOk(anos);
        }

        /// <summary>
        /// Row shape for the grouped enrolment query in GetAll. Property names match the SQL
        /// aliases so SqlList can map each column. TotalInscricoesAtivas is not selected by that
        /// query and stays 0.
        /// </summary>
        private class AlunosAtivHelper
        {
            public int IdAtividade { get; set; }
            public int TotalInscricoes { get; set; }
            public int TotalCanceladas { get; set; }
            public int TotalListaEspera { get; set; }
            public int TotalInscricoesAtivas { get; set; }
        }
        /// <summary>
        /// Builds the lightweight listing of a year's activities: enrolment counts, per-schedule
        /// capacity state, and whether each activity is in an enrolment period that is open right
        /// now. Related data is loaded in bulk before the loop, and inside the loop only
        /// AlunosService.GetTotalAlunosAtividade is called per activity.
        /// </summary>
        public static Result<List<AtividadeExtraSimples>> GetAll(int anoLetivo)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var ativs = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                // A year with no activities returns an empty Ok list early, so none of the Sql.In
                // clauses below is ever built from an empty id list.
                if (!ativs.Any())
                {
                    return Result<List<AtividadeExtraSimples>>.FromOk(new List<AtividadeExtraSimples>());
                }

                var idsAtivs = ativs.Select(x => x.Id).Distinct().ToList();
                // A period counts as open when Inicio <= now <= Fim, using the server's local
                // clock. The time is captured once, so every period is compared against the same
                // instant.
                var agora = DateTime.Now;
                var idsPeriodos = db.SqlList<int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraConfigPeriodo>()
                                    .Select(x => x.Id)
                                    .Where(x => x.Inicio <= agora && x.Fim >= agora && x.AnoLetivo == anoLetivo)
                                    .ToSelectStatement());

                // Both start empty. When no period is open, the loop further down has nothing to
                // iterate, and every activity keeps InPeriodoInscricao false.
                var inscricoesPeriodos = new Dictionary<int, List<int>>();
                var tiposPorPeriodo = new List<InovarDal.IdentOrmModel.AtividadeExtraPeriodoTipo>().ToLookup(x => x.IdPeriodo, z => z.Tipo);

                Dictionary<int, AlunosAtivHelper> alunos;
                Dictionary<int, int> anoMinimo;
                Dictionary<int, string> nomesTipos;
                List<int> tiposReservados;
                ILookup<int, InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horariosPorAtiv;
                List<AtividadeExtraSimples> ret;

                if (idsPeriodos.Any())
                {
                    // Maps each activity id to the ids of periods in which it is listed as an
                    // exception. The loop treats an exception as meaning the activity is not open
                    // in that period. The query is not limited to open periods; only those in
                    // idsPeriodos are ever looked up.
                    inscricoesPeriodos = db.Lookup<int, int>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraPeriodoExcecao>()
                                           .Select(x => new { x.IdAtividade, x.IdPeriodo })
                                           .Where(x => Sql.In(x.IdAtividade, idsAtivs))
                                           .ToSelectStatement());

                    // For each open period, this gives the activity types the period is restricted
                    // to. A period with no rows here applies to every active configured type.
                    tiposPorPeriodo = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraPeriodoTipo>(x => Sql.In(x.IdPeriodo, idsPeriodos)).ToLookup(x => x.IdPeriodo, z => z.Tipo);
                }

                // Only types marked Ativo in the year's configuration can ever make an activity
                // count as being in an enrolment period.
                tiposReservados = db.Select<InovarDal.IdentOrmModel.AtividadeExtraConfigTipo>(x => x.AnoLetivo == anoLetivo && x.Ativo).Select(x => x.Tipo).ToList();

                // One grouped query gives per-activity counts of rows with DataFim null, cancelled
                // rows and waiting-list rows. The GroupBy in memory leaves exactly one entry per
                // IdAtividade, so ToDictionary cannot hit a duplicate key.
                alunos = db.SqlList<AlunosAtivHelper>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtraAluno>()
                           .Select(x => new
                           {
                               x.IdAtividade,
                               TotalInscricoes = Sql.As(Sql.Count("CASE WHEN DataFim IS NULL THEN Id ELSE NULL END"), "TotalInscricoes"),
                               TotalCanceladas = Sql.As(Sql.Sum("CASE WHEN Cancelada = 1 THEN 1 ELSE 0 END"), "TotalCanceladas"),
                               TotalListaEspera = Sql.As(Sql.Sum("CASE WHEN ListaEspera = 1 THEN 1 ELSE 0 END"), "TotalListaEspera")
                           })
                           .Where(x => Sql.In(x.IdAtividade, idsAtivs))
                           .GroupBy(x => x.IdAtividade)
                           .ToSelectStatement())
                           .GroupBy(x => x.IdAtividade)
                           .ToDictionary(x => x.Key, z => z.First());
                // Takes the lowest IdAno linked to each activity. Activities with no school years
                // are absent from the dictionary and get 0 in MenorAnoEscolaridade.
                anoMinimo = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => Sql.In(x.IdAtividade, idsAtivs))
                              .GroupBy(x => x.IdAtividade)
                              .ToDictionary(x => x.Key, z => z.Min(y => y.IdAno));

                nomesTipos = GetNomesTipos(db, anoLetivo);

                // totais por horário só para atividades com escolha única de horário
                var idsHorarioUnico = ativs.Where(x => x.EscolhaUnicaHorario).Select(x => x.Id).ToList();
                // Schedules are loaded only for single-schedule activities, because only those can
                // have LimitesPorHorario. An empty lookup still answers any [id] with an empty
                // sequence, so the indexing below never throws.
                horariosPorAtiv = idsHorarioUnico.Any()
                    ? db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => Sql.In(x.IdAtividade, idsHorarioUnico)).ToLookup(x => x.IdAtividade)
                    : new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>().ToLookup(x => x.IdAtividade);
                // Per-schedule totals keyed by schedule id, read below through their Inscritos
                // value.
                var totaisPorHorario = AlunosService.GetTotaisPorHorario(idsHorarioUnico);

                ret = new List<AtividadeExtraSimples>();
                foreach (var a in ativs)
                {
                    AtividadeExtraSimples item = new AtividadeExtraSimples();
                    item.Id = a.Id;
                    item.Nome = a.Nome;
                    item.MinInscricoes = a.MinInscricoes;
                    item.Tipo = a.Tipo;
                    // A type missing from the year's type table gets an empty name instead of
                    // throwing.
                    item.NomeTipo = nomesTipos.TryGetValue(a.Tipo, out string ntipo) ? ntipo : "";
                    item.MaxInscricoes = a.MaxInscricoes;
                    item.EscolhaUnicaHorario = a.EscolhaUnicaHorario;
                    item.MenorAnoEscolaridade = anoMinimo.TryGetValue(a.Id, out int amin) ? amin : 0;

                    // Activities without any enrolment row keep the model defaults for all three
                    // totals. The enrolment total shown comes from
                    // AlunosService.GetTotalAlunosAtividade; only the cancelled and waiting-list
                    // counts come from the grouped query.
                    if (alunos.ContainsKey(a.Id))
                    {
                        var alunAt = alunos[a.Id];
                        item.TotalInscricoes = AlunosService.GetTotalAlunosAtividade(a.Id);
                        item.TotalCanceladas = alunAt.TotalCanceladas;
                        item.TotalListaEspera = alunAt.TotalListaEspera;
                    }

                    // calcula limites por horário
                    item.LimitesPorHorario = a.EscolhaUnicaHorario && horariosPorAtiv[a.Id].Any(x => x.MaxInscricoes > 0);
                    // Per-schedule limits apply only when the activity uses single-schedule choice
                    // and at least one schedule has MaxInscricoes above 0. Otherwise
                    // HorariosTodosCheios, HorarioAbaixoMinimo and DetalheHorarios keep their
                    // defaults.
                    if (item.LimitesPorHorario)
                    {
                        // Schedules are sorted by weekday, then start time, so DetalheHorarios
                        // lists them in order, and a schedule with no totals entry counts as 0
                        // enrolled. With maxima 10 and 10 and enrolments 10 and 4,
                        // HorariosTodosCheios is false. A schedule with MaxInscricoes 0 also makes
                        // it false, because All needs every schedule to have a positive limit that
                        // is reached. With minimum 5 and 4 enrolled, HorarioAbaixoMinimo is true.
                        var horAtiv = horariosPorAtiv[a.Id].OrderBy(x => x.DiaSemana).ThenBy(x => x.HoraInicio).ToList();
                        Func<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario, int> inscritosHorario = h => totaisPorHorario.TryGetValue(h.Id, out var t) ? t.Inscritos : 0;
                        // todos os horários com limite estão cheios
                        item.HorariosTodosCheios = horAtiv.All(h => h.MaxInscricoes > 0
                                                                    && inscritosHorario(h) >= h.MaxInscricoes);
                        // existe pelo menos um horário abaixo do mínimo (mín sempre usado — 0 = não contabiliza)
                        item.HorarioAbaixoMinimo = horAtiv.Any(h => inscritosHorario(h) < h.MinInscricoes);
                        // detalhe por horário em formato legível
                        item.DetalheHorarios = String.Join(
                    Environment.NewLine,
                    horAtiv.Select(h => ConsultaEmailService.FormatHorario(h) + ": "
                        + inscritosHorario(h) + "/" + h.MaxInscricoes
                        + " (mín. " + h.MinInscricoes + ")"));
                    }

                    // The activity is marked as in an enrolment period at the first open period
                    // where three things hold: its type is an active configured type, the period
                    // has no type restriction or includes that type, and the activity is not
                    // listed as an exception for that period. Example: with open periods 7 and 8,
                    // the activity excepted only from 7 and period 8 unrestricted, the flag
                    // becomes true at period 8.
                    foreach (var idP in idsPeriodos)
                    {
                        if (tiposReservados.Contains(a.Tipo))
                        {
                            var tiposPeriodo = tiposPorPeriodo[idP].ToList();

                            if (!tiposPeriodo.Any() || tiposPeriodo.Contains(a.Tipo))
                            {
                                if (!inscricoesPeriodos.ContainsKey(a.Id) || !inscricoesPeriodos[a.Id].Any(x => x == idP))
                                {
                                    item.InPeriodoInscricao = true;
                                    // Once the flag is true nothing can reset it, so the scan
                                    // stops at the first match.
                                    break;
                                }
                            }
                        }
                    }
                    ret.Add(item);
                }
                return Result<List<AtividadeExtraSimples>>.FromOk(ret);
            }
        }

        /// <summary>
        /// Obtém atividades (lite) por lista de ids. Útil para validações no consumo
        /// (ex.: mínimo de inscrições para cancelamento) sem carregar percurso/percurso alunos/configs.
        /// Ignora ids inválidos ou repetidos. Devolve lista vazia se a lista for vazia/null ou não existirem atividades.
        /// </summary>
        public static Result<List<AtividadeExtraSimples>> GetByIds(List<int> ids)
        {
            // Null or empty input returns an empty Ok list without opening a connection.
            if (ids == null || !ids.Any())
            {
                return Result<List<AtividadeExtraSimples>>.FromOk(new List<AtividadeExtraSimples>());
            }

            // Ids with no matching activity produce no item. Any exception from the query is not
            // caught here, so it reaches the caller.
            return Result<List<AtividadeExtraSimples>>.FromOk(GetByIds_Internal(ids));
        }

        /// <summary>
        /// Obtem o nome de uma atividade
        /// </summary>
        /// <param name="id">Identificador da atividade</param>
        /// <returns>Retorna o nome da atividade ou vazio se não existir</returns>
        public static string GetNomeAtividade(int id)
        {
            // The name is looked up through the bulk dictionary, and "" is passed to Try as the
            // fallback for an id with no activity.
            return HashNomeAtividades(new List<int>() { id }).Try(id, "");
        }

        /// <summary>
        /// Obtem os nomes das atividades por id
        /// </summary>
        internal static Dictionary<int, string> HashNomeAtividades(List<int> ids)
        {
            // Grouping by Id before ToDictionary keeps it from failing if the result holds the
            // same Id twice, and the first row's Nome wins.
            return GetByIds_Internal(ids).GroupBy(x => x.Id).ToDictionary(x => x.Key, z => z.First().Nome);
        }

        /// <summary>
        /// Apenas para exceções serem apanhadas pela página e mostrar o erro.
        /// </summary>
        /// <param name="ids">Lista de ids</param>
        /// <returns>Retorna a lista dos itens de atividades simples</returns>
        internal static List<AtividadeExtraSimples> GetByIds_Internal(List<int> ids)
        {
            // Same empty guard as GetByIds. It is repeated here because HashNomeAtividades calls
            // this method directly.
            if (ids == null || !ids.Any())
            {
                return new List<AtividadeExtraSimples>();
            }

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Only Id, Nome and Tipo are selected, so every other field of
                // AtividadeExtraSimples stays at its default. A repeated id in the input still
                // gives one row per matching activity.
                return db.SqlList<AtividadeExtraSimples>(db.CreateExpression<InovarDal.IdentOrmModel.AtividadeExtra>()
                         .Select(x => new { x.Id, x.Nome, x.Tipo })
                         .Where(x => Sql.In(x.Id, ids))
                         .ToSelectStatement());
            }
        }

        /// <summary>
        /// Obtem a uma atividade
        /// </summary>
        /// <param name="id">Identificador de uma atividade de extra letivo</param>
        /// <returns>Retorna a atividade de extra letivo pedida por id</returns>
        public static Result<Models.AtividadeExtra> GetById(int id)
        {
            // The four reads share one connection, which is closed before the model is built.
            // Because no type names are passed to ToModel, ToModels opens its own connection to
            // read them.
            InovarDal.IdentOrmModel.AtividadeExtra atividadeBD = null;
            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horarios = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();
            List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                atividadeBD = db.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(id);
                horarios = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == id);
                profs = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == id);
                anos = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == id);
            }

            // An unknown id returns an error result. The related lists loaded for it are
            // discarded.
            if (atividadeBD == null)
            {
                return Result<Models.AtividadeExtra>.FromError("Atividade não encontrada");
            }

            return Result<Models.AtividadeExtra>.FromOk(ToModel<Models.AtividadeExtra>(atividadeBD, profs, horarios,anos));
        }

        
        /// <summary>
        /// Obtem a lista de professores de uma atividade
        /// </summary>
        /// <param name="idAtividade">Identificador de uma atividade de extra letivo</param>
        /// <returns>Retorna a lista de professores de uma atividade de extra letivo</returns>
        public static Result<List<Models.AtividadeExtraTecnico>> GetProfessoresAtividade(int idAtividade)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                List <Models.AtividadeExtraTecnico> tecnicos = new List<Models.AtividadeExtraTecnico>();
                var atProfs = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);

                // Unlike GetProfessoresAtividade_Internal, an activity with no staff is reported
                // as an error result rather than an empty list.
                if (atProfs == null || !atProfs.Any())
                {
                    return Result<List<Models.AtividadeExtraTecnico>>.FromError("Não foram encontrados professores para a atividade.");
                }

                // Names for all staff are fetched in one call keyed by IdProfessor. A professor
                // missing from that dictionary gets an empty Nome through the fallback passed to
                // Try.
                var hashProfs = UtilService.HashNomesProfessores(atProfs.Select(x => x.IdProfessor), true);

                foreach (InovarDal.IdentOrmModel.AtividadeExtraTecnico tecnico in atProfs)
                {
                    Models.AtividadeExtraTecnico t = new Models.AtividadeExtraTecnico();
                    t.Id = tecnico.Id;
                    t.IdProfessor = tecnico.IdProfessor;
                    t.Nome = hashProfs.Try(tecnico.IdProfessor, "");
                    tecnicos.Add(t);
                }
                return Result<List<Models.AtividadeExtraTecnico>>.FromOk(tecnicos);
            }
        }

        /// <summary>
        /// Versão interna do GetProfessoresAtividade (devolve lista vazia em vez de Result)
        /// </summary>
        internal static List<Models.AtividadeExtraTecnico> GetProfessoresAtividade_Internal(int idAtividade)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var atProfs = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);

                // Same mapping as GetProfessoresAtividade, but an activity with no staff gives an
                // empty list, so callers need no Result handling.
                if (atProfs == null || !atProfs.Any())
                {
                    return new List<Models.AtividadeExtraTecnico>();
                }

                List<Models.AtividadeExtraTecnico> tecnicos = new List<Models.AtividadeExtraTecnico>();
                var hashProfs = UtilService.HashNomesProfessores(atProfs.Select(x => x.IdProfessor), true);
                foreach (InovarDal.IdentOrmModel.AtividadeExtraTecnico tecnico in atProfs)
                {
                    Models.AtividadeExtraTecnico t = new Models.AtividadeExtraTecnico();
                    t.Id = tecnico.Id;
                    t.IdProfessor = tecnico.IdProfessor;
                    t.Nome = hashProfs.Try(tecnico.IdProfessor, "");
                    tecnicos.Add(t);
                }
                return tecnicos;
            }
        }

        /// <summary>
        /// Obtem as atividades do qual um professor é responsavel
        /// </summary>
        /// <param name="idProfessor">Identificador do professor</param>
        /// <param name="anoLetivo">Ano letivo</param>
        /// <returns>Retorna a lista de atividades do professor pedido</returns>
        public static Result<List<AtividadeExtraSimples>> GetAtividadesProfessor(int idProfessor, int anoLetivo)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Joins each activity to its staff rows and keeps the given year's activities
                // where idProfessor is assigned. Only Id, Nome, Tipo and EscolhaUnicaHorario are
                // selected, so the other fields of each AtividadeExtraSimples stay at their
                // defaults.
                var joinExpression = new JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtra>()
                    .Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => new { x.Id, x.Nome, x.Tipo, x.EscolhaUnicaHorario })
                    .Join<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.Id, z => z.IdAtividade)
                    .Where<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                    .And<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdProfessor == idProfessor);

                var atividades = db.SqlList<AtividadeExtraSimples>(joinExpression.ToSql());

                // A professor with no activities in the year is returned as an error result, not
                // an empty list.
                if (atividades == null || !atividades.Any())
                {
                    return Result<List<AtividadeExtraSimples>>.FromError("Não foram encontradas atividades para o professor.");
                }

                // Type names are filled in after the join, reusing the same connection, with ""
                // for a type that is missing from the year's type table.
                Dictionary<int, string> nomesTipos = GetNomesTipos(db, anoLetivo);
                atividades.ForEach(a => a.NomeTipo = nomesTipos.TryGetValue(a.Tipo, out string nomeTipo) ? nomeTipo : "");

                return Result<List<AtividadeExtraSimples>>.FromOk(atividades);
            }
        }

        /// <summary>
        /// Converte a classe gerada pelo inovar (sem carga) para a classe de atividade de extra letivo que vai ao encontro duma atividade de extra letivo.
        /// </summary>
        /// <param name="ativ">Parametro que envia a classe gerada pelo inovar a converter</param>
        /// <param name="profs">Lista de todos os professores a converter</param>
        /// <param name="horarios">Lista de todos os horários a converter</param>
        /// <param name="anos">Lista dos anos que pertencem à atividade a converter</param>
        /// <returns>Retorna a atividade de extra letivo para o frontend</returns>
        internal static T ToModel<T>(InovarDal.IdentOrmModel.AtividadeExtra ativ, List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs, 
            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horarios, 
            List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos,
            Dictionary<int, string> nomesTipos = null) where T : Models.AtividadeExtra, new()
        {
            // A single activity is wrapped in a list so that the bulk conversion is the only
            // mapping path. Totals, schedule figures and names are therefore computed the same way
            // as for a listing.
            return ToModels<T>(new List<InovarDal.IdentOrmModel.AtividadeExtra>() { ativ }, profs, horarios, anos, nomesTipos).FirstOrDefault();
        }

        /// <summary>
        /// Obtem os nomes dos tipos de atividade do ano letivo a partir da config
        /// </summary>
        internal static Dictionary<int, string> ToNomesTipos(AtividadeExtraConfigGeralModel config)
        {
            // Grouping by Tipo keeps ToDictionary from throwing when the config lists a type
            // twice. The first entry's Nome is kept.
            return config.Tipos.GroupBy(x => x.Tipo).ToDictionary(x => x.Key, z => z.First().Nome);
        }

        /// <summary>
        /// Converte dados de todas as atividades
        /// </summary>
        internal static List<T> ToModels<T>(List<InovarDal.IdentOrmModel.AtividadeExtra> ativs, List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs,
            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horarios,
            List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos, Dictionary<int, string> nomesTipos = null) where T : Models.AtividadeExtra, new()
        {
            // Null or empty input returns an empty list before any totals or names are requested.
            List<T> ret = new List<T>();

            if (ativs == null || !ativs.Any())
            {
                return ret;
            }

            // Null related lists are treated as empty, so the lookups below answer each activity
            // id with an empty sequence instead of failing.
            if (profs == null)
            {
                profs = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();
            }

            if (horarios == null)
            {
                horarios = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            }

            if (anos == null)
            {
                anos = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();
            }

            // Lookups keyed by IdAtividade let each activity pick out its staff and schedules
            // without rescanning the full lists.
            var hashProfessores = profs.ToLookup(x => x.IdAtividade);
            var hashHorarios = horarios.ToLookup(x => x.IdAtividade);
            
            ILookup<int, InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> hashAnosEscolaridade = anos.ToLookup(x => x.IdAtividade);

            List<int> idsAtivs = ativs.Select(x => x.Id).Distinct().ToList();
            
            // Enrolment and waiting-list totals are fetched once for all distinct activity ids.
            // Activities absent from either dictionary get 0.
            Dictionary<int, int> totais = AlunosService.GetTotalAlunosAtividades(idsAtivs);
            Dictionary<int, int> totaisLE = AlunosService.GetTotalListaEsperaAtividades(idsAtivs);

            // totais por horário só para atividades com escolha única de horário
            var idsHorarioUnico = ativs.Where(x => x.EscolhaUnicaHorario).Select(x => x.Id).Distinct().ToList();
            // Schedule totals are requested only for single-schedule activities. Schedules of
            // other activities find no entry and show 0 enrolled and 0 on the waiting list.
            var totaisPorHorario = AlunosService.GetTotaisPorHorario(idsHorarioUnico);
            
            // Staff names and school-year names are each resolved in one call over their distinct
            // ids.
            Dictionary<int, string> hashProfs = UtilService.HashNomesProfessores(profs.Select(x => x.IdProfessor).Distinct());
            Dictionary<int, InovarDal.DALIDENT.NomeAnoEscolar> hashAnos = UtilService.HashNomeAnoEscolar(anos.Select(x => x.IdAno).Distinct());

            // Type names are cached per school year. The caller's dictionary holds a single year's
            // names, so it is reused only when every activity shares one year. Otherwise one
            // connection is opened and GetNomesTipos reads each distinct year, so activities from
            // two different years cost two queries even when nomesTipos is given.
            Dictionary<int, Dictionary<int, string>> nomesTiposCache = new Dictionary<int, Dictionary<int, string>>();
            List<int> anosLetivosDistintos = ativs.Select(x => x.AnoLetivo).Distinct().ToList();

            if (nomesTipos != null && anosLetivosDistintos.Count == 1)
            {
                nomesTiposCache[anosLetivosDistintos[0]] = nomesTipos;
            }
            else
            {
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    foreach (int al in anosLetivosDistintos)
                    {
                        nomesTiposCache[al] = GetNomesTipos(db, al);
                    }
                }
            }

            foreach (var ativ in ativs)
            {
                T item = new T();
                item.AnoLetivo = ativ.AnoLetivo;
                item.Descricao = ativ.Descricao;
                item.Id = ativ.Id;
                item.MaxInscricoes = ativ.MaxInscricoes;
                item.MinInscricoes = ativ.MinInscricoes;
                item.Nome = ativ.Nome;
                item.Propina = ativ.Propina;
                item.Tipo = ativ.Tipo;
                // Every AnoLetivo seen here is a key of nomesTiposCache, so this indexer cannot
                // miss. An unknown Tipo still yields "".
                item.NomeTipo = nomesTiposCache[ativ.AnoLetivo].TryGetValue(ativ.Tipo, out string nomeTipo) ? nomeTipo : "";
                item.EscolhaUnicaHorario = ativ.EscolhaUnicaHorario;
                item.TotalInscricoes = totais.ContainsKey(ativ.Id) ? totais[ativ.Id] : 0;
                item.TotalListaEspera = totaisLE.ContainsKey(ativ.Id) ? totaisLE[ativ.Id] : 0;

                // limites por horário (só faz sentido com escolha única)
                item.LimitesPorHorario = ativ.EscolhaUnicaHorario
                    && hashHorarios[ativ.Id].Any(x => x.MaxInscricoes > 0);

                // LimitesPorHorario, set just above, follows the same rule as in GetAll. Each
                // schedule carries its own enrolled and waiting-list totals. TryGetValue leaves
                // tot null when the schedule has no entry, and the null checks turn that into 0.
                item.Horario = hashHorarios[ativ.Id].Select(x =>
                {
                    AlunosService.TotaisHorario tot;
                    totaisPorHorario.TryGetValue(x.Id, out tot);
                    return new Models.AtividadeExtraConfigHorario()
                    {
                        Id = x.Id,
                        DiaSemana = x.DiaSemana,
                        HoraInicio = x.HoraInicio,
                        HoraFim = x.HoraFim,
                        MinInscricoes = x.MinInscricoes,
                        MaxInscricoes = x.MaxInscricoes,
                        TotalInscricoes = tot != null ? tot.Inscritos : 0,
                        TotalListaEspera = tot != null ? tot.ListaEspera : 0
                    };
                }).ToList();

                // Staff entries carry IdProfessor and the resolved name, with "" when no name is
                // found. The link row's Id is not copied onto the model.
                item.Tecnicos = hashProfessores[ativ.Id].Select(x => new Models.AtividadeExtraTecnico() { IdProfessor = x.IdProfessor, Nome = hashProfs.Try(x.IdProfessor, "") }).ToList();
                // Each row of anos becomes a school-year entry. Its short name comes from
                // NomeAnoEscolarService for the activity's school year, or "" when the year id has
                // no entry in hashAnos.
                item.Anos = anos.Select(x => new Models.AtividadeExtraAnoEscolar() { IdAno = x.IdAno, Nome = hashAnos.ContainsKey(x.IdAno) ? NomeAnoEscolarService.GetNomeAnoAbreviadoTurma(x.IdAno, ativ.AnoLetivo, hashAnos[x.IdAno]) : "" }).ToList();

                ret.Add(item);
            }

            return ret;
        }

        /// <summary>
        /// Guarda/Edita uma atividade de extra letivo
        /// </summary>
        /// <param name="model">Atividade de extra letivo a guardar/editar</param>
        /// <param name="user">Utilizador</param>
        /// <param name="ip">Ip</param>
        /// <returns></returns>
        public static Result Save(Models.AtividadeExtra model, string user, string ip)
        {
            /**
             * Quando a atividade tem escolha única de horário, a gestão dos horários é agregada aos
             * limites da atividade: o máx e min da atividade passam a ser a soma dos máx e min dos
             * horários (definidos individualmente). Os campos do modelo ficam, portanto, informativos.
             */
            string userIp = GetUser(user, ip);
            // A null schedule list is treated as empty, which makes horarioUnico false and sends
            // the save down the activity-level limits path.
            List<Models.AtividadeExtraConfigHorario> horarios = model.Horario ?? new List<Models.AtividadeExtraConfigHorario>();
            // Per-schedule limits are in force only when the activity is single-schedule and some
            // schedule sets MaxInscricoes above 0. If every maximum is 0, the activity-level
            // limits from the model are stored instead.
            bool horarioUnico = model.EscolhaUnicaHorario && horarios.Any(x => x.MaxInscricoes > 0);

            if (horarioUnico)
            {
                // Once one schedule has a limit, all of them must. For example, maxima 10, 0 and 8
                // are rejected.
                if (horarios.Any(x => x.MaxInscricoes <= 0))
                {
                    return Result.FromError("Ao definir limites por horário, todos os horários têm de ter um máximo de inscrições superior a 0.");
                }
            }

            // This is checked only under per-schedule limits; for example, a minimum of 12 with a
            // maximum of 10 is rejected. Both validations return before any connection is opened.
            if (horarioUnico && horarios.Any(x => x.MinInscricoes > x.MaxInscricoes))
            {
                return Result.FromError("O mínimo de inscrições de um horário não pode ser superior ao máximo.");
            }

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                if (horarioUnico)
                {
                    // Refuses the save when a schedule that would be dropped still has active
                    // enrolments. It runs before the transaction opens, so nothing is written on
                    // refusal. The check applies only under per-schedule limits, so in other modes
                    // dropped schedules go straight to SaveHorario.
                    string erroRemovidos = ValidaHorariosRemovidos(db, model.Id, horarios);
                    if (erroRemovidos != null)
                    {
                        return Result.FromError(erroRemovidos);
                    }
                }

                using (var transaction = db.OpenTransaction())
                {
                    try
                    {
                        InovarDal.IdentOrmModel.AtividadeExtra ativ = null;
                        // An Id of 0 or less, or an id with no stored row, leads to a new activity
                        // being created.
                        if (model.Id > 0)
                        {
                            ativ = db.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(model.Id);
                        }

                        if (ativ == null)
                        {
                            ativ = new InovarDal.IdentOrmModel.AtividadeExtra();
                        }

                        ativ.AnoLetivo = model.AnoLetivo;
                        ativ.Descricao = model.Descricao;
                        // Under per-schedule limits the activity totals are derived from the
                        // schedules. For example, maxima 10 and 8 with minima 3 and 2 store
                        // MaxInscricoes 18 and MinInscricoes 5, and the model's own values are
                        // ignored.
                        if (horarioUnico)
                        {
                            ativ.MaxInscricoes = horarios.Sum(x => x.MaxInscricoes);
                            ativ.MinInscricoes = horarios.Sum(x => x.MinInscricoes);
                        }
                        else
                        {
                            ativ.MaxInscricoes = model.MaxInscricoes;
                            ativ.MinInscricoes = model.MinInscricoes;
                        }
                        ativ.Nome = model.Nome;
                        ativ.Propina = model.Propina;
                        ativ.Tipo = model.Tipo;
                        ativ.EscolhaUnicaHorario = model.EscolhaUnicaHorario;
                        // The three child saves below take ativ.Id after this call, so they have
                        // to run after it. Every save in this method uses the same userIp audit
                        // string.
                        db.Save(ativ, userIp);

                        // model.Horario is passed here, not the normalised horarios list, and
                        // SaveHorario does its own null handling. All three child saves run inside
                        // the transaction, so an exception in any of them skips Commit along with
                        // the activity row.
                        SaveHorario(db, ativ.Id, model.Horario, userIp);
                        SaveAnos(db, ativ.Id, model.Anos, userIp);
                        SaveProfessores(db, ativ.Id, model.Tecnicos, userIp);

                        transaction.Commit();
                        return Result.FromOk();

                    } catch (Exception ex)
                    {
                        // Any exception gives an error result with its message. The
                        // transaction is disposed without Commit.
                        return Result.FromError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Guarda/edita os horários configuráveis de uma atividade.
        /// Cada horário configurado é um registo da tabela de configuração;
        /// keeps/updates os que vêm no modelo e remove os que foram apagados.
        /// </summary>
        internal static void SaveHorario(IDbConnection db, int idAtividade, List<Models.AtividadeExtraConfigHorario> horario, string userIp)
        {
            // Null is treated as an empty list, which deletes every stored schedule of the
            // activity.
            List<Models.AtividadeExtraConfigHorario> toSave = horario ?? new List<Models.AtividadeExtraConfigHorario>();

            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            // Id 0 has no stored schedules to compare against, so everything incoming is inserted.
            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
            }

            // apaga os horários que já não vêm no modelo
            var aRemover = existentes
                .Where(x => !toSave.Any(z => z.Id == x.Id))
                .ToList();
            // Deletes run before inserts and updates. An incoming schedule whose Id matches no
            // stored row is treated as new and saved as a fresh row.
            if (aRemover.Any())
            {
                db.DeleteAll(aRemover);
            }

            if (!toSave.Any())
            {
                return;
            }

            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> aGuardar = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            foreach (var x in toSave)
            {
                // atualiza apenas se houve alteração; mantém o Id existente para preservar
                // as inscrições ligadas ao horário
                var existente = existentes.FirstOrDefault(e => e.Id == x.Id);
                // A schedule whose day, start and end time of day, minimum and maximum all match
                // the stored row is skipped, so unchanged rows are not rewritten. Only TimeOfDay
                // is compared: a 10:00 start on another date counts as unchanged, and a null time
                // compares as midnight.
                if (existente != null
                    && existente.DiaSemana == x.DiaSemana
                    && existente.HoraInicio.GetValueOrDefault().TimeOfDay == x.HoraInicio.GetValueOrDefault().TimeOfDay
                    && existente.HoraFim.GetValueOrDefault().TimeOfDay == x.HoraFim.GetValueOrDefault().TimeOfDay
                    && existente.MinInscricoes == x.MinInscricoes
                    && existente.MaxInscricoes == x.MaxInscricoes)
                {
                    // sem alterações, não é preciso guardar
                    continue;
                }

                // A changed schedule updates its stored row in place, keeping the Id that
                // enrolments point to. A new schedule gets a fresh row, with IdAtividade set
                // before the copied fields.
                var n = existente ?? new InovarDal.IdentOrmModel.AtividadeExtraConfigHorario()
                {
                    IdAtividade = idAtividade
                };
                n.DiaSemana = x.DiaSemana;
                n.HoraInicio = x.HoraInicio;
                n.HoraFim = x.HoraFim;
                n.MinInscricoes = x.MinInscricoes;
                n.MaxInscricoes = x.MaxInscricoes;

                aGuardar.Add(n);
            }

            if (aGuardar.Any())
            {
                // SaveAll is called only when at least one schedule changed or is new.
                db.SaveAll(aGuardar, userIp);
            }
        }

        /// <summary>
        /// Ao guardar a atividade, se existir alguma inscrição nos horários que o chamador tentou remover, proíbe a remoção.
        /// </summary>
        /// <param name="db">Ligação activa (a mesma do save da atividade)</param>
        /// <param name="idAtividade">Identificador da atividade</param>
        /// <param name="horarios">Lista dos horários que vão ficar na configuração após o save</param>
        /// <returns>Mensagem de erro ou null se a remoção é permitida</returns>
        private static string ValidaHorariosRemovidos(IDbConnection db, int idAtividade, List<Models.AtividadeExtraConfigHorario> horarios)
        {
            // Creation has nothing to check, so null means the save may go ahead.
            if (idAtividade <= 0)
            {
                return null; // criação, ainda não há horários/inscrições
            }

            // Stored schedules whose Id is not in the incoming list are the ones this save would
            // delete. An incoming Id of 0 matches no stored row.
            var idsMantidos = horarios.Select(x => x.Id).ToList();
            var removidos = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade)
                              .Where(x => !idsMantidos.Contains(x.Id))
                              .ToList();
            if (!removidos.Any())
            {
                return null;
            }

            var idsRemovidos = removidos.Select(x => x.Id).ToList();
            // Looks for enrolments on the removed schedules that are not cancelled. Waiting-list
            // enrolments block removal as well.
            var inscricoes = db.Select<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x =>
                x.IdAtividade == idAtividade
                && Sql.In(x.IdHorario, idsRemovidos)
                && !x.Cancelada); // inscrições ativas (incluindo lista de espera); canceladas já não contam

            // Only schedules that still have such enrolments are reported. The other removed
            // schedules may be deleted.
            var comInscricoes = removidos.Where(h => inscricoes.Any(i => i.IdHorario == h.Id)).ToList();
            if (!comInscricoes.Any())
            {
                return null;
            }

            // Produces one line per blocked schedule. For example, a schedule with 3 active
            // enrolments gives "O horário <formatted> tem 3 inscrição(ões) e não pode ser
            // removido.", and Save returns the joined text as its error.
            return String.Join(Environment.NewLine, comInscricoes.Select(h =>
                "O horário " + ConsultaEmailService.FormatHorario(h)
                + " tem " + inscricoes.Count(i => i.IdHorario == h.Id) + " inscrição(ões) e não pode ser removido."));
        }

        /// <summary>
        /// Guarda/edita os anos de escolaridade de uma atividade
        /// </summary>
        /// <param name="idAtividade">Identificador da atividade</param>
        /// <param name="anos">Lista dos anos a guardar/editar</param>
        internal static void SaveAnos(IDbConnection db, int idAtividade, List<Models.AtividadeExtraAnoEscolar> anos, string userIp)
        {
            // Matching is by IdAno, not by row Id. Stored years missing from the model are
            // deleted, years already stored are left untouched, and only new IdAno values are
            // inserted.
            List<Models.AtividadeExtraAnoEscolar> toSave = anos;
            if (toSave == null)
            {
                toSave = new List<Models.AtividadeExtraAnoEscolar>();
            }

            List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();

            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);
            }

            if (existentes.Any())
            {
                // An empty incoming list removes all of the activity's year rows in a single
                // delete.
                if (!toSave.Any())
                {
                    db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);
                    return;
                }

                var anosRemovidos = existentes.Where(x => !toSave.Any(z => x.IdAno == z.IdAno)).ToList();
                if (anosRemovidos.Any())
                {
                    db.DeleteAll(anosRemovidos);
                }

                //ver quais estao na lista porem nao existem na base de dados para as guardar
                toSave = toSave.FindAll(x => !existentes.Any(z => x.IdAno == z.IdAno));
            }

            if (!toSave.Any())
            {
                return;
            }

            // The projection is lazy and is enumerated by SaveAll. It copies the model's Id onto
            // each new row and sets IdAtividade from the argument.
            IEnumerable<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> toSave_DAL = toSave.Select(x =>
            {
                var n = new InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar();
                n.Id = x.Id;
                n.IdAno = x.IdAno;
                n.IdAtividade = idAtividade;
                return n;
            });

            db.SaveAll(toSave_DAL, userIp);
        }


        /// <summary>
        /// Guarda/edita os professores de uma atividade
        /// </summary>
        /// <param name="idAtividade">Identificador da atividade a guardar/editar</param>
        /// <param name="profs">Lista de professores a guadar/editar</param>
        private static void SaveProfessores(IDbConnection db, int idAtividade, List<Models.AtividadeExtraTecnico> profs, string userIp)
        {
            // Same comparison as SaveAnos, keyed by IdProfessor: professors removed from the list
            // are deleted, kept ones are left untouched, and new ones are inserted.
            List<Models.AtividadeExtraTecnico> toSave = profs;
            if (toSave == null)
            {
                toSave = new List<Models.AtividadeExtraTecnico>();
            }

            List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();

            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
            }

            if (existentes.Any())
            {
                if (!toSave.Any())
                {
                    // An empty incoming list removes every staff row of the activity.
                    db.Delete<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                    return;
                }

                var professoresRemovidos = existentes.Where(x => !toSave.Any(z => x.IdProfessor == z.IdProfessor)).ToList();
                if (professoresRemovidos.Any())
                {
                    db.DeleteAll(professoresRemovidos);
                }

                //ver quais estao na lista porem nao existem na base de dados para as guardar
                toSave = toSave.FindAll(x => !existentes.Any(z => x.IdProfessor == z.IdProfessor));
            }

            if (!toSave.Any())
            {
                return;
            }

            // Like SaveAnos, the rows are built lazily, copying the model's Id and IdProfessor,
            // and SaveAll enumerates them.
            IEnumerable<InovarDal.IdentOrmModel.AtividadeExtraTecnico> toSave_DAL = toSave.Select(x =>
                new InovarDal.IdentOrmModel.AtividadeExtraTecnico()
                {
                    Id = x.Id,
                    IdProfessor = x.IdProfessor,
                    IdAtividade = idAtividade
                });

            db.SaveAll(toSave_DAL, userIp);
        }


        /// <summary>
        /// Elimina uma atividade de extra letivo
        /// </summary>
        /// <param name="idAtividade"> Identificador da atividade a eliminar</param>
        /// <returns></returns>
        public static Result Delete(int idAtividade)
        {
            //eliminar a atividade
            //eliminar os alunos inscritos na atividade

            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // All six deletes share one transaction, so an exception skips Commit for all of
                // them. Enrolments and path links are removed unconditionally here;
                // PodeApagarAtividade is the method that refuses deletion when they exist, and it
                // is not called from this method.
                using(var transaction = db.OpenTransaction())
                {
                    try
                    {
                        db.DeleteByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(idAtividade);
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade);
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraPercursoAtividade>(x => x.IdAtividade == idAtividade);
                        transaction.Commit();
                        return Result.FromOk();
                    } catch (Exception ex)
                    {
                        // Any failure is returned as an error with its message.
                        return Result.FromError(ex.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Verifica se a atividade pode ser apagada
        /// </summary>
        /// <param name="idAtividade"> Identificador da atividade a verificar</param>
        public static Result PodeApagarAtividade(int idAtividade)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                // Path links are checked before enrolments, so an activity that has both reports
                // the path message.
                if (db.Count<InovarDal.IdentOrmModel.AtividadeExtraPercursoAtividade>(x => x.IdAtividade == idAtividade) > 0)
                {
                    return Result.FromError("Não pode apagar uma atividade enquanto estiver associada a um percurso.");
                }
                // Any enrolment row counts here, whether cancelled or on the waiting list.
                if (db.Count<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade) > 0)
                {
                    return Result.FromError("Não pode apagar uma atividade enquanto existirem alunos inscritos.");
                }
            }

            return Result.FromOk();
        }

        /// <summary>
        /// Obtem o máx de inscrições de uma atividade de extra letivo
        /// </summary>
        /// <param name="idAtividade">Identificador da atividade</param>
        /// <returns>Retorna o máx de inscrições de uma atividade de extra letivo</returns>
        public static int GetMaxInscricoes(int idAtividade)
        {
            // Reads only the MaxInscricoes column for the id. For a single-schedule activity with
            // per-schedule limits, this is the sum that Save stored.
            return InovarDal.IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, int>(x => x.MaxInscricoes,z => z.Id == idAtividade);
        }



        /// <summary>
        /// Obtem o tipo de uma atividade
        /// </summary>
        /// <param name="idAtividade">Identificador da atividade</param>
        /// <returns>Retorna o tipo da atividade</returns>
        public static int GetTipo(int idAtividade)
        {
            // Reads only the Tipo column for the given activity id.
            return InovarDal.IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, int>(x => x.Tipo, z => z.Id == idAtividade);
        }

        /// <summary>
        /// Obtem os nomes dos tipos de atividade do ano letivo
        /// </summary>
        public static Dictionary<int, string> GetNomesTipos(IDbConnection db, int anoLetivo)
        {
            // Reads every type row of the year, active or not, unlike tiposReservados in GetAll.
            // Grouping by Tipo keeps a repeated type from breaking ToDictionary, and the first
            // row's Nome is kept.
            return db.Select<InovarDal.IdentOrmModel.AtividadeExtraConfigTipo>(x => x.AnoLetivo == anoLetivo).GroupBy(x => x.Tipo).ToDictionary(x => x.Key, z => z.First().Nome);
        }

        /// <summary>
        /// Obtem a escolha única de horário de uma atividade
        /// </summary>
        public static bool GetEscolhaUnicaHorario(int idAtividade)
        {
            // Reads only the EscolhaUnicaHorario column for the given activity id.
            return InovarDal.IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, bool>(x => x.EscolhaUnicaHorario, z => z.Id == idAtividade);
        }

        /// <summary>
        /// Obtem o ano letivo de uma atividade
        /// </summary>
        public static int GetAnoLetivo(int idAtividade)
        {
            // Reads only the AnoLetivo column for the given activity id.
            return InovarDal.IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, int>(x => x.AnoLetivo, z => z.Id == idAtividade);
        }

        /// <summary>
        /// Monta a string final para os utilizadores
        /// </summary>
        /// <param name="user">Utilizador</param>
        /// <param name="ip">Ip</param>
        /// <returns></returns>
        public static string GetUser(string user, string ip)
        {
            // Combines user and ip through UtilService.BuildBySubSonic with 250 as its third
            // argument. Save passes the result to its own db.Save and to the SaveAll calls in its
            // helpers.
            return UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
