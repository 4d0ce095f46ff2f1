/*
 * Reads and writes one school year's extracurricular configuration through static methods. Public
 * entry points open their own OrmLite connection, while helpers reuse the caller's IDbConnection.
 * GetConfig creates the year's general row and activity types the first time the year is
 * requested, either from built-in defaults or by copying the latest stored year, and then reads
 * everything back into one model. SaveConfig validates that model, writes periods and syncs each
 * period's type links, numbers new types, and writes the general row last. Period exceptions are
 * synced the same way, by comparing stored rows with the requested ids. CheckLimiteTipo calls
 * GetConfig, so checking a limit can also create a year's configuration.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.OrmLite;
using InovarMais.Core.Common;
using InovarDal;
using System;
using InovarServices.GLOBAL_;
using InovarServices;
using InovarMais.Core.Shared;
using AtividadeExtraConfigTipo = InovarDal.IdentOrmModel.AtividadeExtraConfigTipo;
using AtividadeExtraConfigPeriodo = InovarDal.IdentOrmModel.AtividadeExtraConfigPeriodo;
using AtividadeExtraConfigHorario = InovarDal.IdentOrmModel.AtividadeExtraConfigHorario;
using AtividadeExtraAnoEscolar = InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ConfiguracoesService
    {
        /// <summary>
        /// Returns the full configuration for anoLetivo. It can insert rows first, so a read of a
        /// year that has never been requested has the side effect of creating that year's
        /// configuration.
        /// </summary>
        public static Result<AtividadeExtraConfigGeralModel> GetConfig(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // A missing row for the year is the only trigger for the creation branch below;
                // existing years go straight to the reads that follow it.
                var config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);

                var tipos = new List<AtividadeExtraConfigTipo>();
                var periodos = new List<AtividadeExtraConfigPeriodo>();

                var model = new AtividadeExtraConfigGeralModel();

                //serve para criar registo da tabela config
                if (config == null)
                {
                    //buscar configuração do ano letivo mais recente
                    var ultimoConfig = db.Select<AtividadeExtraConfigGeral>()
                        .OrderByDescending(x => x.AnoLetivo)
                        .FirstOrDefault();

                    // This branch is taken only when no year has a general row at all. The new
                    // year then gets all four minute limits set to zero and two hard-coded types.
                    if (ultimoConfig == null)
                    {
                        config = new AtividadeExtraConfigGeral
                        {
                            AnoLetivo = anoLetivo,
                            NumMinutosEditaSumario = 0,
                            NumMinutosEscritaSumario = 0,
                            NumMinutosEscritaAntecipadaSumario = 0,
                            NumMinutosMarcacaoFaltas = 0
                        };

                        // Both default types allow up to 5 activities. They differ in name, in
                        // their Tipo number and in ApenasPercursos, which is true only for the
                        // second type.
                        tipos = new List<AtividadeExtraConfigTipo>()
                        {
                            new AtividadeExtraConfigTipo()
                            {
                                AnoLetivo = anoLetivo,
                                Nome = "Extracurricular",
                                MaxAtividades = 5,
                                ApenasPercursos = false,
                                Ativo = true,
                                Tipo = (int)AtividadeExtraTipo.Extracurricular
                            },
                            new AtividadeExtraConfigTipo()
                            {
                                AnoLetivo = anoLetivo,
                                Nome = "Circum-Escolar (ACE)",
                                MaxAtividades = 5,
                                ApenasPercursos = true,
                                Ativo = true,
                                Tipo = (int)AtividadeExtraTipo.CircumEscolar
                            }
                        };
                    }
                    else
                    {
                        // Copies Faturacao and the four minute limits from the highest year found.
                        // No Id is set, so the object describes a new row for anoLetivo.
                        config = new AtividadeExtraConfigGeral
                        {
                            AnoLetivo = anoLetivo,
                            Faturacao = ultimoConfig.Faturacao,
                            NumMinutosEscritaSumario = ultimoConfig.NumMinutosEscritaSumario,
                            NumMinutosEscritaAntecipadaSumario = ultimoConfig.NumMinutosEscritaAntecipadaSumario,
                            NumMinutosEditaSumario = ultimoConfig.NumMinutosEditaSumario,
                            NumMinutosMarcacaoFaltas = ultimoConfig.NumMinutosMarcacaoFaltas
                        };

                        // Loads every type row, groups the rows by year and keeps the group with
                        // the highest year. This year can differ from ultimoConfig's year. For
                        // example, with general rows for 2022 and 2023 but type rows only for
                        // 2022, the 2022 types are copied. With no type rows at all, the new year
                        // has no types.
                        var tiposAnoAnterior = db.Select<AtividadeExtraConfigTipo>()
                            .GroupBy(x => x.AnoLetivo)
                            .OrderByDescending(g => g.Key)
                            .FirstOrDefault();

                        // Each copy keeps its Tipo number, so the same type keeps the same number
                        // across years. Id is left unset so that each copy becomes a separate row
                        // for the new year.
                        tipos = tiposAnoAnterior?
                            .Select(t => new AtividadeExtraConfigTipo
                            {
                                AnoLetivo = anoLetivo,
                                Nome = t.Nome,
                                MinAtividades = t.MinAtividades,
                                MaxAtividades = t.MaxAtividades,
                                ApenasPercursos = t.ApenasPercursos,
                                ListaEspera = t.ListaEspera,
                                Ativo = t.Ativo,
                                Tipo = t.Tipo,
                                OcultaTecnicos = t.OcultaTecnicos,
                                OcultaPropina = t.OcultaPropina,
                                OcultaNumInscricoes = t.OcultaNumInscricoes,
                                OcultaDescricao = t.OcultaDescricao,
                                OcultaListaEspera = t.OcultaListaEspera,
                                IdTipoAvaliacao = t.IdTipoAvaliacao,
                                RegistoAvaliacao = t.RegistoAvaliacao,
                                NaoPermiteCancelar = t.NaoPermiteCancelar,
                                EscolhaUnicaDiaHora = t.EscolhaUnicaDiaHora,
                            })
                            .ToList() ?? tipos;
                    }

                    // Types are saved before the general row, and both are saved only inside the
                    // creation branch.
                    foreach (var tipo in tipos)
                    {
                        db.Save(tipo);
                    }

                    db.Save(config);
                }

                // Re-reads from the database on both paths, so the model is always filled from
                // stored rows, including their assigned Ids.
                config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);
                tipos = db.Select<AtividadeExtraConfigTipo>(x => x.AnoLetivo == anoLetivo);
                periodos = db.SelectParam<AtividadeExtraConfigPeriodo>(x => x.AnoLetivo == anoLetivo);

                var idsPeriodos = periodos.Select(x => x.Id).ToList();
                
                // An empty period list yields an empty lookup instead of running an IN query with
                // no values. Indexing a lookup with a missing key returns an empty sequence, so
                // periods without links get an empty Tipos list.
                var tiposPorPeriodo = !idsPeriodos.Any() ? new List<AtividadeExtraPeriodoTipo>().ToLookup(x => x.IdPeriodo, z => z.Tipo) : db.SelectParam<AtividadeExtraPeriodoTipo>(x => Sql.In(x.IdPeriodo, idsPeriodos)).ToLookup(x => x.IdPeriodo, z => z.Tipo);

                model.Id = config.Id;
                model.AnoLetivo = config.AnoLetivo;
                model.Faturacao = config.Faturacao;
                model.SumarioFaltas = new AtividadeExtraConfigSumarioFaltas()
                {
                    NumMinutosEscritaSumario = config.NumMinutosEscritaSumario,
                    NumMinutosEscritaAntecipadaSumario = config.NumMinutosEscritaAntecipadaSumario,
                    NumMinutosEditaSumario = config.NumMinutosEditaSumario,
                    NumMinutosMarcacaoFaltas = config.NumMinutosMarcacaoFaltas
                };
                // Entities are mapped to the API model and ordered by their Tipo number, not by Id
                // or name.
                model.Tipos = tipos.Select(t => new Models.AtividadeExtraConfigTipo
                {
                    Id = t.Id,
                    Nome = t.Nome,
                    AnoLetivo = t.AnoLetivo,
                    MinAtividades = t.MinAtividades,
                    MaxAtividades = t.MaxAtividades,
                    ApenasPercursos = t.ApenasPercursos,
                    ListaEspera = t.ListaEspera,
                    Ativo = t.Ativo,
                    Tipo = t.Tipo,
                    OcultaTecnicos = t.OcultaTecnicos,
                    OcultaPropina = t.OcultaPropina,
                    OcultaNumInscricoes = t.OcultaNumInscricoes,
                    OcultaDescricao = t.OcultaDescricao,
                    OcultaListaEspera = t.OcultaListaEspera,
                    IdTipoAvaliacao = t.IdTipoAvaliacao,
                    RegistoAvaliacao = t.RegistoAvaliacao,
                    NaoPermiteCancelar = t.NaoPermiteCancelar,
                    EscolhaUnicaDiaHora = t.EscolhaUnicaDiaHora
                }).OrderBy(x => x.Tipo).ToList();

                // The flag from ConfigInovarAlunosManager decides whether evaluation types are
                // loaded. When it is false, TiposAvaliacao is an empty list rather than null.
                model.ColegioJalsaNo31Maio = new ConfigInovarAlunosManager(AppItem.Suporte).ColegioJalsaNo31Maio();

                model.TiposAvaliacao = (model.ColegioJalsaNo31Maio ? GetTiposAvaliacao() : new List<EscalaAvaliacaoItem>());
                
                // An empty Tipos list on a period means it has no type links; GetTiposDisponiveis
                // then offers every active type for that period.
                model.Periodos = periodos.Select(p => new Models.AtividadeExtraConfigPeriodo
                {
                    Id = p.Id,
                    AnoLetivo = p.AnoLetivo,
                    Inicio = p.Inicio,
                    Fim = p.Fim,
                    DisponivelPercursos = p.DisponivelPercursos,
                    MinAtividades = p.MinAtividades,
                    MaxAtividades = p.MaxAtividades,
                    Tipos = tiposPorPeriodo[p.Id].ToList()
                }).ToList();

                return Result<AtividadeExtraConfigGeralModel>.FromOk(model);
            }
        }

        /// <summary>
        /// Checks names and min/max before opening a connection, so an invalid model returns its
        /// message without touching the database.
        /// </summary>
        public static Result SaveConfig(AtividadeExtraConfigGeralModel config, string user, string ip)
        {
            string userIp = GetUser(user, ip);

            // A null Tipos list skips both validations.
            if (config.Tipos != null)
            {
                if (config.Tipos.Any(t => string.IsNullOrWhiteSpace(t.Nome)))
                {
                    return Result.FromError("O nome do tipo de atividade é obrigatório.");
                }
            }
            if (config.Tipos != null)
            {
                // The minimum is compared only when the maximum is positive. For example, Min 3
                // with Max 0 passes, while Min 3 with Max 2 is rejected. CheckLimiteTipo treats a
                // maximum of zero or less as no limit.
                if (config.Tipos.Any(t => t.MaxAtividades > 0 && t.MinAtividades > t.MaxAtividades))
                {
                    return Result.FromError("O mínimo de atividades de um tipo não pode ser superior ao máximo.");
                }
            }

            // Any exception from the database work below is turned into an error result with its
            // message, and nothing of the save is kept.
            try
            {
                using (var db = DBFactory.OpenDbConnection())
                using (var trans = db.OpenTransaction())
                {
                    var configExist = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == config.AnoLetivo);
                    AtividadeExtraConfigPeriodo periodoExist = null;

                    foreach (var p in config.Periodos)
                    {
                        if (p.Id > 0)
                        {
                            periodoExist = db.GetById<AtividadeExtraConfigPeriodo>(p.Id);
                        }
                        if (periodoExist == null)
                        {
                            periodoExist = new AtividadeExtraConfigPeriodo();
                        }

                        // The entity takes the period's Id from the model and its year from the
                        // request's AnoLetivo, not from the period itself.
                        periodoExist = FromPeriodoModel(p, config.AnoLetivo);
                        db.Save(periodoExist, userIp);

                        // Links are synced after the period row is written, using the Id of the
                        // saved entity.
                        SavePeriodoTipos(db, periodoExist.Id, p.Tipos, userIp);
                    }

                    // The next type number is one more than the highest Tipo stored in any year.
                    // For example, stored Tipos 1, 2 and 7 give new types 8, then 9. An empty
                    // table starts numbering at 1.
                    var proxTipo = db.Select<AtividadeExtraConfigTipo>().Select(x => x.Tipo).DefaultIfEmpty(0).Max() + 1;
                    foreach (var t in config.Tipos ?? new List<Models.AtividadeExtraConfigTipo>())
                    {
                        // A Tipo of zero or less marks a type as new. Existing types keep their
                        // number, and the model object is updated in place.
                        if (t.Tipo <= 0)
                        {
                            t.Tipo = proxTipo++;
                        }

                        // FromTipoModel trims the name, so surrounding spaces are never stored.
                        var tipoExist = FromTipoModel(t, config.AnoLetivo);
                        db.Save(tipoExist, userIp);
                    }

                    // The general row is written last, with the Id and minute limits taken from
                    // the model.
                    configExist = FromConfigModel(config);
                    db.Save(configExist, userIp);

                    trans.Commit();
                    return Result.FromOk();
                }
            }
            catch (Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Both bounds are inclusive, so a moment equal to Inicio or Fim counts as inside the
        /// period. Returns null when no period of the year contains the moment.
        /// </summary>
        public static AtividadeExtraConfigPeriodo GetPeriodoAtivo(System.Data.IDbConnection db, int anoLetivo, System.DateTime momento) =>
                db.FirstOrDefault<AtividadeExtraConfigPeriodo>(x => x.AnoLetivo == anoLetivo && x.Inicio <= momento && x.Fim >= momento);

        /// <summary>
        /// Deletes the period's type links first, then the period row, so no links are left
        /// pointing at a removed period.
        /// </summary>
        public static Result RemoverPeriodo(int idPeriodo)
        {
            try
            {
                using (var db = DBFactory.OpenDbConnection())
                {
                    db.Delete<AtividadeExtraPeriodoTipo>(x => x.IdPeriodo == idPeriodo);
                    db.DeleteByIdParam<AtividadeExtraConfigPeriodo>(idPeriodo);
                }
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Returns only the activity ids excepted for the period; the list is empty when there are
        /// none.
        /// </summary>
        public static Result<AtividadeExtraPeriodoExcecaoModel> GetExcecao(int periodo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                var excecoes = db.SelectParam<AtividadeExtraPeriodoExcecao>(x => x.IdPeriodo == periodo);

                return Result<AtividadeExtraPeriodoExcecaoModel>.FromOk(new AtividadeExtraPeriodoExcecaoModel
                {
                    IdPeriodo = periodo,
                    IdsAtividades = excecoes.Select(x => x.IdAtividade).ToList()
                });
            }
        }

        /// <summary>
        /// Treats IdsAtividades as the complete desired set for the period. A null list becomes an
        /// empty one, which removes every stored exception for that period.
        /// </summary>
        public static Result SaveExcecao(AtividadeExtraPeriodoExcecaoModel excecao, string user, string ip)
        {

            string userIp = GetUser(user, ip);

            try
            {
                if (excecao.IdsAtividades == null)
                {
                    excecao.IdsAtividades = new List<int>();
                }

                using (var db = DBFactory.OpenDbConnection())
                {
                    var idP = excecao.IdPeriodo;

                    var doPeriodo = db.SelectParam<AtividadeExtraPeriodoExcecao>(x => x.IdPeriodo == idP);

                    // Compares stored rows with the request. For example, stored {3, 5} and
                    // requested {5, 8} deletes 3, inserts 8 and leaves 5 unchanged.
                    var remover = doPeriodo.FindAll(x => !excecao.IdsAtividades.Any(z => x.IdAtividade == z));
                    // This query runs lazily but compares against doPeriodo, which was loaded
                    // before the deletes, so the deletes do not change what counts as new.
                    var adicionar = excecao.IdsAtividades.Where(x => !doPeriodo.Any(z => x == z.IdAtividade));

                    if (remover.Any())
                    {
                        db.DeleteAll(remover);
                    }
                    if (adicionar.Any())
                    {
                        var novas = adicionar.Select(x => new AtividadeExtraPeriodoExcecao
                        {
                            IdAtividade = x,
                            IdPeriodo = idP
                        });

                        db.InsertAll(novas, userIp);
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
        /// Returns null for year 0. It reads only the existing general row and, unlike GetConfig,
        /// never creates one.
        /// </summary>
        public static AtividadeExtraConfigSumarioFaltas GetLimitesSumarioFaltas(int anoLetivo)
        {
            if(anoLetivo == 0)
            {
                return null;
            }

            var sumario = new AtividadeExtraConfigSumarioFaltas();

            using (var db = DBFactory.OpenDbConnection())
            {
                var config = db.FirstOrDefault<AtividadeExtraConfigGeral>(x => x.AnoLetivo == anoLetivo);
                // A year with no general row yet has no limits: all zero.
                if (config == null) return sumario;

                return new AtividadeExtraConfigSumarioFaltas()
                {
                    NumMinutosEscritaAntecipadaSumario = config.NumMinutosEscritaAntecipadaSumario,
                    NumMinutosEscritaSumario = config.NumMinutosEscritaSumario,
                    NumMinutosEditaSumario = config.NumMinutosEditaSumario,
                    NumMinutosMarcacaoFaltas = config.NumMinutosMarcacaoFaltas
                };
            }
        }

        /// <summary>
        /// The combined string built here is the audit value passed to the Save, InsertAll and
        /// SaveAll calls in this class.
        /// </summary>
        public static string GetUser(string user, string ip) => InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);

        /// <summary>
        /// A null model yields an empty entity. For a non-null model, SumarioFaltas must be set,
        /// because all four minute limits are read from it.
        /// </summary>
        private static AtividadeExtraConfigGeral FromConfigModel(AtividadeExtraConfigGeralModel model)
        {
            if (model == null)
            {
                return new AtividadeExtraConfigGeral();
            }

            var sumario = model.SumarioFaltas;

            return new AtividadeExtraConfigGeral()
            {
                Id = model.Id,
                Faturacao = model.Faturacao,
                AnoLetivo = model.AnoLetivo,
                NumMinutosEscritaSumario = sumario.NumMinutosEscritaSumario,
                NumMinutosEscritaAntecipadaSumario = sumario.NumMinutosEscritaAntecipadaSumario,
                NumMinutosEditaSumario = sumario.NumMinutosEditaSumario,
                NumMinutosMarcacaoFaltas = sumario.NumMinutosMarcacaoFaltas
            };
        }

        /// <summary>
        /// A null model yields an empty entity. The year always comes from the parameter, so a
        /// period cannot be saved under a different year than its configuration.
        /// </summary>
        private static AtividadeExtraConfigPeriodo FromPeriodoModel(Models.AtividadeExtraConfigPeriodo model, int anoLetivo)
        {
            if (model == null)
            {
                return new AtividadeExtraConfigPeriodo();
            }

            return new AtividadeExtraConfigPeriodo()
            {
                Id = model.Id,
                AnoLetivo = anoLetivo,
                Inicio = model.Inicio,
                Fim = model.Fim,
                DisponivelPercursos = model.DisponivelPercursos,
                MinAtividades = model.MinAtividades,
                MaxAtividades = model.MaxAtividades
            };
        }

        /// <summary>
        /// Nome is trimmed here, which needs a non-null name; SaveConfig rejects blank names before
        /// this mapping is reached.
        /// </summary>
        private static AtividadeExtraConfigTipo FromTipoModel(Models.AtividadeExtraConfigTipo model, int anoLetivo)
        {
            if (model == null)
            {
                return new AtividadeExtraConfigTipo();
            }

            return new AtividadeExtraConfigTipo()
            {
                Id = model.Id,
                AnoLetivo = anoLetivo,
                Nome = model.Nome.Trim(),
                MinAtividades = model.MinAtividades,
                MaxAtividades = model.MaxAtividades,
                ApenasPercursos = model.ApenasPercursos,
                ListaEspera = model.ListaEspera,
                Ativo = model.Ativo,
                Tipo = model.Tipo,
                OcultaTecnicos = model.OcultaTecnicos,
                OcultaPropina = model.OcultaPropina,
                OcultaNumInscricoes = model.OcultaNumInscricoes,
                OcultaDescricao = model.OcultaDescricao,
                OcultaListaEspera = model.OcultaListaEspera,
                IdTipoAvaliacao = model.IdTipoAvaliacao,
                RegistoAvaliacao = model.RegistoAvaliacao,
                NaoPermiteCancelar = model.NaoPermiteCancelar,
                EscolhaUnicaDiaHora = model.EscolhaUnicaDiaHora,
            };
        }

        /// <summary>
        /// Maps the evaluation types returned by DaListaTipoAvaliacao to Id/Descricao pairs.
        /// </summary>
        private static List<EscalaAvaliacaoItem> GetTiposAvaliacao()
        {
            var tiposAvaliacao = new UtilService().DaListaTipoAvaliacao(new[] { 1, 5 })
                .Select(x => new EscalaAvaliacaoItem()
                {
                    Id = x.PK_TipoAvaliacao,
                    Descricao = x.Valor
                })
                .ToList();
            // Puts an entry with Id 0 at the head of the list, ahead of every loaded type.
            tiposAvaliacao.Insert(0, new EscalaAvaliacaoItem()
            {
                Id = 0,
                Descricao = "S/ Avaliação"
            });
            return tiposAvaliacao;
        }

        /// <summary>
        /// Makes the period's stored links match the given type numbers exactly. For example,
        /// stored {1, 2} and requested {2, 2, 3} deletes 1, reduces the request to {2, 3} with
        /// Distinct, and inserts only 3.
        /// </summary>
        private static void SavePeriodoTipos(System.Data.IDbConnection db, int idPeriodo, List<int> tipos, string userIp)
        {
            // A null list counts as empty, so every existing link of the period is deleted.
            tipos = tipos ?? new List<int>();
            var existentes = db.SelectParam<AtividadeExtraPeriodoTipo>(x => x.IdPeriodo == idPeriodo);

            var remover = existentes.FindAll(x => !tipos.Contains(x.Tipo));
            if (remover.Any())
            {
                db.DeleteAll(remover);
            }

            var adicionar = tipos
                .Distinct()
                .Where(t => !existentes.Any(x => x.Tipo == t))
                .Select(t => new AtividadeExtraPeriodoTipo()
                {
                    IdPeriodo = idPeriodo,
                    Tipo = t
                });

            if (adicionar.Any())
            {
                db.InsertAll(adicionar, userIp);
            }
        }

        /// <summary>
        /// Filters the model's active types by the links of the given period. A null period returns
        /// all active types.
        /// </summary>
        public static List<Models.AtividadeExtraConfigTipo> GetTiposDisponiveis(System.Data.IDbConnection db, AtividadeExtraConfigGeralModel config, AtividadeExtraConfigPeriodo periodo)
        {
            var tiposDisponiveis = config.Tipos.Where(x => x.Ativo).ToList();

            if (periodo == null)
            {
                return tiposDisponiveis;
            }

            // Only the Tipo numbers are needed, because the model's types are matched by Tipo and
            // not by Id.
            var doPeriodo = db.SelectParam<AtividadeExtraPeriodoTipo>(x => x.IdPeriodo == periodo.Id).Select(x => x.Tipo).ToList();
            
            if (!doPeriodo.Any())
            {   //se nao existem tipos para o periodo mostra todos os tipos ativos
                return tiposDisponiveis;
            }

            return tiposDisponiveis.Where(x => doPeriodo.Contains(x.Tipo)).ToList();
        }

        /// <summary>
        /// Writes the given schedule rows for an activity; a null or empty list does nothing. Each
        /// row keeps its incoming Id, and rows not in the list are left as they are.
        /// </summary>
        private static void SaveHorario(System.Data.IDbConnection db, int idAtividade, List<Models.AtividadeExtraConfigHorario> horario, string userIp)
        {
            if (horario == null || !horario.Any())
            {
                return;
            }

            // Every row is tied to idAtividade, whatever activity the incoming rows referred to.
            var horarios = horario.Select(x => new AtividadeExtraConfigHorario()
            {
                Id = x.Id,
                DiaSemana = x.DiaSemana,
                HoraFim = x.HoraFim,
                HoraInicio = x.HoraInicio,
                IdAtividade = idAtividade
            });

            db.SaveAll(horarios, userIp);
        }
        /// <summary>
        /// Writes school-year rows for an activity; a null or empty list does nothing.
        /// </summary>
        private static void SaveAnos(System.Data.IDbConnection db, int idAtividade, List<Models.AtividadeExtraAnoEscolar> anos, string userIp)
        {
            if (anos == null || !anos.Any())
            {
                return;
            }

            // Id is forced to 0 and IdAtividade to the given activity for every row, whatever the
            // incoming items held.
            var anosEscolares = anos.Select(x => new AtividadeExtraAnoEscolar()
            {
                Id=0,
                IdAno = x.IdAno,
                IdAtividade = idAtividade
            });

            db.SaveAll(anosEscolares, userIp);
        }

        /// <summary>
        /// Returns true when the student already has at least MaxAtividades current enrolments in
        /// other activities of the same type and year. Enrolment in the target activity itself is
        /// not counted. For example, with Max 2 and two other active enrolments of that type, the
        /// count 2 reaches 2 and the result is true.
        /// </summary>
        public static bool CheckLimiteTipo(int idAluno, int idAtividade)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                var atividade = db.GetById<AtividadeExtra>(idAtividade);

                // GetConfig opens its own connection and can create the year's configuration. The
                // matching type is found by its Tipo number.
                var config = GetConfig(atividade.AnoLetivo).Value.Tipos.Where(x => x.Tipo == atividade.Tipo).FirstOrDefault();

                // With no type configuration, or a maximum of zero or less, there is no limit to
                // reach, so the result is false.
                if (config == null || config.MaxAtividades <= 0)
                {
                    return false;
                }

                // Counts the student's enrolments that are neither cancelled nor ended, in
                // activities of the same type and year, excluding the target activity.
                var join = new JoinSqlBuilder<AtividadeExtraAluno, AtividadeExtra>()
                    .Join<AtividadeExtraAluno, AtividadeExtra>(x => x.IdAtividade, y => y.Id)
                    .Where<AtividadeExtraAluno>(aea => aea.IdAluno == idAluno && aea.Cancelada == false && aea.DataFim == null)
                    .And<AtividadeExtra>(ae => ae.Tipo == atividade.Tipo && ae.AnoLetivo == atividade.AnoLetivo && ae.Id != atividade.Id)
                    .SelectCount(x => x.Id);

                // The builder object is passed as the parameters for its own generated SQL, and
                // the count is compared with the maximum using greater-or-equal.
                return db.SqlScalar<int>(join.ToSql(), join) >= config.MaxAtividades;
            }
        }
    }
}
