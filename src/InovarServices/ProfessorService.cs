using System.Collections.Generic;
using System.Linq;
using Dapper;
using InovarServices.DALDTOs;
using static InovarDal.IdentDataConnection;

namespace InovarServices
{
    public class ProfessorService
    {
        /// <summary>The teachers of a staff group (Professor.Grupo), only those in service when emServico, by short name.</summary>
        public List<DTOProfessor> DaListaProfessores(int grupo, bool emServico)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Query<DTOProfessor>("SELECT * FROM Professor WHERE Grupo = @grupo AND (EmServico OR NOT @emServico) ORDER BY NomeReduzido", new { grupo, emServico }).ToList();
        }
    }
}
