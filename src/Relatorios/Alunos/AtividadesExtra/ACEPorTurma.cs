/*
 * Defines the report "ACE por turma" and the shape of its data. Dados holds the class and
 * school-year headings and one Linha per student and slot, with every value already formatted as
 * text.
 */
using System.Collections.Generic;
using Telerik.Reporting;

namespace Relatorios.Alunos.AtividadesExtra
{
    /// <summary>A class's students in pathway-only activities, one line per slot.</summary>
    public class ACEPorTurma : Report
    {
        public ACEPorTurma() { Name = "ACE por turma"; }

        public class Dados
        {
            public string Turma { get; set; }
            public string AnoLetivo { get; set; }
            public List<Linha> Linhas { get; set; }

            public class Linha
            {
                public string Numero { get; set; }
                public string Aluno { get; set; }
                public string ACE { get; set; }
                public string Horario { get; set; }
            }
        }
    }
}
