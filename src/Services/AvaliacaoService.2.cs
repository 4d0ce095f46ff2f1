/*
 * Reads and writes the per-moment evaluations of a single activity enrolment.
 * GetAvaliacaoPorMatricula loads the enrolment, its stored evaluations and its activity. It then
 * emits one model per evaluation moment of the activity's school year, adding absence data from
 * PDAsService. SaveAvaliacao turns a model back into an entity and saves it with a user stamp
 * built by GetUser.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Str;
using InovarServices.EnsinoBasico;
using InovarServices.Semestres;
using ServiceStack.OrmLite;
using System.Collections.Generic;
using System.Data;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class AvaliacaoService
    {
        /// <summary>
        /// Stored evaluations are matched to moments by IdMomento. The result follows the order of
        /// the moments, not the order of the stored rows.
        /// </summary>
        public static Result<List<AtividadesExtraAvaliacaoModel>> GetAvaliacaoPorMatricula(int idAtividadeAluno)
        {
            using (IDbConnection db = DBFactory.OpenDbConnection())
            {
                var matricula = db.GetById<AtividadeExtraAluno>(idAtividadeAluno);
                var avaliacoes = db.SelectParam<AtividadeExtraAvaliacao>(x => x.IdAtividadeAluno == idAtividadeAluno);

                var result = new List<AtividadesExtraAvaliacaoModel>();

                var idAtividade = matricula.IdAtividade;
                var atividade = db.GetById<AtividadeExtra>(idAtividade);

                var momentos = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(atividade.AnoLetivo);

                foreach (var momento in momentos)
                {
                    // A moment with no stored evaluation gets an unsaved placeholder whose Id
                    // keeps its default value, so the caller still sees every moment.
                    var avaliacao = avaliacoes.Find(x => x.IdMomento == momento.Id) ?? new AtividadeExtraAvaliacao()
                    {
                        IdMomento = momento.Id,
                        IdAtividade = atividade.Id,
                        IdAtividadeAluno = idAtividadeAluno,
                    };

                    var atividadeAluno = new AtividadesExtraAvaliacaoModel();
                    atividadeAluno.Id = avaliacao.Id;
                    atividadeAluno.IdMomento = avaliacao.IdMomento;
                    atividadeAluno.IdAtividadeAluno = avaliacao.IdAtividadeAluno;
                    atividadeAluno.IdAtividade = avaliacao.IdAtividade;
                    atividadeAluno.Sintese = avaliacao.Sintese;
                    atividadeAluno.PDAsFaltas = PDAsService.GetByAluno(db, momento, atividade.AnoLetivo, matricula, atividade.Id);

                    // A moment is editable only when it ends after the enrolment's start date.
                    // Moments that finish before the student enrolled are shown but disabled.
                    atividadeAluno.IsEnabled = momento.Fim > matricula.DataInicio;
                    result.Add(atividadeAluno);
                }

                return Result<List<AtividadesExtraAvaliacaoModel>>.FromOk(result);
            }
        }



        /// <summary>
        /// The saved entity is built wholly from the model by FromModel, so every field of the
        /// model is written. Any exception is turned into an error result with an empty message.
        /// </summary>
        public static Result SaveAvaliacao(AtividadesExtraAvaliacaoModel avaliacao, string user, string ip)
        {
            string userDb = GetUser(user, ip);
            try
            {
                using (IDbConnection db = DBFactory.OpenDbConnection())
                {
                    AtividadeExtraAvaliacao atividadeAluno = null;
                    if (avaliacao.Id > 0)
                        atividadeAluno = db.GetById<AtividadeExtraAvaliacao>(avaliacao.Id);

                    if (atividadeAluno == null)
                    {
                        atividadeAluno = new AtividadeExtraAvaliacao();
                    }

                    atividadeAluno = FromModel(avaliacao);

                    db.Save(atividadeAluno, userDb);
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("");
            }
        }



        /// <summary>
        /// Combines user and ip through UtilService.BuildBySubSonic into the string that db.Save
        /// receives as the user.
        /// </summary>
        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        private static AtividadeExtraAvaliacao FromModel(AtividadesExtraAvaliacaoModel model)
        {
            // A null model yields a new entity with all default values.
            if (model == null)  return new AtividadeExtraAvaliacao();

            var entidade = new AtividadeExtraAvaliacao();

            entidade.Id = model.Id;
            entidade.IdMomento = model.IdMomento;
            entidade.IdAtividadeAluno = model.IdAtividadeAluno;
            entidade.IdAtividade = model.IdAtividade;
            entidade.Sintese = model.Sintese;

            return entidade;
        }
    }
}
