/*
 * Copies extracurricular activities and their routes (percursos) into a new school year and
 * reports which routes can be copied. GetPercursosImportar compares the previous year's routes
 * with the current ones by name, ignoring case, and by IdAno. For each route not yet copied, it
 * lists the activities that have no current-year match. ImportarAtividadesAnoAnterior clones
 * activities together with their schedule configs, school-year links and technicians.
 * ImportarPercursosAnoAnterior clones routes and links each one to current-year activities found
 * through a lowercase name, type and IdAno key. Each import uses one connection and one
 * transaction, and returns an error Result with the exception's message after rolling back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using InovarDal;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;

using galnevex.Services.AtividadesExtra.Models;

using ServiceStack.OrmLite;

using InovarServices.EnsinoBasico;

using galnevex.Services.Responses;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraConfigHorario = InovarDal.IdentOrmModel.AtividadeExtraConfigHorario;
using AtividadeExtraAnoEscolar = InovarDal.IdentOrmModel.AtividadeExtraAnoEscolar;
using AtividadeExtraPercurso = InovarDal.IdentOrmModel.AtividadeExtraPercurso;
using AtividadeExtraTecnico = InovarDal.IdentOrmModel.AtividadeExtraTecnico;
using AtividadeExtraPercursoAtividade = InovarDal.IdentOrmModel.AtividadeExtraPercursoAtividade;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ImportacoesService
    {
        /// <summary>
        /// Row shape for the previous-year route/activity join. Id, IdAno and NomePercurso are taken
        /// from the route, Nome and Tipo from the activity.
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
        /// One row per activity per school-year link, so an activity linked to three school years
        /// gives three rows that share the same Id.
        /// </summary>
        public class HelperAtiv
        {
            public int Id { get; set; }
            public string Nome { get; set; }
            public int Tipo { get; set; }
            public int IdAno { get; set; }
        }

        /// <summary>
        /// Routes from anoLetivo - 1 with no current-year route of the same name and IdAno are
        /// returned. Each one is marked Valido only when every one of its activities already exists
        /// in anoLetivo.
        /// </summary>
        public static Result<List<PercursosToImport>> GetPercursosImportar(int anoLetivo)
        {
            var res = new List<PercursosToImport>();

            // This only builds SQL, which runs later through SqlList. It joins route to
            // route-activity link to activity and keeps only activities of the previous year.
            var jsqb = new JoinSqlBuilder<AtividadeExtraPercurso, AtividadeExtraPercurso>()
                .Join<AtividadeExtraPercursoAtividade>(x => x.IdPercurso, y => y.Id)
                .Join<AtividadeExtra>(x => x.Id, y => y.IdAtividade)
                .Select(x => new { Id = x.Id, NomePercurso = x.Nome, IdAno = x.IdAno })
                .Select<AtividadeExtra>(x => new { Nome = x.Nome, Tipo = x.Tipo})
                .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo - 1);

            var helpers = new List<Helper>();

            var helpersAtivs = new List<HelperAtiv>();

            using (var db = DBFactory.OpenDbConnection())
            {
                // A single query loads the routes of both years, which are then split in memory by
                // AnoLetivo.
                var percursos = db.SelectParam<AtividadeExtraPercurso>(x => Sql.In(x.AnoLetivo, anoLetivo, anoLetivo - 1));

                var percursosAtuais = percursos.FindAll(x => x.AnoLetivo == anoLetivo);
                var percursosAnoAnterior = percursos.FindAll(x => x.AnoLetivo == anoLetivo - 1);

                helpers = db.SqlList<Helper>(jsqb.ToSql());

                var jsqbAtiv = new JoinSqlBuilder< AtividadeExtra, AtividadeExtra >()
                    .Join<AtividadeExtraAnoEscolar>(x => x.IdAtividade, y => y.Id)
                    .Select< AtividadeExtraAnoEscolar > (x => new { IdAno = x.IdAno })
                    .Select< AtividadeExtra >(x => new { Id = x.Id, Nome = x.Nome, Tipo = x.Tipo })
                    .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo);

                helpersAtivs = db.SqlList<HelperAtiv>(jsqbAtiv.ToSql());

                foreach (var percurso in percursosAnoAnterior)
                {
                    // For example, a previous-year route "Desporto" with IdAno 5 is skipped when
                    // "desporto" with IdAno 5 already exists now, but it is listed if the current
                    // route has IdAno 6.
                    if (!percursosAtuais.Any(x => x.Nome.Equals(percurso.Nome, StringComparison.InvariantCultureIgnoreCase) && x.IdAno == percurso.IdAno))
                    {
                        // The join rows for this route, one per linked previous-year activity.
                        var atividades = helpers.Where(x => x.Id == percurso.Id).ToList();

                        var item = new PercursosToImport();
                        item.IdPercurso = percurso.Id;
                        item.Nome = percurso.Nome;

                        foreach (var atividade in atividades)
                        {
                            // An activity counts as present when a current-year activity has the
                            // same Tipo and name, ignoring case, and is linked to the route's
                            // IdAno.
                            if (!helpersAtivs.Any(al =>
                                al.Tipo == atividade.Tipo &&
                                al.IdAno == atividade.IdAno &&
                                string.Equals(al.Nome, atividade.Nome, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                item.AtividadesemFalta.Add($"{atividade.Nome}");
                            }
                        }

                        // A route with no linked activities has an empty missing list, so it is
                        // valid.
                        item.Valido = !item.AtividadesemFalta.Any();

                        res.Add(item);
                    }
                }
                return Result<List<PercursosToImport>>.FromOk(res);
            }   
        }

        /// <summary>
        /// Each requested activity is cloned into item.AnoLetivo with its schedule configs,
        /// school-year links and the technicians sent in the request.
        /// </summary>
        public static Result ImportarAtividadesAnoAnterior(List<AtividadeToImport> atividades, string user, string ip)
        {
            // An empty or null list is rejected before any connection is opened.
            if (atividades == null || !atividades.Any()) 
            {
                return Result.FromError("A lista de atividades para importar encontra-se vazia.");
            }

            var userIp = GetUser(user, ip);

            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        foreach (var item in atividades)
                        {
                            var ativ = db.GetById< AtividadeExtra >(item.IdAtividade);

                            // Setting Id to 0 makes Save insert a new row. The child rows below
                            // take ativ.Id after Save, so they depend on Save filling in the new
                            // key.
                            ativ.Id = 0;
                            ativ.AnoLetivo = item.AnoLetivo;

                            db.Save(ativ, userIp);

                            // This query uses item.IdAtividade, the old key, because ativ.Id was
                            // already overwritten. The same holds for the school-year query below.
                            var configHorario = db.SelectParam<AtividadeExtraConfigHorario>(x => x.IdAtividade == item.IdAtividade);

                            configHorario.ForEach(x =>
                            {
                                x.Id = 0;
                                x.IdAtividade = ativ.Id;
                            });

                            db.SaveAll(configHorario, userIp);

                            var anoEscolar = db.SelectParam<AtividadeExtraAnoEscolar>(x => x.IdAtividade == item.IdAtividade);

                            anoEscolar.ForEach(x =>
                            {
                                x.Id = 0;
                                x.IdAtividade = ativ.Id;
                            });

                            db.SaveAll(anoEscolar, userIp);

                            // Technicians come from the request, not from the old activity's rows.
                            if (item.Tecnicos != null && item.Tecnicos.Any())
                            {
                                SaveTecnicos(db, ativ.Id, item.Tecnicos, userIp);
                            }
                        }

                        trans.Commit();

                        return Result.FromOk("Atividades importadas.");
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();
                        return Result.FromError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Each route is cloned and its activity links are rebuilt against current-year activities
        /// that match by name, type and school year.
        /// </summary>
        public static Result ImportarPercursosAnoAnterior(List<PercursosToImport> percursos, string user, string ip)
        {
            var userIp = GetUser(user, ip);

            // Unlike the activity import, an empty or null list returns success with nothing
            // written.
            if (percursos == null || !percursos.Any())
            {
                return Result.FromOk();
            }

            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        // The old links and their previous-year activities are loaded in bulk
                        // once, then filtered per route in memory.
                        var idsPercursos = percursos.Select(p => p.IdPercurso).ToList();

                        var atividadesPercurso = db.Select<AtividadeExtraPercursoAtividade>(x => Sql.In(x.IdPercurso, idsPercursos));

                        var idsAtividadesAnoAnterior = atividadesPercurso.Select(r => r.IdAtividade).Distinct().ToList();

                        var atividadesPercursoAnoAnterior = db.Select<AtividadeExtra>(x =>  Sql.In(x.Id, idsAtividadesAnoAnterior) );                   

                        // The target year is taken from the first route only, while each cloned
                        // route is saved with its own item.AnoLetivo.
                        var jsqbAtivs = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                        .Join<AtividadeExtraAnoEscolar>(x => x.IdAtividade, y => y.Id)
                        .Select<AtividadeExtraAnoEscolar>(x => new { IdAno = x.IdAno })
                        .Select<AtividadeExtra>(x => new { Id = x.Id, Nome = x.Nome, Tipo = x.Tipo })
                        .Where<AtividadeExtra>(x => x.AnoLetivo == percursos.First().AnoLetivo);

                        // Keys look like name_tipo_idAno; for example "Xadrez", Tipo 2, IdAno 7
                        // becomes "xadrez_2_7". When several activities share a key, GroupBy keeps
                        // the Id of the first row.
                        var ativsDict = db.SqlList<HelperAtiv>(jsqbAtivs.ToSql())
                            .GroupBy(x => $"{x.Nome.ToLowerInvariant()}_{x.Tipo}_{x.IdAno}")
                            .ToDictionary(g => g.Key, g => g.First().Id);
                 
                        foreach (var item in percursos)
                        {

                            var percurso = db.GetById< AtividadeExtraPercurso > (item.IdPercurso);

                            // Resetting Id makes Save insert a copy, and the new percurso.Id is
                            // used for the links below.
                            percurso.Id = 0;
                            percurso.AnoLetivo = item.AnoLetivo;

                            db.Save(percurso, userIp);

                            // Only this route's old links are taken, each keeping its Obrigatoria
                            // and IdPeriodo for the new link.
                            foreach (var ativ in atividadesPercurso.Where(r => r.IdPercurso == item.IdPercurso).ToList())
                            {
                                var atividadeAnoAnterior = atividadesPercursoAnoAnterior.FirstOrDefault(a => a.Id == ativ.IdAtividade);

                                if (atividadeAnoAnterior != null)
                                {
                                    // Each school year of the old activity is looked up on its
                                    // own, so one old link can produce as many new links as there
                                    // are years with a matching key.
                                    var anosAtividade = db.Select< AtividadeExtraAnoEscolar > (x => x.IdAtividade == atividadeAnoAnterior.Id);

                                    foreach (var anoEscolarAtividade in anosAtividade) 
                                    {
                                        var chave = $"{atividadeAnoAnterior.Nome.ToLowerInvariant()}_{atividadeAnoAnterior.Tipo}_{anoEscolarAtividade.IdAno}";

                                        // When no current-year activity matches, the link is
                                        // skipped with no error. These are the cases that
                                        // GetPercursosImportar reports as missing.
                                        if (ativsDict.TryGetValue(chave, out int idAtividade))
                                        {
                                            var percursoAtividade = new AtividadeExtraPercursoAtividade() 
                                            {
                                                IdPercurso = percurso.Id, 
                                                IdAtividade = idAtividade, 
                                                Obrigatoria = ativ.Obrigatoria, IdPeriodo = ativ.IdPeriodo
                                            };

                                            db.Save(percursoAtividade, userIp);
                                        }  
                                    }
                                }
                            }
                        }

                        trans.Commit();

                        return Result.FromOk("Percursos importados com sucesso.");
                    }
                    catch (Exception ex)
                    {
                        trans.Rollback();

                        return Result.FromError(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Request technicians are mapped to ORM entities that keep the incoming Id and are pointed
        /// at the new activity.
        /// </summary>
        private static void SaveTecnicos(IDbConnection db, int idAtividade, List<Models.AtividadeExtraTecnico> tecnicos, string userIp)
        {
            if (tecnicos == null || !tecnicos.Any())
            {
                return;
            }

            // Select is lazy, so the entities are created when SaveAll enumerates the list.
            var list = tecnicos.Select(x => {

                var tecnico = new InovarDal.IdentOrmModel.AtividadeExtraTecnico();
                tecnico.Id = x.Id;
                tecnico.IdProfessor = x.IdProfessor;
                tecnico.IdAtividade = idAtividade;

                return tecnico;

            });

            db.SaveAll(list, userIp);
        }

        /// <summary>
        /// Builds the user/IP value passed to every Save in this class.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
