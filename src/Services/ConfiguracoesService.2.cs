/*
 * Reads and writes the extra-activity configuration for a school year: general settings, activity
 * types with their limits, enrolment periods and per-period activity exceptions. GetConfig is the
 * entry point for reading; if a year has no configuration yet, it seeds one and persists it before
 * building the returned model, so a read can also write. SaveConfig and SaveExcecao take a user
 * string from GetUser and write inside a transaction, turning any exception into an error Result.
 * The private From*Model helpers map client models onto database entities. CheckLimiteTipo reuses
 * GetConfig to check a student's per-type limit.
 */
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.Responses;
using InovarDal;
using galnevex.Services.AtividadesExtra.Models;
using ServiceStack.OrmLite;
using System.Data;
using InovarDal.IdentOrmModel;
using static InovarDal.IdentDataConnection;
using InovarServices.EnsinoBasico;
using InovarMais.Core.Common;
using AtividadeExtraConfigTipo = InovarDal.IdentOrmModel.AtividadeExtraConfigTipo;
using AtividadeExtraConfigPeriodo = InovarDal.IdentOrmModel.AtividadeExtraConfigPeriodo;
using AtividadeExtraConfigHorario = InovarDal.IdentOrmModel.AtividadeExtraConfigHorario;
using AtividadeExtraAnoEscolar = InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ConfiguracoesService
    {

        /// <summary>
        /// Always returns a populated model for anoLetivo; a missing year is first created and
        /// saved, then everything is re-read from the database so the model reflects stored rows.
        /// </summary>
        public static Result<AtividadeExtraConfigGeralModel> GetConfig(int anoLetivo)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {

                // A null here means this year has never been configured, which triggers the
                // seeding branch below.
                var config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);

                var tipos = new List<AtividadeExtraConfigTipo>();

                var periodos = new List<AtividadeExtraConfigPeriodo>();

                var configModel = new AtividadeExtraConfigGeralModel();

                if (config == null)
                {
                    // Loads every general config row and picks the highest AnoLetivo in memory, so
                    // asking for 2025 when only 2023 and 2024 exist copies 2024's settings.
                    var lastConfig = db.Select<AtividadeExtraConfigGeral>().OrderByDescending(x => x.AnoLetivo).FirstOrDefault();
                    //verificamos o ultimoAnoLetivo; se encontramos uma configuração
                    //criamos uma nova configuração com os mesmos dados 
                    if (lastConfig == null)
                    {
                        // Nothing has ever been configured, so start with zero minute limits and
                        // two default types.
                        config = new AtividadeExtraConfigGeral()
                        {
                            AnoLetivo = anoLetivo,
                            NumMinutosEditaSumario = 0,
                            NumMinutosEscritaSumario = 0,
                            NumMinutosEscritaAntecipadaSumario = 0,
                            NumMinutosMarcacaoFaltas = 0
                        };
                        tipos = new List<AtividadeExtraConfigTipo>()
                        {
                            new AtividadeExtraConfigTipo()
                            {
                                AnoLetivo = anoLetivo,
                                Nome = "Extracurricular",
                                MaxAtividades = 5,
                                ApenasPercursos = false,
                                Tipo = (int)AtividadeExtraTipo.Extracurricular
                            },
                            new AtividadeExtraConfigTipo()
                            {
                                AnoLetivo = anoLetivo,
                                Nome = "Circum-Escolar (ACE)",
                                MaxAtividades = 5,
                                ApenasPercursos = true,
                                Tipo = (int)AtividadeExtraTipo.CircumEscolar
                            }
                        };
                    }
                    else { //existe uma configuração anterior, vamos buscar os dados
                        // Copies the previous year's general settings into a new row for the
                        // requested year; periods are not copied, so a seeded year starts with
                        // none.
                        config = new AtividadeExtraConfigGeral() { 
                            AnoLetivo = anoLetivo,
                            Faturacao = lastConfig.Faturacao,
                            PermiteListaEspera = lastConfig.PermiteListaEspera,
                            NumMinutosEscritaSumario = lastConfig.NumMinutosEscritaSumario,
                            NumMinutosEscritaAntecipadaSumario = lastConfig.NumMinutosEscritaAntecipadaSumario,
                            NumMinutosEditaSumario = lastConfig.NumMinutosEditaSumario,
                            NumMinutosMarcacaoFaltas = lastConfig.NumMinutosMarcacaoFaltas
                        };
                        // Types are taken from the most recent year that has any types, which may
                        // be a different year from lastConfig; if no types exist at all, this is
                        // null and the empty list is kept.
                        var lastTipos = db.Select<AtividadeExtraConfigTipo>().GroupBy(x => x.AnoLetivo).OrderByDescending(g => g.Key).FirstOrDefault();
                        tipos = lastTipos?.Select(t => new AtividadeExtraConfigTipo()
                        {
                            AnoLetivo = anoLetivo,
                            Nome = t.Nome,
                            MaxAtividades = t.MaxAtividades,
                            ApenasPercursos = t.ApenasPercursos,
                            Tipo = t.Tipo

                        }).ToList() ?? tipos;
                    }

                    // Types are saved before the general config row; both belong only to the
                    // seeding branch, so an already existing year is never rewritten here.
                    foreach (var tipo in tipos) { 
                        db.Save(tipo);
                    }

                    db.Save(config);
                }
                // Re-reads after the possible insert so config.Id holds the database-assigned key
                // rather than the in-memory default.
                config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);

                tipos = db.Select<AtividadeExtraConfigTipo>(x => x.AnoLetivo == anoLetivo);

                periodos = db.SelectParam<AtividadeExtraConfigPeriodo>(x => x.AnoLetivo == anoLetivo);

                configModel.Id = config.Id;
                configModel.AnoLetivo = config.AnoLetivo;
                configModel.Faturacao = config.Faturacao;
                configModel.ListaEspera = config.PermiteListaEspera;
                configModel.SumarioFaltas = new AtividadeExtraConfigSumarioFaltas()
                {
                    NumMinutosEscritaSumario = config.NumMinutosEscritaSumario,
                    NumMinutosEscritaAntecipadaSumario = config.NumMinutosEscritaAntecipadaSumario,
                    NumMinutosEditaSumario = config.NumMinutosEditaSumario,
                    NumMinutosMarcacaoFaltas = config.NumMinutosMarcacaoFaltas
                };
                // Maps database entities to the Models types the callers expect; an empty type or
                // period list gives an empty list, not null.
                configModel.Tipos = tipos
                                        .Select(t => new Models.AtividadeExtraConfigTipo()
                                        {
                                            Id = t.Id,
                                            Nome = t.Nome,
                                            AnoLetivo = t.AnoLetivo,
                                            MaxAtividades = t.MaxAtividades,
                                            ApenasPercursos = t.ApenasPercursos,
                                            Tipo = t.Tipo
                                        })
                                        .ToList();
                configModel.Periodos = periodos
                                        .Select(p => new Models.AtividadeExtraConfigPeriodo()
                                        {
                                            Id = p.Id,
                                            AnoLetivo = p.AnoLetivo,
                                            Inicio = p.Inicio,
                                            Fim = p.Fim,
                                            DisponivelPercursos = p.DisponivelPercursos
                                        })
                                        .ToList();

                return Result<AtividadeExtraConfigGeralModel>.FromOk(configModel);

            }
        }

        /// <summary>
        /// Saves periods, then types, then the general row for config.AnoLetivo in one transaction;
        /// nothing is committed if any step throws.
        /// </summary>
        public static Result SaveConfig(AtividadeExtraConfigGeralModel config, string user, string ip)
        {
            // The user string built here is passed to every Save call below.
            var currentUser = GetUser(user, ip);

            try
            {
                using (IDbConnection db = DBFactory.OpenDbConnection())
                using (var trans = db.OpenTransaction())
                {
                   
                    // This lookup result is replaced by FromConfigModel further down, so the saved
                    // row's key comes from config.Id.
                    var configEntity = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == config.AnoLetivo);

                    AtividadeExtraConfigPeriodo periodo = null;
                    foreach (var p in config.Periodos)
                    {
                        // Only positive Ids are looked up; a period with Id 0 is built fresh from
                        // the model and saved without an existing key.
                        if (p.Id > 0)
                            periodo = db.GetById<AtividadeExtraConfigPeriodo>(p.Id);
                        if (periodo == null)
                        {
                            periodo = new AtividadeExtraConfigPeriodo();
                        }
                        // The entity saved is always rebuilt from the model, with AnoLetivo forced
                        // to the year being saved rather than taken from the period model.
                        periodo = FromPeriodoModel(p, config.AnoLetivo);
                        db.Save(periodo, currentUser);
                    }
                    foreach (var tipo in config.Tipos)
                    {
                        // Unlike periods, every type Id is looked up, including 0; the saved
                        // entity is still rebuilt from the model afterwards.
                        var tipoEntity = db.GetById<AtividadeExtraConfigTipo>(tipo.Id);
                        if (tipoEntity == null)
                        {
                            tipoEntity = new AtividadeExtraConfigTipo();
                        }

                        tipoEntity = FromTipoModel(tipo, config.AnoLetivo);
                        db.Save(tipoEntity, currentUser);
                    }
                    configEntity = FromConfigModel(config);
                    db.Save(configEntity, currentUser);

                    // Commit happens only after all three groups are saved; an exception skips it
                    // and the catch returns the message as an error.
                    trans.Commit();
                    return Result.FromOk();
                }

            }
            catch (System.Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Deletes one period by key without opening a connection here; a failure becomes an error
        /// Result instead of throwing.
        /// </summary>
        public static Result RemoverPeriodo(int idPeriodo)
        {

            try
            {
                DBFactory.DeleteByIdParam<AtividadeExtraConfigPeriodo>(idPeriodo);

                return Result.FromOk();

            }
            catch (System.Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Returns the ids of activities listed as exceptions for the given period; a period with
        /// no rows gives an empty IdsAtividades list.
        /// </summary>
        public static Result<AtividadeExtraPeriodoExcecaoModel> GetExcecao(int periodo)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {                

                var respPeriodo = db.SelectParam<AtividadeExtraPeriodoExcecao>(x => x.IdPeriodo == periodo);

                var excecao = new AtividadeExtraPeriodoExcecaoModel() { 
                    IdPeriodo = periodo,
                    IdsAtividades = respPeriodo.Select(x => x.IdAtividade).ToList()
                };              

                return Result<AtividadeExtraPeriodoExcecaoModel>.FromOk(excecao);

            }
        }

        /// <summary>
        /// Makes the stored exceptions for excecao.IdPeriodo match IdsAtividades by deleting and
        /// inserting only the differences, inside one transaction.
        /// </summary>
        public static Result SaveExcecao(AtividadeExtraPeriodoExcecaoModel excecao, string user, string ip)
        {
            string currentUser = GetUser(user, ip);
            try
            {
                // A null list is treated as "no exceptions", so every existing row for the period
                // is deleted.
                if(excecao.IdsAtividades == null) excecao.IdsAtividades = new List<int>();

                using (IDbConnection db = DBFactory.OpenDbConnection())
                using (var trans = db.OpenTransaction())
                {

                    // Copied into a local so the query expressions capture a plain int.
                    int idP = excecao.IdPeriodo;
                    var doPeriodo = db.SelectParam<AtividadeExtraPeriodoExcecao>(x => x.IdPeriodo == idP);

                    // Example: stored activities {1,2,3} and requested {2,4} give excluir = rows
                    // for 1 and 3 and inserir = {4}; 2 is left untouched.
                    var excluir = doPeriodo.FindAll(x => !excecao.IdsAtividades.Any(z => x.IdAtividade == z));
                    // inserir is lazy and is re-evaluated by Any and Select, both before any
                    // insert runs, so the result is the same each time.
                    var inserir = excecao.IdsAtividades.Where(x => !doPeriodo.Any(z => x == z.IdAtividade));

                    if (excluir.Any()) db.DeleteAll(excluir);
                    if (inserir.Any())
                    {
                        var paraInserir = inserir.Select(x => new AtividadeExtraPeriodoExcecao() { IdAtividade = x, IdPeriodo = idP});
                        // New rows carry only the activity and period ids; duplicates in the
                        // requested list are inserted more than once.
                        db.InsertAll(paraInserir, currentUser);  
                    } 

                    trans.Commit();
                    return Result.FromOk();
                }


            }
            catch (System.Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }

        #region GestãoPrivada

        /// <summary>
        /// Returns null for year 0, a model with default values when the year has no config, and
        /// otherwise the four minute limits from that year's row; unlike GetConfig it never creates
        /// a configuration.
        /// </summary>
        public static AtividadeExtraConfigSumarioFaltas GetLimitesSumarioFaltas(int anoLetivo)
        {
            if (anoLetivo == 0) return null;
            var model = new AtividadeExtraConfigSumarioFaltas();
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);
                if (config == null) return model;
                model = new AtividadeExtraConfigSumarioFaltas
                {
                    NumMinutosEscritaAntecipadaSumario = config.NumMinutosEscritaAntecipadaSumario,
                    NumMinutosEscritaSumario = config.NumMinutosEscritaSumario,
                    NumMinutosEditaSumario = config.NumMinutosEditaSumario,
                    NumMinutosMarcacaoFaltas = config.NumMinutosMarcacaoFaltas
                };
                return model;
            }
        }

        /// <summary>
        /// Builds the user string that the save methods pass to every write; the same user and ip
        /// always give the same call.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        #endregion

        #region Métodos que convertem MODELO para BASEDADOS

        /// <summary>
        /// A null model gives an empty entity; otherwise SumarioFaltas must be set, since its
        /// fields are read directly.
        /// </summary>
        private static AtividadeExtraConfigGeral FromConfigModel(AtividadeExtraConfigGeralModel model)
        {
            if (model == null) return new AtividadeExtraConfigGeral();

            var limites = model.SumarioFaltas;

            return new AtividadeExtraConfigGeral()
            {
                Id = model.Id,
                Faturacao = model.Faturacao,
                PermiteListaEspera = model.ListaEspera,
                AnoLetivo = model.AnoLetivo ,
                NumMinutosEscritaSumario = limites.NumMinutosEscritaSumario,
                NumMinutosEscritaAntecipadaSumario = limites.NumMinutosEscritaAntecipadaSumario,
                NumMinutosEditaSumario = limites.NumMinutosEditaSumario,
                NumMinutosMarcacaoFaltas = limites.NumMinutosMarcacaoFaltas,
            };
        }

        /// <summary>
        /// The year comes from the caller, not the model, so every period saved by SaveConfig
        /// belongs to the configuration's year.
        /// </summary>
        private static AtividadeExtraConfigPeriodo FromPeriodoModel(Models.AtividadeExtraConfigPeriodo model, int anoLetivo)
        {
            if (model == null) return new AtividadeExtraConfigPeriodo();

            return new AtividadeExtraConfigPeriodo()
            {
                Id = model.Id,
                AnoLetivo = anoLetivo,
                Inicio = model.Inicio,
                Fim = model.Fim,
                DisponivelPercursos = model.DisponivelPercursos
            };
        }

        /// <summary>
        /// Same mapping rule as periods: Id is kept from the model and AnoLetivo is taken from the
        /// caller.
        /// </summary>
        private static AtividadeExtraConfigTipo FromTipoModel(Models.AtividadeExtraConfigTipo model, int anoLetivo)
        {
            if (model == null) return new AtividadeExtraConfigTipo();

            return new AtividadeExtraConfigTipo()
            {
                Id = model.Id,
                AnoLetivo = anoLetivo,
                Nome = model.Nome,
                MaxAtividades = model.MaxAtividades,
                ApenasPercursos = model.ApenasPercursos,
                Tipo = model.Tipo,
            };
        }

        /// <summary>
        /// An empty or null schedule writes nothing; otherwise each entry is tied to idAtividade,
        /// keeping its Id so existing rows can be matched.
        /// </summary>
        private static void SaveHorario(IDbConnection db, int idAtividade, List<Models.AtividadeExtraConfigHorario> horario, string userIp)
        {
            if (horario == null || !horario.Any()) return;
            var horas = horario.Select(x => new AtividadeExtraConfigHorario()
            {
                Id = x.Id,
                DiaSemana = x.DiaSemana,
                HoraFim = x.HoraFim,
                HoraInicio = x.HoraInicio,
                IdAtividade = idAtividade,
            });

            // horas is a lazy projection and is only enumerated here by SaveAll.
            db.SaveAll(horas, userIp);
        }

        /// <summary>
        /// Links school years to an activity; an empty or null list writes nothing.
        /// </summary>
        private static void SaveAnos(IDbConnection db, int idAtividade, List<Models.AtividadeExtraAnoEscolar> anos, string userIp)
        {
            if (anos == null || !anos.Any()) return;
            // Id is forced to 0 on every row, so entries are always written as new links, never
            // matched to existing ones.
            var anosModel = anos.Select(x => new AtividadeExtraAnoEscolar()
            {
                Id = 0,
                IdAno = x.IdAno,
                IdAtividade = idAtividade,
            });

            db.SaveAll(anosModel, userIp);
        }

        #endregion

        #region Métodos auxiliares

        /// <summary>
        /// Returns true when the student already holds the maximum number of activities of this
        /// activity's type in its school year, not counting this activity itself.
        /// </summary>
        public static bool CheckLimiteTipo(int idAluno, int idAtividade)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var atividade = db.GetById<AtividadeExtra>(idAtividade);
                // Goes through GetConfig, so checking a year with no configuration also creates
                // one for it.
                var config = ConfiguracoesService.GetConfig(atividade.AnoLetivo).Value;

                // Looks up the type limit by comparing the activity's Tipo with each configured
                // type's Tipo value.
                var limite = config.Tipos.Where(x => x.Tipo == atividade.Tipo).FirstOrDefault();
                //vamos contar as atividades em que o aluno está nesse tipo;
                var join = new JoinSqlBuilder<AtividadeExtraAluno, AtividadeExtra>()
                        .Join<AtividadeExtraAluno, AtividadeExtra>(x => x.IdAtividade, y => y.Id)
                        .Where<AtividadeExtraAluno>(aea => aea.IdAluno == idAluno && aea.Cancelada == false && aea.DataFim == null)
                        .And<AtividadeExtra>(ae => ae.Tipo == atividade.Tipo && ae.AnoLetivo == atividade.AnoLetivo && ae.Id != atividade.Id)
                        .SelectCount<AtividadeExtraAluno>(x => x.Id);

                // Example: MaxAtividades 5 with 5 other active enrolments gives 5 >= 5, so true;
                // with 4 it gives false.
                return db.SqlScalar<int>(join.ToSql(), join) >= limite.MaxAtividades;
            }

            
        }
        #endregion
    }
}
