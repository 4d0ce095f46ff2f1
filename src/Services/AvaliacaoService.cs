/*
 * Reads and saves one enrolment's extracurricular grades, and builds the list of grades that can
 * be chosen for it. GetAvaliacaoPorMatricula gets the assessment periods for the activity's school
 * year and returns one row per period, each with its absences and whether it can be graded.
 * SaveAvaliacao turns a row back into an entity through FromModel. GetEscalaAvaliacao picks the
 * scale source from the activity type's configured assessment type, then appends grades this
 * enrolment already uses that the scale lacks.
 */
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.DALENSINOBASICO;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.Semestres;
using ServiceStack.OrmLite;
using SubSonic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;
using AtividadeExtraConfigTipo = InovarDal.IdentOrmModel.AtividadeExtraConfigTipo;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class AvaliacaoService
    {
        /// <summary>
        /// Rows follow the order of the periods from MomentosAvaliacaoHelper, one per period,
        /// whether or not a grade was saved for it.
        /// </summary>
        public static Result<List<AtividadesExtraAvaliacaoModel>> GetAvaliacaoPorMatricula(int idAtividadeAluno)
        {
            using (IDbConnection dbConnection = DBFactory.OpenDbConnection())
            {

                var atividadeAluno = dbConnection.GetById<AtividadeExtraAluno>(idAtividadeAluno);
                var avaliacaoAluno = dbConnection.SelectParam<AtividadeExtraAvaliacao>(x => x.IdAtividadeAluno == idAtividadeAluno);

                var result = new List<AtividadesExtraAvaliacaoModel>();
                int idAtividadeExtra = atividadeAluno.IdAtividade;
                var atividade = dbConnection.GetById<AtividadeExtra>(idAtividadeExtra);
                var momentos = MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(atividade.AnoLetivo);

                foreach (var momento in momentos)
                {
                    // Verificar se já existe a nota para este periodo
                    var avaliacao = avaliacaoAluno.Find(x => x.IdMomento == momento.Id);
                    // A period with no saved grade gets a new unsaved record whose Id stays at its
                    // default, so SaveAvaliacao will not look it up. If two saved grades share a
                    // period, Find returns the first.
                    if (avaliacao == null)
                    {
                        avaliacao = new AtividadeExtraAvaliacao
                        {
                            IdMomento = momento.Id,
                            IdAtividade = atividade.Id,
                            IdAtividadeAluno = idAtividadeAluno
                        };
                    }

                    var avaliacaoViewModel = new AtividadesExtraAvaliacaoModel
                    {
                        Id = avaliacao.Id,
                        IdMomento = avaliacao.IdMomento,
                        IdAtividadeAluno = avaliacao.IdAtividadeAluno,
                        IdAtividade = avaliacao.IdAtividade,
                        Sintese = avaliacao.Sintese,
                        Nota = avaliacao.Nota,
                        NotaDescricao = avaliacao.NotaDescricao,
                        PDAsFaltas = PDAsService.GetByAluno(dbConnection, momento, atividade.AnoLetivo, atividadeAluno, atividade.Id),
                        IsEnabled = momento.Fim > atividadeAluno.DataInicio
                    };
                    result.Add(avaliacaoViewModel);
                }

                return Result<List<AtividadesExtraAvaliacaoModel>>.FromOk(result);
            }
        }

        public static Result SaveAvaliacao(AtividadesExtraAvaliacaoModel avaliacao, string user, string ip)
        {
            // The user string is built outside the try, so an exception here reaches the caller
            // instead of becoming an error result.
            var userIp = GetUser(user, ip);
            try
            {
                using (IDbConnection dbConnection = DBFactory.OpenDbConnection())
                {
                    AtividadeExtraAvaliacao avaliacaoDB = null;
                    if (avaliacao.Id > 0)
                    {
                        avaliacaoDB = dbConnection.GetById<AtividadeExtraAvaliacao>(avaliacao.Id);
                    }

                    if (avaliacaoDB == null)
                    {
                        avaliacaoDB = new AtividadeExtraAvaliacao();
                    }

                    // The record sent to Save is always built from the incoming model by
                    // FromModel, so every saved field, Id included, comes from the request.
                    avaliacaoDB = FromModel(avaliacao);
                    dbConnection.Save(avaliacaoDB, userIp);
                    return Result.FromOk();
                }
            }
            catch
            {
                // Any exception raised while opening the connection or saving ends up here and
                // returns an error result with an empty message.
                return Result.FromError("");
            }
        }

        // Escala padrão: lê da tabela de avaliação qualitativa + quantitativa
        private static List<EscalaAvaliacaoItem> DaEscalaDoTipo(int idTipoAvaliacao)
        {
            // Takes active rows for this assessment type with Fk_Escola equal to 1, sorted by
            // Ordem, and drops rows with blank values. Rows whose trimmed Valor matches keep only
            // the first in that order, so "B" and "B " give a single item.
            return DB.Select()
                .From(TabelaAvaliacaoQuantitativaQualitativa.Schema)
                .Where(TabelaAvaliacaoQuantitativaQualitativa.Columns.Fk_TipoAvaliacao).IsEqualTo(idTipoAvaliacao)
                .And(TabelaAvaliacaoQuantitativaQualitativa.Columns.Fk_Escola).IsEqualTo(1)
                .And(TabelaAvaliacaoQuantitativaQualitativa.Columns.Activo).IsEqualTo(true)
                .OrderAsc(TabelaAvaliacaoQuantitativaQualitativa.Columns.Ordem)
                .ExecuteAsCollection<TabelaAvaliacaoQuantitativaQualitativaCollection>()
                .GetList()
                .Where(x => !string.IsNullOrWhiteSpace(x.Valor))
                .GroupBy(x => x.Valor.Trim())
                .Select(g => g.First())
                .Select(x => new EscalaAvaliacaoItem
                {
                    Id = x.Pk_TabelaAvaliacaoQuantitativaQualitativa,
                    Valor = x.Valor,
                    Descricao = x.Descricao
                })
                .ToList();
        }

        public static string GetUser(string user, string ip)
        {
            // Delegates to UtilService.BuildBySubSonic, passing the user, the IP and 250
            // unchanged.
            return InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
        }

        /// <summary>
        /// A null model gives an empty entity. An empty Nota makes both Nota and NotaDescricao
        /// null, so a description such as "Bom" sent without a grade is not stored.
        /// </summary>
        private static AtividadeExtraAvaliacao FromModel(AtividadesExtraAvaliacaoModel model)
        {
            if (model == null)
                return new AtividadeExtraAvaliacao();

            return new AtividadeExtraAvaliacao
            {
                Id = model.Id,
                IdMomento = model.IdMomento,
                IdAtividadeAluno = model.IdAtividadeAluno,
                IdAtividade = model.IdAtividade,
                Sintese = model.Sintese,
                Nota = string.IsNullOrEmpty(model.Nota) ? null : model.Nota,
                NotaDescricao = string.IsNullOrEmpty(model.Nota) ? null : model.NotaDescricao,
            };
        }

        // Escala da atividade: conforme o tipo de avaliação configurado para o tipo de atividade
        public static Result<List<EscalaAvaliacaoItem>> GetEscalaAvaliacao(int idAtividadeAluno)
        {
            var config = new InovarServices.ConfigInovarAlunosManager(InovarMais.Core.Shared.AppItem.Alunos);
            // When NorvoVex31Maio returns false, an empty scale comes back before any database
            // work.
            if (!config.NorvoVex31Maio())
                return Result<List<EscalaAvaliacaoItem>>.FromOk(new List<EscalaAvaliacaoItem>());

            using (IDbConnection dbConnection = DBFactory.OpenDbConnection())
            {
                var atividadeAluno = dbConnection.GetById<AtividadeExtraAluno>(idAtividadeAluno);
                var atividade = dbConnection.GetById<AtividadeExtra>(atividadeAluno.IdAtividade);
                var configTipo = dbConnection.FirstOrDefault<AtividadeExtraConfigTipo>(x => x.AnoLetivo == atividade.AnoLetivo && x.Tipo == atividade.Tipo);

                // With no config for the year and type, or an assessment type of 0, there is no
                // scale to offer.
                if (configTipo == null || configTipo.IdTipoAvaliacao == 0)
                    return Result<List<EscalaAvaliacaoItem>>.FromOk(new List<EscalaAvaliacaoItem>());

                // Qualitativo = 5: escala baseada no nível de ensino do aluno
                var escala = configTipo.IdTipoAvaliacao == 5
                    ? DaEscalaQualitativaDoAluno(atividadeAluno.IdAluno, atividade.AnoLetivo)
                    : DaEscalaDoTipo(configTipo.IdTipoAvaliacao);

                // Adicionar valores já usados nesta inscrição que não estão na escala
                var valoresUsados = dbConnection.SelectParam<AtividadeExtraAvaliacao>(x =>
                        x.IdAtividadeAluno == idAtividadeAluno)
                    .Where(x => !string.IsNullOrWhiteSpace(x.Nota)
                                && !escala.Any(e => e.Valor.Trim() == x.Nota.Trim()))
                    .GroupBy(x => x.Nota.Trim())
                    .Select(g => g.First())
                    .Select(x => new EscalaAvaliacaoItem { Valor = x.Nota, Descricao = x.NotaDescricao })
                    .ToList();

                // The added values go after the configured scale, so the configured order is kept
                // at the top of the list.
                escala.AddRange(valoresUsados);
                return Result<List<EscalaAvaliacaoItem>>.FromOk(escala);
            }
        }

        private static List<EscalaAvaliacaoItem> DaEscalaQualitativaDoAluno(int idAluno, int anoLetivo)
        {
            // Gets the student's enrolment key for the year, then the grade level weighed by age,
            // then that level's teaching level. It lists that teaching level's qualitative
            // assessment types with the same blank filter and trimmed-value dedupe as
            // DaEscalaDoTipo.
            var pkMatricula = new MatriculaService().GetPKMatricula(idAluno, anoLetivo);
            var nivel = new MatriculaService().DaNivelDaMatriculaPonderandoAIdade(pkMatricula, anoLetivo);
            var nivelEnsino = new CurriculosService().DaIDNivelEnsinoDoAnoEscolar(nivel);
            return new TipoAvaliacaoService()
                .DaListaTipoAvaliacao(TipoAvaliacao.TipoAvaliacao.QUALITATIVO, nivelEnsino)
                .Where(x => !string.IsNullOrWhiteSpace(x.Valor))
                .GroupBy(x => x.Valor.Trim())
                .Select(g => g.First())
                .Select(x => new EscalaAvaliacaoItem
                {
                    Id = x.PK_TipoAvaliacao,
                    Valor = x.Valor,
                    Descricao = x.Descricao
                })
                .ToList();
        }
    }
}
