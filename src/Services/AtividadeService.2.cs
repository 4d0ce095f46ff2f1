/*
 * Reads and writes extra activities, each with its schedule slots, school years and assigned
 * staff, through OrmLite connections from DBFactory. Read methods load the activity rows and their
 * child rows and hand them to ToModels, which builds the API models and adds enrolment and
 * waiting-list totals from AlunosService plus display names from UtilService. Save writes the
 * activity row first and then syncs each child table against the submitted lists, all in one
 * transaction. Delete removes the activity and its dependent rows together, while
 * PodeApagarAtividade is the separate check for percurso links or enrolled students.
 */
using InovarDal;
using InovarDal.DALIDENT;
using static InovarDal.IdentDataConnection;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarMais.Core.Extensions.Collections;
using InovarServices.EnsinoBasico;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public partial class AtividadeService
    {
        /// <summary>
        /// Holds per-activity counters keyed by IdAtividade: total, cancelled, waiting-list and
        /// active enrolments.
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
        /// Returns every activity of the given school year, or only the percurso types when
        /// isPercursos is set, built through ToModel without staff, so Tecnicos comes back empty.
        /// </summary>
        public static Result<List<AtividadeExtra>> GetAtividades(int anoLetivo, bool isPercursos)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                List<InovarDal.IdentOrmModel.AtividadeExtra> ativs = null;
                ativs = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo);
                if (ativs == null)
                    return Result<List<AtividadeExtra>>.FromError("Atividades não encontradas");

                List<AtividadeExtra> models = new List<AtividadeExtra>();
                //Buscar as configs gerais
                var confGerais = ConfiguracoesService.GetConfig(anoLetivo);
                if (isPercursos)
                {
                    // Keeps the type codes that the general configuration flags as
                    // ApenasPercursos; activities of any other type are dropped from the list.
                    List<int> tiposPercursos = confGerais.Value.Tipos.Where(x => x.ApenasPercursos).Select(x => x.Tipo).ToList();
                    ativs = ativs.Where(x => tiposPercursos.Contains(x.Tipo)).ToList();
                }

                // Each activity costs two child queries, plus the totals lookups that ToModel runs
                // through ToModels, so the cost grows with the number of activities in the year.
                foreach (var ativ in ativs)
                {
                    var anos = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == ativ.Id);
                    var horarios = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == ativ.Id);
                    var atividade = ToModel<AtividadeExtra>(ativ, null, horarios, anos);
                    models.Add(atividade);
                }
                if (models == null)
                    return Result<List<AtividadeExtra>>.FromError("");

                return Result<List<AtividadeExtra>>.FromOk(models);
            }
        }

        /// <summary>
        /// Maps each professor to an id/name pair using PK_Professor and NomeReduzido from the list
        /// DaListaProfessores returns for the arguments shown.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetProfessores()
        {
            List<InovarServices.DALDTOs.DTOProfessores> profs = new InovarServices.EnsinoBasico.ProfessorService().DaListaProfessores(1, true);
            return Result<List<NamedItem<int>>>.FromOk(profs.Select(x => new NamedItem<int>(x.PK_Professor, x.NomeReduzido)).ToList());
        }

        /// <summary>
        /// Builds the school-year choices from the years whose level is in use that school year,
        /// skipping levels 47 and 999.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetAnos(int anoLetivo)
        {
            var toReturn = new List<NamedItem<int>>();
            var anos = InovarServices.EnsinoBasico.FiltrarDocenteService.GetAnosComNivelEmUso(anoLetivo);
            foreach (var ano in anos)
            {
                if (ano.IdNivel.IsIn(new int[]{ 47, 999 })) continue; //Indiferenciados 
                string nome = "";
                // Years of level 46 get a "Prof - " prefix; for example Ano "5" at that level
                // becomes "Prof - 5", while other levels show the bare Ano.
                if (ano.IdNivel == 46) nome = "Prof - ";
                nome += ano.Ano;

                toReturn.Add(new NamedItem<int>(ano.IdAno, nome));
            }
            return Result<List<NamedItem<int>>>.FromOk(toReturn);
        }

        /// <summary>
        /// A null or empty id list gives an empty successful result without touching
        /// GetByIds_Internal.
        /// </summary>
        public static Result<List<AtividadeExtraSimples>> GetByIds(List<int> ids)
        {
            if (ids == null || !ids.Any())
                return Result<List<AtividadeExtraSimples>>.FromOk(new List<AtividadeExtraSimples>());

            return Result<List<AtividadeExtraSimples>>.FromOk(GetByIds_Internal(ids));
        }

        /// <summary>
        /// Looks up a single name through HashNomeAtividades, with "" as the fallback passed to Try
        /// when the id is not among the results.
        /// </summary>
        public static string GetNomeAtividade(int id)
        {
            return HashNomeAtividades(new List<int>{ id }).Try(id, "");
        }

        /// <summary>
        /// Grouping by Id before ToDictionary keeps the first name when the same id comes back more
        /// than once, instead of ToDictionary throwing on a duplicate key.
        /// </summary>
        internal static Dictionary<int, string> HashNomeAtividades(List<int> ids)
        {
            var atividades = GetByIds_Internal(ids);
            return atividades.GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, z => z.First().Nome);
        }

        /// <summary>
        /// Loads one activity with its schedule, staff and years inside one connection; the child
        /// queries run even when the activity is missing, and the null check only follows after the
        /// connection is closed.
        /// </summary>
        public static Result<AtividadeExtra> GetById(int id)
        {
            InovarDal.IdentOrmModel.AtividadeExtra ativ = null;
            List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horario = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();
            List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            {
                ativ = dbIdent.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(id);

                horario = dbIdent.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == id);
                profs = dbIdent.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == id);
                anos = dbIdent.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == id);
            }

            if (ativ == null)
                return Result<AtividadeExtra>.FromError("Atividade não encontrada");

            // Unlike GetAtividades, staff rows are passed here, so the model's Tecnicos list is
            // filled in.
            var model = ToModel<AtividadeExtra>(ativ, profs, horario, anos);
            
            return Result<AtividadeExtra>.FromOk(model);
        }

        /// <summary>
        /// Lists the staff of one activity with their display names; an activity with no staff
        /// gives an error result rather than an empty list.
        /// </summary>
        public static Result<List<AtividadeExtraTecnico>> GetProfessoresAtividade(int idAtividade)
        {
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            {
                var profs = dbIdent.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                if (profs == null || !profs.Any())
                    return Result<List<AtividadeExtraTecnico>>.FromError("Não foram encontrados professores para a atividade.");

                var models = new List<AtividadeExtraTecnico>();
                // Names are resolved in one batch for all staff ids, and a professor missing from
                // the map gets an empty name.
                var hashNomesProfs = UtilService.HashNomesProfessores(profs.Select(x => x.IdProfessor), true);
                foreach (var p in profs)
                {
                    var bd = new AtividadeExtraTecnico();
                    bd.Id = p.Id;
                    bd.IdProfessor = p.IdProfessor;
                    bd.Nome = hashNomesProfs.Try(p.IdProfessor, "");
                    models.Add(bd);
                }

                return Result<List<AtividadeExtraTecnico>>.FromOk(models);
            }
        }

        /// <summary>
        /// Same mapping as GetProfessoresAtividade, but no staff gives an empty list instead of an
        /// error, for internal callers that treat that as a normal case.
        /// </summary>
        internal static List<AtividadeExtraTecnico> GetProfessoresAtividade_Internal(int idAtividade)
        {
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            {
                var profs = dbIdent.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                if (profs == null || !profs.Any())
                    return new List<AtividadeExtraTecnico>();

                var models = new List<AtividadeExtraTecnico>();
                var hashNomesProfs = UtilService.HashNomesProfessores(profs.Select(x => x.IdProfessor), true);
                foreach (var p in profs)
                {
                    var bd = new AtividadeExtraTecnico();
                    bd.Id = p.Id;
                    bd.IdProfessor = p.IdProfessor;
                    bd.Nome = hashNomesProfs.Try(p.IdProfessor, "");
                    models.Add(bd);
                }
                return models;
            }
        }

        /// <summary>
        /// Finds the activities of a school year that the given professor is linked to, by joining
        /// activities to their staff rows and returning only Id and Nome.
        /// </summary>
        public static Result<List<AtividadeExtraSimples>> GetAtividadesProfessor(int idProfessor, int anoLetivo)
        {
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            {
                var exp = new JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtra>()
                    .Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => new { x.Id, x.Nome })
                    .Join<InovarDal.IdentOrmModel.AtividadeExtra, InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.Id, z => z.IdAtividade)
                    .Where<InovarDal.IdentOrmModel.AtividadeExtra>(x => x.AnoLetivo == anoLetivo) 
                    .And<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdProfessor == idProfessor); 

                // The generated SQL is run directly, and its Id and Nome columns are mapped onto
                // AtividadeExtraSimples; no rows gives an error result.
                var atividades = dbIdent.SqlList<AtividadeExtraSimples>(exp.ToSql());

                if (atividades == null || !atividades.Any())
                    return Result<List<AtividadeExtraSimples>>.FromError("Não foram encontradas atividades para o professor.");

                return Result<List<AtividadeExtraSimples>>.FromOk(atividades);
            }
        }

        /// <summary>
        /// Wraps one activity in a list so that single and batch loads share ToModels; the row must
        /// be non-null, since ToModels reads its Id to fetch totals.
        /// </summary>
        internal static T ToModel<T>(InovarDal.IdentOrmModel.AtividadeExtra ativ, List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs, List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horarios, List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos) where T : Models.AtividadeExtra, new()
        {
            List<T> atividades = ToModels<T>(new List<InovarDal.IdentOrmModel.AtividadeExtra> { ativ }, profs, horarios, anos); 
            return atividades.FirstOrDefault();
        }

        /// <summary>
        /// Builds models for a batch of activities: the child rows are grouped by IdAtividade into
        /// lookups, and the totals and name maps are fetched once for all ids, so each activity is
        /// then filled from memory.
        /// </summary>
        internal static List<T> ToModels<T>(List<InovarDal.IdentOrmModel.AtividadeExtra> ativs, List<InovarDal.IdentOrmModel.AtividadeExtraTecnico> profs, List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario> horarios, List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar> anos) where T : Models.AtividadeExtra, new()
        {
            List<T> toReturn = new List<T>();
            if (ativs == null || !ativs.Any())
                return toReturn;

            // Null child lists become empty lists, so the lookups below give empty sequences
            // rather than failing.
            if (profs == null) profs = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();
            if (horarios == null) horarios = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            if (anos == null) anos = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();
            var lookupProfs = profs.ToLookup(x => x.IdAtividade);
            var lookupHorarios = horarios.ToLookup(x => x.IdAtividade);
            var lookupAnos = anos.ToLookup(x => x.IdAtividade);
            var idsAtividades = ativs.Select(x => x.Id).Distinct().ToList();
            // Both totals maps can lack an activity id; the model initializer below then uses 0
            // for it.
            var totalAlunosPorAtividade = AlunosService.GetTotalAlunosAtividades(idsAtividades);
            var totalListaEsperaPorAtividade = AlunosService.GetTotalListaEsperaAtividades(idsAtividades);
            
            // Names come from sets of distinct ids, so an id shared by several activities is only
            // looked up once.
            var hashProfs = UtilService.HashNomesProfessores(profs.Select(x => x.IdProfessor).Distinct());
            var hashAnos = UtilService.HashNomeAnoEscolar(anos.Select(x => x.IdAno).Distinct());

            foreach (var ativ in ativs)
            {
                // A lookup returns an empty sequence for an activity with no child rows, so
                // Horario, Tecnicos and Anos are empty lists, never null. The child models built
                // here carry no row Id.
                var model = new T {
                    AnoLetivo = ativ.AnoLetivo,
                    Descricao = ativ.Descricao,
                    Id = ativ.Id,
                    MaxInscricoes = ativ.MaxInscricoes,
                    MinInscricoes = ativ.MinInscricoes,
                    Nome = ativ.Nome,
                    Propina = ativ.Propina,
                    Tipo = ativ.Tipo,
                    TotalInscricoes = totalAlunosPorAtividade.ContainsKey(ativ.Id) ? totalAlunosPorAtividade[ativ.Id] : 0,
                    TotalListaEspera = totalListaEsperaPorAtividade.ContainsKey(ativ.Id) ? totalListaEsperaPorAtividade[ativ.Id] : 0,
                    Horario = lookupHorarios[ativ.Id].Select(x => new AtividadeExtraConfigHorario { DiaSemana = x.DiaSemana, HoraInicio = x.HoraInicio, HoraFim = x.HoraFim }).ToList(), 
                    Tecnicos = lookupProfs[ativ.Id].Select(x => new AtividadeExtraTecnico { IdProfessor = x.IdProfessor, Nome = hashProfs.Try(x.IdProfessor, "")}).ToList(), 
                    Anos = lookupAnos[ativ.Id].Select(x => new AtividadeExtraAnoEscolar { IdAno = x.IdAno, Nome = hashAnos.ContainsKey(x.IdAno) ? InovarServices.NomeAnoEscolarService.GetNomeAnoAbreviadoTurma(x.IdAno, ativ.AnoLetivo, hashAnos[x.IdAno]) : "" }).ToList()
                };
                toReturn.Add(model);
            }
            return toReturn;
            
        }

        /// <summary>
        /// Inserts or updates an activity and syncs its schedule, years and staff in one
        /// transaction; any exception is returned as an error result with its message.
        /// </summary>
        public static Result Save(AtividadeExtra model, string user, string ip)
        {
            // The combined user/ip value is handed to every Save and SaveAll call below.
            string userIp = GetUser(user, ip);

            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            using (IDbTransaction transaction = dbIdent.OpenTransaction())
            {
                try
                {
                    InovarDal.IdentOrmModel.AtividadeExtra bd = null;
                    // An Id of 0 or less, or an Id with no row, leads to a new activity row.
                    if (model.Id > 0) bd = dbIdent.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(model.Id);
                    if (bd == null)
                        bd = new InovarDal.IdentOrmModel.AtividadeExtra();

                    bd.AnoLetivo = model.AnoLetivo;
                    bd.Descricao = model.Descricao;
                    bd.MaxInscricoes = model.MaxInscricoes;
                    bd.MinInscricoes = model.MinInscricoes;
                    bd.Nome = model.Nome;
                    bd.Propina = model.Propina;
                    bd.Tipo = model.Tipo;

                    // The child tables below use bd.Id after this call, so for a new activity they
                    // rely on Save having set the generated id on bd.
                    dbIdent.Save(bd, userIp);

                    SaveHorario(dbIdent, bd.Id, model.Horario, userIp);
                    SaveAnos(dbIdent, bd.Id, model.Anos, userIp);
                    SaveProfessores(dbIdent, bd.Id, model.Tecnicos, userIp);
                    
                    // If any step throws, Commit is never reached, so none of the row changes made
                    // inside the transaction are committed.
                    transaction.Commit();
                    return Result.FromOk();
                }
                catch (Exception ex)
                {
                    return Result.FromError(ex.Message);
                }
            }
        }

        /// <summary>
        /// Syncs schedule rows with the submitted list: stored slots missing from it are deleted,
        /// submitted slots already stored are skipped, and only the rest are saved.
        /// </summary>
        internal static void SaveHorario(IDbConnection db, int idAtividade, List<AtividadeExtraConfigHorario> horario, string userIp)
        {
            var toSave = horario ?? new List<AtividadeExtraConfigHorario>();
            var existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>();
            // An activity id of 0 has no stored rows to compare against, so every submitted slot
            // is treated as new.
            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
            }

            if (existentes.Any())
            {
                if (!toSave.Any())
                {
                    //Eliminar todos os existentes
                    db.Delete<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
                }
                else
                {
                    //Apagar os que já não existirem na lista 
                    var aEliminar = existentes.Where(x => !toSave.Any(z => z.DiaSemana == x.DiaSemana && x.HoraInicio.GetValueOrDefault().TimeOfDay == z.HoraInicio.GetValueOrDefault().TimeOfDay && z.HoraFim.GetValueOrDefault().TimeOfDay == x.HoraFim.GetValueOrDefault().TimeOfDay));
                    // Slots match on DiaSemana and the time of day of start and end, with a null
                    // time read as midnight. For example, stored Mon 10:00-11:00 and Tue
                    // 14:00-15:00 against submitted Mon 10:00-11:00 and Wed 09:00-10:00 deletes
                    // Tue and saves only Wed. aEliminar is a lazy query that captures the variable
                    // toSave, so it has to run before toSave is reassigned below.
                    if (aEliminar.Any())
                        db.DeleteAll(aEliminar);

                    //Remover os existentes da lista de a gravar
                    toSave = toSave.FindAll(x => !existentes.Any(z => z.DiaSemana == x.DiaSemana && x.HoraInicio.GetValueOrDefault().TimeOfDay == z.HoraInicio.GetValueOrDefault().TimeOfDay && z.HoraFim.GetValueOrDefault().TimeOfDay == x.HoraFim.GetValueOrDefault().TimeOfDay));
                }
            }

            // With nothing left to add, no SaveAll call is made.
            if (!toSave.Any())
                return;

            // Each new row is tied to idAtividade and keeps the Id the caller sent; SaveAll
            // enumerates this lazy projection.
            var bds = toSave.Select(x => new InovarDal.IdentOrmModel.AtividadeExtraConfigHorario
            {
                Id = x.Id,
                DiaSemana = x.DiaSemana,
                HoraFim = x.HoraFim,
                HoraInicio = x.HoraInicio,
                IdAtividade = idAtividade
            });
            db.SaveAll(bds, userIp);
        }

        /// <summary>
        /// Same sync as SaveHorario, but rows match on IdAno alone: stored years not submitted are
        /// deleted, and only submitted years not already stored are saved.
        /// </summary>
        internal static void SaveAnos(IDbConnection db, int idAtividade, List<AtividadeExtraAnoEscolar> anos, string userIp)
        {
            var toSave = anos ?? new List<AtividadeExtraAnoEscolar>();
            var existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>();
            // With an id of 0 no rows are read, so every submitted year is saved.
            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);
            }

            if (existentes.Any())
            {
                if (!toSave.Any())
                {
                    //Eliminar todos os existentes
                    db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);
                }
                else
                {
                    //Apagar os que já não existirem na lista 
                    var aEliminar = existentes.Where(x => !toSave.Any(z => x.IdAno == z.IdAno));
                    // aEliminar is lazy and captures toSave, so it must run before toSave is
                    // reassigned.
                    if (aEliminar.Any())
                        db.DeleteAll(aEliminar);

                    //Remover os existentes da lista de a gravar
                    toSave = toSave.FindAll(x => !existentes.Any(z => x.IdAno == z.IdAno));
                }
            }

            if (!toSave.Any())
                return;

            var bds = toSave.Select(x => new InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar
            {
                Id = x.Id,
                IdAno = x.IdAno,
                IdAtividade = idAtividade
            });
            db.SaveAll(bds, userIp);
        }

        /// <summary>
        /// Same sync for staff, matched on IdProfessor alone; a professor already linked is left as
        /// it is, whatever Id the caller sends for it.
        /// </summary>
        private static void SaveProfessores(IDbConnection db, int idAtividade, List<AtividadeExtraTecnico> profs, string userIp)
        {
            var toSave = profs ?? new List<AtividadeExtraTecnico>();
            var existentes = new List<InovarDal.IdentOrmModel.AtividadeExtraTecnico>();
            if (idAtividade != 0)
            {
                existentes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
            }

            if (existentes.Any())
            {
                if (!toSave.Any())
                {
                    //Eliminar todos os existentes
                    db.Delete<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                }
                else
                {
                    //Apagar os que já não existirem na lista 
                    var aEliminar = existentes.Where(x => !toSave.Any(z => x.IdProfessor == z.IdProfessor));
                    // aEliminar is evaluated here, before toSave is reassigned, because the lazy
                    // query reads that variable.
                    if (aEliminar.Any())
                        db.DeleteAll(aEliminar);

                    //Remover os existentes da lista de a gravar
                    toSave = toSave.FindAll(x => !existentes.Any(z => x.IdProfessor == z.IdProfessor));
                }
            }

            if (!toSave.Any())
                return;

            // Only professors not already linked become new rows, each tied to idAtividade.
            var bds = toSave.Select(x => new InovarDal.IdentOrmModel.AtividadeExtraTecnico
            {
                Id = x.Id,
                IdProfessor = x.IdProfessor,
                IdAtividade = idAtividade
            });

            db.SaveAll(bds, userIp);
        }

        /// <summary>
        /// Removes the activity and all rows tied to it across the child, enrolment and
        /// percurso-link tables in one transaction; no dependency check runs here, that is
        /// PodeApagarAtividade's job.
        /// </summary>
        public static Result Delete(int idAtividade)
        {
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            using (var transaction = dbIdent.OpenTransaction())
            {
                try
                {
                    //Apaga atividade
                    dbIdent.DeleteByIdParam<InovarDal.IdentOrmModel.AtividadeExtra>(idAtividade);

                    //Apaga dados relacionados
                    dbIdent.Delete<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => x.IdAtividade == idAtividade);
                    // The child tables are cleared by IdAtividade, so this works whether or not
                    // the activity row existed.
                    dbIdent.Delete<InovarDal.IdentOrmModel.AtividadeExtraTecnico>(x => x.IdAtividade == idAtividade);
                    dbIdent.Delete<InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar>(x => x.IdAtividade == idAtividade);

                    // Enrolled-student rows for the activity are deleted along with it.
                    dbIdent.Delete<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade);

                    dbIdent.Delete<InovarDal.IdentOrmModel.AtividadeExtraPercursoAtividade>(x => x.IdAtividade == idAtividade);

                    transaction.Commit();
                    return Result.FromOk();
                }
                catch
                {
                    // Any failure gives an error with an empty message, and the uncommitted
                    // transaction is left to its disposal.
                    return Result.FromError("");
                }
            }
        }

        /// <summary>
        /// Checks whether an activity may be deleted; a percurso link is checked first, so its
        /// message is the one returned when both conditions hold.
        /// </summary>
        public static Result PodeApagarAtividade(int idAtividade)
        {
            using (IDbConnection dbIdent = DBFactory.OpenDbConnection())
            {
                //Verificar se está inserida em algum percurso
                bool emPercurso = dbIdent.Count<InovarDal.IdentOrmModel.AtividadeExtraPercursoAtividade>(x => x.IdAtividade == idAtividade) > 0;
                if (emPercurso)
                    return Result.FromError("Não pode apagar uma atividade enquanto estiver associada a um percurso.");

                // Verificar se existem alunos inscritos
                bool alunosInscritos = dbIdent.Count<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAtividade == idAtividade) > 0;
                if(alunosInscritos)
                    return Result.FromError("Não pode apagar uma atividade enquanto existirem alunos inscritos.");

                return Result.FromOk();
            }
        }

        /// <summary>
        /// Reads only the MaxInscricoes column of the activity with the given id.
        /// </summary>
        public static int GetMaxInscricoes(int idAtividade)
        {
            return IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, int>(x => x.MaxInscricoes, z => z.Id == idAtividade);
        }

        /// <summary>
        /// Reads only the AnoLetivo column of the activity with the given id.
        /// </summary>
        public static int GetAnoLetivo(int idAtividade)
        {
            return IdentDataConnection.GetScalar<InovarDal.IdentOrmModel.AtividadeExtra, int>(x => x.AnoLetivo, z => z.Id == idAtividade);
        }

        /// <summary>
        /// Combines user and ip into the single value passed to the writes in Save, using
        /// BuildBySubSonic with 250 as its third argument.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);

        }


    }

}
