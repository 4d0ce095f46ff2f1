/*
 * Copies extracurricular activities and "percursos", together with their activity links, from one
 * school year into another, stamping every save with a user/IP string built by GetUser.
 * ImportarAtividadesAnoAnterior copies chosen activities with their schedules, school years and
 * technicians inside one database transaction. The yearly ImportarPercursosAnoAnterior overload
 * first matches the previous year's data against the current year by name, so existing records are
 * skipped. It then inserts the rest and relinks each new percurso to the new copies of its
 * activities. The list overload copies chosen percursos and their link rows as they stand.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions;
using InovarServices.EnsinoBasico;
using InovarServices.Log;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ImportacoesService
    {
        /// <summary>
        /// Carries percurso data by year, weekday and name. Nothing in the shown methods creates
        /// it.
        /// </summary>
        public class Helper
        {
            public int Id { get; set; }
            public int IdAno { get; set; }
            public int DiaSemana { get; set; }
            public string NomePercurso { get; set; }
            public string Nome { get; set; }
            public int Tipo { get; set; }
        }

        /// <summary>
        /// Lightweight view of an activity used for name matching. Tipo is 1 for public activities
        /// and 2 otherwise.
        /// </summary>
        public class HelperAtiv
        {
            public int Id { get; set; }
            public string Nome { get; set; }
            public int Tipo { get; set; }
            public int IdAno { get; set; }
        }

        /// <summary>
        /// An empty or null list returns an error before any connection is opened. Each activity's
        /// copy and its child rows are saved in a single transaction, so if anything throws,
        /// nothing is kept and the exception message is returned as the error.
        /// </summary>
        public static Result ImportarAtividadesAnoAnterior(List<AtividadeToImport> atividades, string user, string ip)
        {
            if (atividades == null || !atividades.Any()) return Result.FromError("A lista de atividades para importar encontra-se vazia.");
            var userIp = GetUser(user, ip);

            using (var db = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection())
            {
                using (var transaction = db.OpenTransaction())
                {
                    try
                    {
                        foreach (var item in atividades)
                        {
                            var ativ = db.GetById<InovarDal.IdentOrmModel.AtividadeExtra>(item.IdAtividade);
                            // Setting Id to 0 makes Save store the loaded row as a new record.
                            // ativ.Id is then used as the parent key for the copied child rows
                            // below.
                            ativ.Id = 0;
                            ativ.AnoLetivo = item.AnoLetivo;
                            db.Save(ativ, userIp);

                            // The schedules are selected by the source activity id, then
                            // re-pointed to the new copy with their own Id cleared so they are
                            // inserted as new rows.
                            var horarios = db.SelectParam<AtividadeExtraConfigHorario>(x => x.IdAtividade == item.IdAtividade);
                            horarios.ForEach(x =>
                            {
                                x.Id = 0;
                                x.IdAtividade = ativ.Id;
                            });
                            db.SaveAll(horarios, userIp);

                            // The school-year rows of the source activity are duplicated the same
                            // way as the schedules.
                            var anoEscolar = db.SelectParam<AtividadeExtraAnoEscolar>(x => x.IdAtividade == item.IdAtividade);
                            anoEscolar.ForEach(x =>
                            {
                                x.Id = 0;
                                x.IdAtividade = ativ.Id;
                            });
                            db.SaveAll(anoEscolar, userIp);

                            if (item.Tecnicos != null && item.Tecnicos.Any())
                            {
                                SaveTecnicos(db, ativ.Id, item.Tecnicos, userIp);
                            }
                        }

                        transaction.Commit();
                        return Result.FromOk("Atividades importadas.");
                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        return Result.FromError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the technician link rows for the new activity from the caller's model. It keeps
        /// each technician's Id and professor as given and only replaces IdAtividade.
        /// </summary>
        private static void SaveTecnicos(System.Data.IDbConnection db, int idAtividade, List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraTecnico> tecnicos, string userIp)
        {
            if (tecnicos == null || !tecnicos.Any()) return;
            var lista = tecnicos.Select(x => new InovarDal.IdentOrmModel.AtividadeExtraTecnico()
            {
                Id = x.Id,
                IdProfessor = x.IdProfessor,
                IdAtividade = idAtividade
            });

            db.SaveAll(lista, userIp);
        }

        public static Result ImportarPercursosAnoAnterior(int anoLetivo, string user, string ip)
        {
            var userIp = GetUser(user, ip);
            // A non-positive year falls back to the current calendar year. Data is always read
            // from the year before it: for anoLetivo N, the percursos and activities of N-1 are
            // copied into N.
            if (anoLetivo <= 0) anoLetivo = DateTime.Now.Year;

            var ativsAnoAnterior = AtividadeExtraService.GetAll(x => x.AnoLetivo == anoLetivo - 1);
            var percursos = AtividadeExtraPercursoService.GetAll(x => x.AnoLetivo == anoLetivo - 1);
            var percursosAtuais = AtividadeExtraPercursoService.GetAll(x => x.AnoLetivo == anoLetivo);

            if (percursos == null || !percursos.Any())
                return Result.FromError("Não existem percursos no ano letivo anterior para importar.");

            // Both lists hold ids from the previous year. Anything listed here is left out of the
            // import.
            var percursosExistentes = new List<int>(); //quais os percursos que ja existem no ano letivo atual
            var atividadesExistentes = new List<int>();  // quais as atividades que ja existem no ano atual
            var atividadesAnoAnterior = ativsAnoAnterior.Select(x => new HelperAtiv()
            {
                Id = x.Id,
                Nome = x.Nome,
                Tipo = x.Publica ? 1 : 2,
                IdAno =  x.AnoLetivo
            }).ToList(); //lista de atividades do ano letivo anterior

            if (percursosAtuais != null && percursosAtuais.Any())
            {
                foreach (var p in percursos)
                {
                    // A previous-year percurso counts as already present when a current-year
                    // percurso has the same name (ignoring case) and the same IdAno.
                    var existe = percursosAtuais.FirstOrDefault(x => x.Nome.Equals(p.Nome, StringComparison.InvariantCultureIgnoreCase) && x.IdAno == p.IdAno);
                    if (existe != null)
                    {
                        percursosExistentes.Add(p.Id);
                        var atividadesPercursosAno = AtividadeExtraPercursoAtividadeService.GetAll(x => x.IdPercurso == p.Id);
                        if (atividadesPercursosAno != null && atividadesPercursosAno.Any())
                        {
                            // These are the activities already saved in the matched percurso's
                            // year, and they are compared against each activity linked to the old
                            // percurso.
                            var atividadesAtuais = AtividadeExtraService.GetAll(x => x.AnoLetivo == existe.AnoLetivo).Select(x => new HelperAtiv()
                            {
                                Id = x.Id,
                                Nome = x.Nome,
                                Tipo = x.Publica ? 1 : 2,
                                IdAno = existe.AnoLetivo
                            }).Distinct().ToList();

                            foreach (var ativ in atividadesPercursosAno)
                            {
                                var atividade = ativsAnoAnterior.FirstOrDefault(x => x.Id == ativ.IdAtividade);
                                if (atividade == null) continue;
                                var helper = new HelperAtiv()
                                {
                                    Id = atividade.Id,
                                    Nome = atividade.Nome,
                                    Tipo = atividade.Publica ? 1 : 2,
                                    IdAno = existe.AnoLetivo
                                };

                                var encontrou = false;
                                foreach (var a in atividadesAtuais)
                                {
                                    // An activity matches when its public/private type and its
                                    // case-insensitive name are equal. If it matches, the
                                    // previous-year activity is marked as existing and is not
                                    // copied again.
                                    if (a.Tipo == helper.Tipo && a.IdAno == helper.IdAno && string.Equals(a.Nome, helper.Nome, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        atividadesExistentes.Add(atividade.Id);
                                        encontrou = true;
                                        break;
                                    }
                                }

                                if (!encontrou)
                                {
                                    // With no match in the current year, a previous-year activity
                                    // with the same type and name is looked for. If one is found,
                                    // its id is marked as existing, which also keeps it out of the
                                    // copy.
                                    var criarAtiv = atividadesAnoAnterior.FirstOrDefault(x => x.Tipo == helper.Tipo && string.Equals(x.Nome, helper.Nome, StringComparison.InvariantCultureIgnoreCase) && x.IdAno == existe.AnoLetivo - 1);
                                    if (criarAtiv != null)
                                    {
                                        //associar o id da atividade 'nova' ao percurso existente
                                        atividadesExistentes.Add(criarAtiv.Id);
                                    }
                                }
                            }
                        }
                    }
                }
            }


            // Whatever was not marked as existing becomes an import candidate. The entity lists
            // are filtered by these ids so the original records can be saved as copies.
            var idsPercursos = percursos.Where(x => !percursosExistentes.Contains(x.Id)).Select(x => x.Id).ToList();
            var idsAtividadesAnoAnterior = atividadesAnoAnterior.Where(x => !atividadesExistentes.Contains(x.Id)).Select(x => x.Id).ToList();
            var atividadesParaImportar = ativsAnoAnterior.Where(x => idsAtividadesAnoAnterior.Contains(x.Id)).ToList();
            var percursosParaImportar = percursos.Where(x => idsPercursos.Contains(x.Id)).ToList();

            //importar atividades que não existem no ano atual
            var idsAnterioresAtividades = atividadesParaImportar.Select(x => x.Id).ToList();
            if (atividadesParaImportar != null && atividadesParaImportar.Any())
            {
                foreach (var atividade in atividadesParaImportar)
                {
                    // Each copy is saved as a new activity in the target year, with FixedAtividade
                    // cleared.
                    atividade.Id = 0;
                    atividade.FixedAtividade = false;
                    atividade.AnoLetivo = anoLetivo;
                    atividade.Save(userIp);
                }
            }

            //importar percursos e suas atividades
            if (percursosParaImportar != null && percursosParaImportar.Any())
            {
                // The link rows of all percursos being imported are loaded once, keyed by their
                // previous-year percurso id.
                var atividadesPercursos = AtividadeExtraPercursoAtividadeService.GetAll(x => idsPercursos.Contains(x.IdPercurso));
                foreach (var percurso in percursosParaImportar)
                {
                    // The old id is kept before it is cleared, because it is needed to find this
                    // percurso's links after Save has given it a new id.
                    var idPercursoAnterior = percurso.Id;
                    percurso.Id = 0;
                    percurso.AnoLetivo = anoLetivo;
                    percurso.Save(userIp);

                    if (atividadesPercursos != null && atividadesPercursos.Any())
                    {
                        var ativsPercurso = atividadesPercursos.Where(x => x.IdPercurso == idPercursoAnterior).Select(x => x.IdAtividade).ToList();
                        // The index overload pairs each entry of atividadesParaImportar with its
                        // old id in idsAnterioresAtividades. This keeps the activities that
                        // belonged to this percurso even though their Id is now 0.
                        var atividadesParaImportarPercurso = atividadesParaImportar.Where((x, i) => ativsPercurso.Contains(idsAnterioresAtividades[i])).ToList();

                        //associar atividades do percurso
                        foreach (var atividade in atividadesParaImportarPercurso)
                        {

                            // The new copy of the activity is found again among the target year's
                            // activities by name (ignoring case), Publica and Desportiva, and only
                            // that copy is linked to the new percurso.
                            var atividadesImportadas = AtividadeExtraService.GetAll(x => x.AnoLetivo == anoLetivo);
                            var criarAtiv = atividadesImportadas.FirstOrDefault(x => x.Nome.Equals(atividade.Nome, StringComparison.InvariantCultureIgnoreCase) && x.Publica == atividade.Publica && x.Desportiva == atividade.Desportiva);
                            if(criarAtiv != null)
                            {
                                var ativPerc = new AtividadeExtraPercursoAtividade()
                                {
                                    IdPercurso = percurso.Id,
                                    IdAtividade = criarAtiv.Id
                                };
                                ativPerc.Save(userIp);
                            }
                        }
                    }
                }
            }

            return Result.FromOk("OK");
        }

        /// <summary>
        /// For each chosen percurso, a new percurso is saved in the requested year. Its previous
        /// link rows are then recreated against the new id, keeping the same activity ids.
        /// </summary>
        public static Result ImportarPercursosAnoAnterior(List<PercursosToImport> percursos, string user, string ip)
        {
            if(percursos == null || !percursos.Any())
                return Result.FromError("A lista de percursos encontra-se vazia.");

            var userIp = GetUser(user, ip);

            foreach(var item in percursos)
            {
                var percurso = AtividadeExtraPercursoService.GetById(item.IdPercurso);
                var ativs = AtividadeExtraPercursoAtividadeService.GetAll(x => x.IdPercurso == item.IdPercurso);
                // Clearing the Id makes Save insert a copy, and the copy's new id is used for the
                // link rows below.
                percurso.Id = 0;
                percurso.AnoLetivo = item.AnoLetivo;
                percurso.Save(userIp);

                ativs.ForEach(x =>
                {
                    var percursoAtividade = new AtividadeExtraPercursoAtividade()
                    {
                        IdPercurso = percurso.Id,
                        IdAtividade = x.IdAtividade
                    };

                    percursoAtividade.Save(userIp);
                });
            }

            return Result.FromOk("Percursos importados com sucesso.");
        }

        /// <summary>
        /// Builds the audit string attached to every save from the user and IP, passing 250
        /// unchanged to UtilService.BuildBySubSonic.
        /// </summary>
        public static string GetUser(string user, string ip) => UtilService.BuildBySubSonic(user, ip, 250);
    }
}
