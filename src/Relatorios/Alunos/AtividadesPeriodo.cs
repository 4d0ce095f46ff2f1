namespace Relatorios.Alunos
{
    /// <summary>The activities part of a student's term report.</summary>
    public class AtividadesPeriodo
    {
        /// <summary>One activity's line: its term attendance and note.</summary>
        public class Formula
        {
            public string Nome { get; set; }
            public string Periodo { get; set; }
            public int APrevistas { get; set; }
            public int ADadas { get; set; }
            public int AAssistidas { get; set; }
            public int FInjustificadas { get; set; }
            public int FJustificadas { get; set; }
            public string Nota { get; set; }
        }
    }
}
