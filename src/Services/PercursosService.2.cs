/*
 * Manages extra-activity percursos for a school year, their linked activity rows and student
 * enrolments, reading and writing through connections from DBFactory. The read methods map
 * database rows to response models and take year and student names from UtilService lookup
 * dictionaries fetched in one batch. Save writes the percurso row first and then reconciles its
 * activity links, so the percurso Id is known before the link rows are built. Enrolment and delete
 * operations run inside a transaction, catch exceptions and return an error result instead of
 * throwing.
 */
namespace galnevex.Services.AtividadesExtra.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using InovarDal;
    using InovarDal.DALIDENT;
    using InovarDal.IdentDataConnection;
    using InovarDal.IdentOrmModel;
    using InovarMais.Core.Extensions.Collections;
    using InovarServices.EnsinoBasico;
    using galnevex.Services.AtividadesExtra.Models;
    using galnevex.Services.Responses;
    using ServiceStack.OrmLite;
    using AtividadeExtraPercurso = galnevex.Services.AtividadesExtra.Models.AtividadeExtraPercurso;
    using AtividadeExtraPercursoInscricao = galnevex.Services.AtividadesExtra.Models.AtividadeExtraPercursoInscricao;

    public partial class PercursosService
    {
        /// <summary>
        /// Returns the percursos of one school year, each with its year's short class name. The
        /// names for all years are fetched in one call before the loop, not once per row.
        /// </summary>
        public static Result<List<AtividadeExtraPercursoSimples>> GetPercursos(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                var percursos = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraPercurso>(x => x.AnoLetivo == anoLetivo);

                var oReturn = new List<AtividadeExtraPercursoSimples>();
                // Indexing hash[p.IdAno] below expects every IdAno to have an entry; a missing one
                // makes the dictionary indexer throw KeyNotFoundException.
                var hash = UtilService.HashNomeAnoEscolar(percursos.Select(x=>x.IdAno));
                foreach (var p in percursos)
                {
                    var ret = new AtividadeExtraPercursoSimples();
                    ret.IdPercurso = p.Id;
                    ret.Ano = hash[p.IdAno].NomeAbreviadoParaTurma;
                    ret.Nome = p.Nome;
                    ret.MinInscricoes = p.MinInscricoes;
                    ret.MaxInscricoes = p.MaxInscricoes;
                    oReturn.Add(ret);
                }

                return Result<List<AtividadeExtraPercursoSimples>>.FromOk(oReturn);
            }
        }

        /// <summary>
        /// idAtividadePercurso filters the enrolments and is also the Id of the
        /// AtividadeExtraPercursoAtividade link row. So an enrolment points at one
        /// activity-within-percurso link, not at the percurso itself.
        /// </summary>
        public static Result<List<AtividadeExtraPercursoInscricao>> GetInscricoes(int idAtividadePercurso)
        {
            List<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao> inscricoes = new List<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>();
            AtividadeExtraPercursoAtividade atividade = new AtividadeExtraPercursoAtividade();
            using (var db = DBFactory.OpenDbConnection())
            {
                inscricoes = db.SelectParam<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(x => x.IdAtividadePercurso == idAtividadePercurso);
                atividade = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.Id == idAtividadePercurso).FirstOrDefault();
            }
            var oReturn = new List<AtividadeExtraPercursoInscricao>();
            // No enrolments, or no link row for the id, both give an empty list as a successful
            // result, not an error.
            if (!inscricoes.Any())
            {
                return Result<List<AtividadeExtraPercursoInscricao>>.FromOk(oReturn);
            }
            
            if (atividade == null)
            {
                return Result<List<AtividadeExtraPercursoInscricao>>.FromOk(oReturn);
            }

            // Distinct makes each student's name lookup happen once, even when a student has
            // several enrolment rows.
            var alunosIds = inscricoes.Select(x => x.IdAluno).Distinct().ToList();

            var hash = UtilService.HashNomesAlunos(alunosIds);

            // Students already matriculated in this activity of this percurso. Value is read
            // directly, so a result without a value would fail here.
            var matriculados = AlunosService.GetMatriculados(atividade.IdAtividade, atividade.IdPercurso).Value.Select(x => x.IdAluno).ToList();
            
            foreach (InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao insc in inscricoes)
            {
                // Enrolments whose student has no entry in the name map are left out of the
                // output.
                if (!hash.ContainsKey(insc.IdAluno))
                {
                    continue;
                }

                var aInsc = new AtividadeExtraPercursoInscricao();
                aInsc.IdAluno = insc.IdAluno;
                aInsc.IdAtividadePercurso = insc.IdAtividadePercurso;
                
                aInsc.IdPercurso = atividade.IdPercurso;
                aInsc.IdAtividade = atividade.IdAtividade;
                
                aInsc.Nome = hash[insc.IdAluno];
                aInsc.Matriculado = matriculados.Contains(insc.IdAluno);
                oReturn.Add(aInsc);
            }
            
            return Result<List<AtividadeExtraPercursoInscricao>>.FromOk(oReturn);
        }
        
        /// <summary>
        /// Updates the percurso when IdPercurso is positive and the row exists. Otherwise it builds
        /// a new row, so an unknown or zero id inserts a new percurso instead of failing.
        /// </summary>
        public static Result Save(AtividadeExtraPercurso model, string user, string ip)
        {
            var userIp = GetUser(user, ip);

            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        InovarDal.IdentOrmModel.AtividadeExtraPercurso percurso = null;

                        if (model.IdPercurso > 0)
                        {
                            percurso = db.GetByIdParam<InovarDal.IdentOrmModel.AtividadeExtraPercurso>(model.IdPercurso);
                        }

                        if (percurso == null)
                        {
                            percurso = new InovarDal.IdentOrmModel.AtividadeExtraPercurso();
                        }

                        percurso.AnoLetivo = model.AnoLetivo;
                        percurso.Nome = model.Nome;
                        percurso.IdAno = model.IdAno;
                        percurso.MinInscricoes = model.MinInscricoes;
                        percurso.MaxInscricoes = model.MaxInscricoes;
                        
                        // This must run before SavePercursoAtividade, which takes percurso.Id as
                        // the foreign key for the link rows. For a new percurso that Id is
                        // expected to be filled in by this save.
                        db.Save(percurso, userIp);
                        SavePercursoAtividade(db, percurso.Id, model.Atividades, userIp);

                        // Commit happens only after both the percurso and its links are written.
                        // An exception skips the commit and returns an error result.
                        trans.Commit();
                        return Result.FromOk();
                    }
                    catch
                    {
                        return Result.FromError("");
                    }
                }
            }
        }
        
        /// <summary>
        /// Reconciles the links keyed by the pair (IdAtividade, IdPeriodo). For example, stored
        /// (A,1),(B,2) and new (B,2),(C,1) delete (A,1), update (B,2) under its old Id and insert
        /// (C,1).
        /// </summary>
        private static void SavePercursoAtividade(IDbConnection db, int percursoId, List<AtividadesPercurso> atividades, string userIp)
        {
            
            // A null activity list becomes an empty one, which removes every stored link and saves
            // nothing.
            List<AtividadeExtraPercursoAtividade> toSaveBD =
                atividades?.Select(x =>
                    new AtividadeExtraPercursoAtividade
                    {
                        IdPercurso = percursoId, 
                        IdAtividade = x.Id, 
                        Obrigatoria = x.Obrigatoria, 
                        IdPeriodo = x.IdPeriodo
                    }).ToList() ?? new List<AtividadeExtraPercursoAtividade>();
            
            List<AtividadeExtraPercursoAtividade> atividadesPercursoBD = new List<AtividadeExtraPercursoAtividade>();

            // A zero id has no stored links, so the comparison is skipped and every new link is
            // inserted.
            if (percursoId != 0)
            {
                atividadesPercursoBD = db.SelectParam<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == percursoId);
            }
            

            if (atividadesPercursoBD.Any())
            {
                //remove os que já não fazem mais parte do percurso
                var toDelete = atividadesPercursoBD.Where(x => !toSaveBD.Any(z => x.IdAtividade == z.IdAtividade && x.IdPeriodo == z.IdPeriodo));
                // toDelete is a deferred query, so it is evaluated for Any and again by DeleteAll.
                // Both runs happen before toSaveBD changes below.
                if (toDelete.Any())
                {
                    db.DeleteAll(toDelete);    
                }

                foreach (var oldSaved in atividadesPercursoBD)
                {
                    foreach (var save in toSaveBD)
                    {
                        if (oldSaved.IdAtividade == save.IdAtividade && oldSaved.IdPeriodo == save.IdPeriodo)
                        {
                            // Copying the stored Id makes SaveAll update the existing row, with
                            // the new Obrigatoria value, instead of inserting a duplicate pair.
                            save.Id = oldSaved.Id;
                        }
                    }
                }
            }

            // Nothing left to write once the obsolete links are gone.
            if (!toSaveBD.Any())
            {
                return;
            }

            db.SaveAll(toSaveBD, userIp);
        }
        
        /// <summary>
        /// Adds one enrolment per model inside one transaction. It skips any (IdAluno,
        /// IdAtividadePercurso) pair already stored, so resending a list adds no duplicate rows.
        /// </summary>
        public static AtividadeExtraInscreverResult SavePercursoInscricao(List<AtividadeExtraPercursoInscricao> models, string user, string ip)
        {
            var userIp = AtividadeService.GetUser(user, ip);

            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.BeginTransaction())
                {
                    try
                    {
                        foreach (var model in models)
                        {
                            // The count runs on the same connection as the inserts, so a pair
                            // repeated later in models finds the row saved earlier and is skipped.
                            if (db.Count<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(x => x.IdAluno == model.IdAluno && x.IdAtividadePercurso == model.IdAtividadePercurso) > 0) continue;
                            InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao inscricao = new InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao();
                            inscricao.IdAluno = model.IdAluno;
                            inscricao.IdAtividadePercurso = model.IdAtividadePercurso;
                        
                            db.Save(inscricao, userIp);
                        }

                        trans.Commit();
                        return new AtividadeExtraInscreverResult { Ok = true };
                    }
                    catch
                    {
                        return new AtividadeExtraInscreverResult
                        {
                            Ok = false,
                            Message = ""
                        };
                    }
                }
            }
        }
        
        /// <summary>
        /// Removes one student from a whole percurso: enrolments on every activity link of the
        /// percurso, then the matching AtividadeExtraAluno rows. All of it is committed together or
        /// rolled back on exception.
        /// </summary>
        public static Result DeleteInscricao(AtividadeExtraPercursoInscricao model)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        //atividades do percurso
                        var atividades = db.Select<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == model.IdPercurso);
                        if (atividades == null)
                        {
                            return Result.FromError("Atividade não encontrada");
                        }

                        foreach (var ativ in atividades)
                        {
                            // Enrolments store the link row Id, not the percurso Id, so the delete
                            // goes through each link of the percurso.
                            db.Delete<InovarDal.IdentOrmModel.AtividadeExtraPercursoInscricao>(x =>
                                x.IdAtividadePercurso == ativ.Id && x.IdAluno == model.IdAluno);
                        }
                        db.Delete<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAluno == model.IdAluno && x.IdPercurso == model.IdPercurso);
                        
                        trans.Commit();
                        return Result.FromOk();
                    }
                    catch
                    {
                        trans.Rollback();
                        return Result.FromError("");
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the percurso row and its activity links in one transaction. A failure in either
        /// rolls both back.
        /// </summary>
        public static Result Delete(int idPercurso)
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                using (var trans = db.OpenTransaction())
                {
                    try
                    {
                        db.DeleteByIdParam<InovarDal.IdentOrmModel.AtividadeExtraPercurso>(idPercurso);
                        db.Delete<AtividadeExtraPercursoAtividade>(x => x.IdPercurso == idPercurso);
                        trans.Commit();
                        return Result.FromOk();
                    }
                    catch
                    {
                        trans.Rollback();
                        return Result.FromError("");
                    }
                }
            }
        }
        
        /// <summary>
        /// Maps each percurso Id to its Nome over all percursos. GroupBy keeps ToDictionary from
        /// throwing on a repeated Id, and the first row's name is used.
        /// </summary>
        internal static Dictionary<int, string> HashNomePercursos()
        {
            return DBFactory.Select<InovarDal.IdentOrmModel.AtividadeExtraPercurso>()
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, z => z.First().Nome);
        }
        
        /// <summary>
        /// Same Id to Nome map, limited to the rows GetByIds_Internal returns for ids.
        /// </summary>
        internal static Dictionary<int, string> HashNomePercursos(List<int> ids)
        {
            return GetByIds_Internal(ids)
                .GroupBy(x => x.Id)
                .ToDictionary(x => x.Key, z => z.First().Nome);
        }

        /// <summary>
        /// A null source gives an empty model rather than null. The activity ids are passed through
        /// as IdsAtividades.
        /// </summary>
        private static AtividadeExtraPercurso ToModel(InovarDal.IdentOrmModel.AtividadeExtraPercurso s, List<int> ativs)
        {
            if (s == null)
            {
                return new AtividadeExtraPercurso();
            }

            return new AtividadeExtraPercurso
            {
                IdPercurso = s.Id,
                Nome = s.Nome,
                AnoLetivo = s.AnoLetivo,
                IdAno = s.IdAno,
                IdsAtividades = ativs,
                MinInscricoes = s.MinInscricoes,
                MaxInscricoes = s.MaxInscricoes
            };
        }

        /// <summary>
        /// Inverse of ToModel for the percurso fields only; the activity list is not carried into
        /// the database row.
        /// </summary>
        private static InovarDal.IdentOrmModel.AtividadeExtraPercurso FromModel(AtividadeExtraPercurso model)
        {
            if (model == null)
            {
                return new InovarDal.IdentOrmModel.AtividadeExtraPercurso();
            }

            return new InovarDal.IdentOrmModel.AtividadeExtraPercurso
            {
                Id = model.IdPercurso,  
                AnoLetivo = model.AnoLetivo,
                IdAno = model.IdAno,
                Nome = model.Nome,
                MinInscricoes = model.MinInscricoes,
                MaxInscricoes = model.MaxInscricoes
            };
        }
        
        /// <summary>
        /// Builds the userIp value that Save and SavePercursoAtividade pass to each database write,
        /// from the user and ip with UtilService.BuildBySubSonic.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }
    }
}
