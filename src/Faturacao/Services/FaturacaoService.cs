/*
 * Reads the billing plans of one school year from table PlanoFaturacao as a map from plan Id to
 * description, on a connection opened and disposed within the call.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using static InovarDal.IdentDataConnection;

namespace Faturacao.Services
{
    /// <summary>The school's billing module: its plans (table PlanoFaturacao) of each school year.</summary>
    public class FaturacaoService
    {
        /// <summary>
        /// A year with no plans gives an empty dictionary, and a repeated Id makes ToDictionary
        /// throw.
        /// </summary>
        public Dictionary<int, string> GetDictIdPlanoDescricao(int anoLetivo)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<(int Id, string Descricao)>("SELECT Id, Descricao FROM PlanoFaturacao WHERE AnoLetivo = @anoLetivo ORDER BY Id", new { anoLetivo })
                    .ToDictionary(x => x.Id, x => x.Descricao);
        }
    }
}
