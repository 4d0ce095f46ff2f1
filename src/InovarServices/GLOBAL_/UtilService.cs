using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_
{
    public class UtilService
    {
        /// <summary>The evaluation types (table TipoAvaliacao) with the given keys, in key order.</summary>
        public List<DTOTipoAvaliacao> DaListaTipoAvaliacao(int[] ids)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOTipoAvaliacao>("SELECT * FROM TipoAvaliacao WHERE PK_TipoAvaliacao IN @ids ORDER BY PK_TipoAvaliacao", new { ids }).ToList();
        }
    }
}
