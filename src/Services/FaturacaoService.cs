/*
 * Answers three independent billing queries for extracurricular activities in one school year:
 * whether billing is switched on, which billing plans exist, and which students are enrolled in
 * each activity. The plan query turns an id-to-description dictionary into named items wrapped in
 * an ok result. The enrolment query joins activities to their students, then fills in student
 * numbers and names from one batched lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using Faturacao.Services;
using ServiceStack.OrmLite;
using InovarMais.Core.Extensions.Collections;
using AtividadeExtra = InovarDal.IdentOrmModel.AtividadeExtra;
using AtividadeExtraAluno = InovarDal.IdentOrmModel.AtividadeExtraAluno;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class FaturacaoService
    {
        public static bool EstaLigadoFaturacao(int anoLetivo)
        {
            // Reads the billing flag from the general configuration row whose school year matches.
            return IdentDataConnection.GetScalar<AtividadeExtraConfigGeral, bool>(x => x.Faturacao, z => z.AnoLetivo == anoLetivo);
        }

        public static Result<List<NamedItem<int>>> GetPlanosFaturacao(int anoLetivo)
        {
            var descricoesPlanos = new global::Faturacao.Services.FaturacaoService().GetDictIdPlanoDescricao(anoLetivo);
            var planos = descricoesPlanos.Select(x => new NamedItem<int>(x.Key, x.Value)).ToList();
            return Result<List<NamedItem<int>>>.FromOk(planos);
        }

        public static List<AtividadeExtraFaturacao> ListaAlunosPorAtividade(int anoLetivo)
        {
            var select = new JoinSqlBuilder<AtividadeExtra, AtividadeExtra>()
                .Select<AtividadeExtra>(x => new { IdAtividade = x.Id, NomeAtividade = x.Nome })
                .Join<AtividadeExtra, AtividadeExtraAluno>(x => x.Id, z => z.IdAtividade)
                .Select<AtividadeExtraAluno>(x => new { IdAluno = x.IdAluno, DataInicio = x.DataInicio, DataFim = x.DataFim })
                .Where<AtividadeExtra>(x => x.AnoLetivo == anoLetivo)
                .And<AtividadeExtraAluno>(x => x.DataInicio != null);
            using (var dbConn = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // The column aliases in the select must match the AtividadeExtraFaturacao property
                // names so the rows map onto them.
                var lst = dbConn.SqlList<AtividadeExtraFaturacao>(select.ToSql());
                // Returns before the name lookup, so that lookup never runs with an empty id list.
                if (lst == null || !lst.Any())
                {
                    return new List<AtividadeExtraFaturacao>();
                }

                // Distinct ids mean a student enrolled in several activities is looked up once.
                var processosENomes = UtilService.HashProcessosENomesAlunos(lst.Select(x => x.IdAluno).Distinct().ToList());
                foreach (var afat in lst)
                {
                    // Students missing from the lookup get process 0 and an empty name.
                    var aluno = processosENomes.Try(afat.IdAluno, Tuple.Create(0, ""));
                    afat.Processo = aluno.Item1;
                    afat.NomeAluno = aluno.Item2;
                }

                return lst;
            }
        }
    }
}
