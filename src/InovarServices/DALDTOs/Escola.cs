namespace InovarServices.DALDTOs
{
    /// <summary>A teacher, from table Professor.</summary>
    public class DTOProfessor
    {
        public int PK_Professor { get; set; }
        public string Nome { get; set; }
        public string NomeReduzido { get; set; }
    }

    /// <summary>A school year taught in a school year of the calendar, with its teaching level.</summary>
    public class DTOAnoNivel
    {
        public int IdAno { get; set; }
        public string Ano { get; set; }
        public int IdNivel { get; set; }
    }
}
