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
        public static Result<List<AtividadesExtraAvaliacaoModel>> GetAvaliacaoPorMatricula(int idAtividadeAluno)
        {
            using (IDbConnection cmd = DBFactory.OpenDbConnection())
            {
                var matricula = cmd.GetById<AtividadeExtraAluno>(idAtividadeAluno);
                var avaliacoes = cmd.SelectParam<AtividadeExtraAvaliacao>(x => x.IdAtividadeAluno == idAtividadeAluno);

                var result = new List<AtividadesExtraAvaliacaoModel>();

                var idAtividade = matricula.IdAtividade;
                var atividade = cmd.GetById<AtividadeExtra>(idAtividade);

                var sems = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(atividade.AnoLetivo);

                foreach (var sem in sems)
                {
                    var avaliacao = avaliacoes.Find(x => x.IdMomento == sem.Id) ?? new AtividadeExtraAvaliacao()
                    {
                        IdMomento = sem.Id,
                        IdAtividade = atividade.Id,
                        IdAtividadeAluno = idAtividadeAluno,
                    };

                    var atividadeAluno = new AtividadesExtraAvaliacaoModel();
                    atividadeAluno.Id = avaliacao.Id;
                    atividadeAluno.IdMomento = avaliacao.IdMomento;
                    atividadeAluno.IdAtividadeAluno = avaliacao.IdAtividadeAluno;
                    atividadeAluno.IdAtividade = avaliacao.IdAtividade;
                    atividadeAluno.Sintese = avaliacao.Sintese;
                    atividadeAluno.PDAsFaltas = PDAsService.GetByAluno(cmd, sem, atividade.AnoLetivo, matricula, atividade.Id);

                    atividadeAluno.IsEnabled = sem.Fim > matricula.DataInicio;
                    result.Add(atividadeAluno);
                }

                return Result<List<AtividadesExtraAvaliacaoModel>>.FromOk(result);
            }
        }



        public static Result SaveAvaliacao(AtividadesExtraAvaliacaoModel avaliacao, string user, string ip)
        {
            string userDb = GetUser(user, ip);
            try
            {
                using (IDbConnection cmd = DBFactory.OpenDbConnection())
                {
                    AtividadeExtraAvaliacao atividadeAluno = null;
                    if (avaliacao.Id > 0)
                        atividadeAluno = cmd.GetById<AtividadeExtraAvaliacao>(avaliacao.Id);

                    if (atividadeAluno == null)
                    {
                        atividadeAluno = new AtividadeExtraAvaliacao();
                    }

                    atividadeAluno = FromModel(avaliacao);

                    cmd.Save(atividadeAluno, userDb);
                    return Result.FromOk();
                }
            }
            catch
            {
                return Result.FromError("");
            }
        }



        public static string GetUser(string user, string ip)
        {
            return UtilService.BuildBySubSonic(user, ip, 250);
        }

        private static AtividadeExtraAvaliacao FromModel(AtividadesExtraAvaliacaoModel model)
        {
            if (model == null)  return new AtividadeExtraAvaliacao();

            var l = new AtividadeExtraAvaliacao();

            l.Id = model.Id;
            l.IdMomento = model.IdMomento;
            l.IdAtividadeAluno = model.IdAtividadeAluno;
            l.IdAtividade = model.IdAtividade;
            l.Sintese = model.Sintese;

            return l;
        }
    }
}
