using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices.EnsinoBasico
{
    public class CurriculosService
    {
        /// <summary>The teaching level (IdNivel) of a school year, or 0.</summary>
        public int DaIDNivelEnsinoDoAnoEscolar(int idAno)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.ExecuteScalar<int?>("SELECT IdNivel FROM AnoEscolar WHERE IdAno = @idAno", new { idAno }) ?? 0;
        }
    }

    public class TipoAvaliacaoService
    {
        /// <summary>The assessment types of one kind for a teaching level, in key order.</summary>
        public List<DTOTipoAvaliacao> DaListaTipoAvaliacao(TipoAvaliacao.TipoAvaliacao tipo, int idNivel)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOTipoAvaliacao>("SELECT * FROM TipoAvaliacao WHERE Tipo = @tipo AND IdNivel = @idNivel ORDER BY PK_TipoAvaliacao", new { tipo = (int)tipo, idNivel }).ToList();
        }
    }
}
