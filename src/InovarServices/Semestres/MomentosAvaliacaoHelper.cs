using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;
using static InovarDal.IdentDataConnection;

namespace InovarServices.Semestres
{
    public static class MomentosAvaliacaoHelper
    {
        /// <summary>The assessment periods (table OrganizacaoPeriodo) of the school year, by start.</summary>
        public static List<OrganizacaoPeriodo> GetMomentosOuPeriodosByAnoLetivo(int anoLetivo)
            => DBFactory.SelectParam<OrganizacaoPeriodo>(x => x.AnoLetivo == anoLetivo).OrderBy(x => x.Inicio).ToList();
    }
}
