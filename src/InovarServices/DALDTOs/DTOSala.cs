/*
 * Carries a room's key, abbreviation, and active and available flags.
 */
namespace InovarServices.DALDTOs
{
    public class DTOSala
    {
        public int Pk_Sala { get; set; }
        public string Abreviatura { get; set; }
        public bool Activa { get; set; }
        public bool Disponivel { get; set; }
    }
}
