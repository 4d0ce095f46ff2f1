/*
 * Holds the data for the activity timetable reports: a header with the student, number, class and
 * school year, and a list of rows, one per enrolment. Each row keeps its slots (day and hour
 * pairs) and its teachers as fixed, numbered string properties rather than lists. PorAluno and
 * PorTurma are Telerik Report subclasses that only set their display name, and nothing here ties
 * them to this data.
 */
using System.Collections.Generic;
using Telerik.Reporting;

namespace Relatorios.Alunos.AtividadesExtra
{
    /// <summary>The timetable of a student's activities (per student, or per class).</summary>
    public class PorAlunoTurma
    {
        public string Aluno { get; set; }
        public string Numero { get; set; }
        public string Turma { get; set; }
        public string AnoLetivo { get; set; }
        public List<Linha> Linhas { get; set; }

        /// <summary>One enrolment: the activity, its first three slots and its teachers.</summary>
        public class Linha
        {
            public string Numero { get; set; }
            public string Nome { get; set; }
            public string Atividade { get; set; }
            public string Tipo { get; set; }
            /// <summary>
            /// Dates are held as strings, so their format is whatever the code that fills the row
            /// writes, and nothing here parses or orders them.
            /// </summary>
            public string DataInicio { get; set; }
            public string DataTermo { get; set; }
            public string Dia1 { get; set; }
            public string Hora1 { get; set; }
            public string Dia2 { get; set; }
            public string Hora2 { get; set; }
            public string Dia3 { get; set; }
            public string Hora3 { get; set; }
            /// <summary>
            /// A row has room for five teachers, and a sixth has no property to go in.
            /// </summary>
            public string TecnicoProfOrientador1 { get; set; }
            public string TecnicoProfOrientador2 { get; set; }
            public string TecnicoProfOrientador3 { get; set; }
            public string TecnicoProfOrientador4 { get; set; }
            public string TecnicoProfOrientador5 { get; set; }
        }
    }

    /// <summary>A student's activities timetable.</summary>
    public class PorAluno : Report
    {
        public PorAluno() { Name = "Atividades do aluno"; }
    }

    /// <summary>The activities timetable of a class's students.</summary>
    public class PorTurma : Report
    {
        public PorTurma() { Name = "Atividades da turma"; }
    }
}
