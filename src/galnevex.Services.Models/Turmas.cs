using InovarMais.Core.Shared;

namespace galnevex.Services.Models
{
    /// <summary>A class, as a caller picks it: the application it belongs to and its key.</summary>
    public class TurmaSimplesModel
    {
        public AppItem App { get; set; }
        public int IdTurma { get; set; }
    }

    /// <summary>A class with its school year and school.</summary>
    public class TurmaModel
    {
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public int IdAno { get; set; }
        public string Ano { get; set; }
        public int IdEscola { get; set; }
        public string Escola { get; set; }
        public AppItem App { get; set; }
    }

    /// <summary>A student with number, name and class.</summary>
    public class AlunoModel
    {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string Nome { get; set; }
        public int IdTurma { get; set; }
        public string Ano { get; set; }
        public string Turma { get; set; }
    }
}
