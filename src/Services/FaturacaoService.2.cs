/*
 * Reads the extra-activity billing flag for a school year, lists billing plans as id and
 * description pairs, and builds the list of enrolled students per activity with their process
 * number and name. The methods are static and independent of each other, and they keep no shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarServices.EnsinoBasico;
using ServiceStack.OrmLite;


namespace galnevex.Services.AtividadesExtra.Services
{
    public class FaturacaoService
    {
        /// <summary>
        /// Returns the Faturacao flag of the general config row whose AnoLetivo matches.
        /// </summary>
        public static bool EstaLigadoFaturacao(int anoLetivo)
        {
            return IdentDataConnection.GetScalar<AtividadeExtraConfigGeral, bool>(
                x => x.Faturacao, 
                z => z.AnoLetivo == anoLetivo);
        }

        public static Result<List<NamedItem<int>>> GetPlanosFaturacao(int anoLetivo)
        {
            // Fully qualified to reach the other FaturacaoService class, not this one.
            var faturacaoService = new Faturacao.Services.FaturacaoService();
            var dictPlanos = faturacaoService.GetDictIdPlanoDescricao(anoLetivo);
            
            // Each dictionary key becomes the item id and its value the description.
            var planos = dictPlanos.Select(x => new NamedItem<int>(x.Key, x.Value)).ToList();
            
            return Result<List<NamedItem<int>>>.FromOk(planos);
        }

        public static List<AtividadeExtraFaturacao> ListaAlunosPorAtividade(int anoLetivo)
        {
            using (var connection = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Joins activities to their student enrolments, keeping the given year and only
                // enrolments with a start date, and maps the aliased columns onto
                // AtividadeExtraFaturacao.
                var joinSql = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                    .Select<AtividadeExtra>(x => new { IdAtividade = x.Id, NomeAtividade = x.Nome })
                    .Join<AtividadeExtra, AtividadeExtraAluno>(x => x.Id, z => z.IdAtividade)
                    .Select<AtividadeExtraAluno>(x => new { IdAluno = x.IdAluno, DataInicio = x.DataInicio, DataFim = x.DataFim })
                    .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                    .And<AtividadeExtraAluno>(x => x.DataInicio != null);

                var sql = joinSql.ToSql();
                var result = connection.SqlList<AtividadeExtraFaturacao>(sql);
                
                // Returns early with an empty list, so no student lookup runs.
                if (result == null || !result.Any())
                    return new List<AtividadeExtraFaturacao>();

                // A student in several activities is looked up once.
                var idsAlunos = result.Select(x => x.IdAluno).Distinct().ToList();
                var alunos = UtilService.HashProcessosENomesAlunos(idsAlunos);

                foreach (var item in result)
                {
                    // Passes process 0 and an empty name as the default for the lookup.
                    var aluno = alunos.Try(item.IdAluno, Tuple.Create(0, string.Empty));
                    item.Processo = aluno.Item1;
                    item.NomeAluno = aluno.Item2;
                }

                return result;
            }
        }
    }
}
