/*
 * Reads the guardian recorded on an enrolment. The query joins Matricula to EncarregadoEducacao
 * through Matricula.IdEncarregadoEducacao, and Dapper maps the columns onto
 * DadosEncarregadoEducacao by name.
 */
using System.Linq;
using Dapper;
using InovarMais.Core.Shared;
using static InovarDal.IdentDataConnection;

namespace InovarServices.GLOBAL_
{
    /// <summary>A student's guardian (encarregado de educação), from table EncarregadoEducacao.</summary>
    public class DadosEncarregadoEducacao
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public string Email { get; set; }
        public string EmailInstitucional { get; set; }
    }

    /// <summary>
    /// InovarServices.EnsinoBasico has a class with the same name, so callers choose between them
    /// by namespace.
    /// </summary>
    public class MatriculaService
    {
        /// <summary>The guardian recorded on the enrolment, or null.</summary>
        public DadosEncarregadoEducacao DaDadosEncarregadoEducacaoPelaMatricula(int pkMatricula, AppItem app)
        {
            // An unknown key, or an enrolment with no guardian, matches no row, so FirstOrDefault
            // gives null; if several rows match, only the first is used.
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DadosEncarregadoEducacao>(
                    "SELECT e.* FROM EncarregadoEducacao e JOIN Matricula m ON m.IdEncarregadoEducacao = e.Id WHERE m.PK_Matricula = @pkMatricula",
                    new { pkMatricula }).FirstOrDefault();
        }
    }
}
