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

    /// <summary>A student placed in a class.</summary>
    public class DTOAlunoMatriculaSimples
    {
        public int IdAluno { get; set; }
        public string Nome { get; set; }
        public int NumeroOrdem { get; set; }
        public int Processo { get; set; }
        public int IdMatricula { get; set; }
    }

    /// <summary>A student on a photo roster.</summary>
    public class DTOAlunoRelacaoTurma
    {
        public int Processo { get; set; }
        public string Nome { get; set; }
        public byte[] Foto { get; set; }
    }

    /// <summary>A school of the group (table Escola).</summary>
    public class DTOEscola
    {
        public int Id { get; set; }
        public string NomeEscola { get; set; }
    }
}
