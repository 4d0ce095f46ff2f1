namespace InovarDal.DALIDENT
{
    /// <summary>The names of a school year (ano de escolaridade), from table AnoEscolar.</summary>
    public class NomeAnoEscolar
    {
        public int IdAno { get; set; }
        public string Nome { get; set; }
        public string NomeAbreviadoParaTurma { get; set; }
    }
}
