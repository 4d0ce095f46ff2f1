/*
 * Defines the report "Alunos por atividade" and the shape of its data. Dados carries the sheet
 * headings, the technicians and time slots, 31 day headings and the student lines. Each
 * CabecalhoDiaN heads the column whose cell on every Linha is DiaN, so the two sets of 31
 * properties line up by number.
 */
using System.Collections.Generic;
using Telerik.Reporting;

namespace Relatorios.Alunos.AtividadesExtra
{
    /// <summary>An activity's monthly attendance sheet: one column per lesson day of the month.</summary>
    public class AlunosPorAtividade : Report
    {
        /// <summary>
        /// Only the name is set here. No DataSource is bound, so the report stays empty until one
        /// is assigned.
        /// </summary>
        public AlunosPorAtividade() { Name = "Alunos por atividade"; }

        public class Dados
        {
            public string NomeAtividade { get; set; }
            public string AnoLetivo { get; set; }
            public string Mes { get; set; }
            /// <summary>
            /// TotalAlunos is text, so the count is formatted by whoever fills Dados and is not
            /// derived from Linhas.
            /// </summary>
            public string TotalAlunos { get; set; }
            /// <summary>
            /// A list rather than a single name, so one sheet can show several technicians.
            /// </summary>
            public List<string> Tecnicos { get; set; }
            public List<Horario> Horarios { get; set; }
            /// <summary>
            /// The 31 headings CabecalhoDia1 to CabecalhoDia31 fit the longest month. In shorter
            /// months the extra headings can stay null, along with the matching DiaN cells.
            /// </summary>
            public string CabecalhoDia1 { get; set; }
            public string CabecalhoDia2 { get; set; }
            public string CabecalhoDia3 { get; set; }
            public string CabecalhoDia4 { get; set; }
            public string CabecalhoDia5 { get; set; }
            public string CabecalhoDia6 { get; set; }
            public string CabecalhoDia7 { get; set; }
            public string CabecalhoDia8 { get; set; }
            public string CabecalhoDia9 { get; set; }
            public string CabecalhoDia10 { get; set; }
            public string CabecalhoDia11 { get; set; }
            public string CabecalhoDia12 { get; set; }
            public string CabecalhoDia13 { get; set; }
            public string CabecalhoDia14 { get; set; }
            public string CabecalhoDia15 { get; set; }
            public string CabecalhoDia16 { get; set; }
            public string CabecalhoDia17 { get; set; }
            public string CabecalhoDia18 { get; set; }
            public string CabecalhoDia19 { get; set; }
            public string CabecalhoDia20 { get; set; }
            public string CabecalhoDia21 { get; set; }
            public string CabecalhoDia22 { get; set; }
            public string CabecalhoDia23 { get; set; }
            public string CabecalhoDia24 { get; set; }
            public string CabecalhoDia25 { get; set; }
            public string CabecalhoDia26 { get; set; }
            public string CabecalhoDia27 { get; set; }
            public string CabecalhoDia28 { get; set; }
            public string CabecalhoDia29 { get; set; }
            public string CabecalhoDia30 { get; set; }
            public string CabecalhoDia31 { get; set; }
            public List<Linha> Linhas { get; set; }

            /// <summary>
            /// The start and end times are strings, not TimeSpan, so they are printed exactly as
            /// given and never parsed or checked.
            /// </summary>
            public class Horario
            {
                public string HoraInicio { get; set; }
                public string HoraFim { get; set; }
            }

            /// <summary>
            /// One student row: Numero and Nome identify the student, and Dia1 to Dia31 hold the
            /// text of each day column.
            /// </summary>
            public class Linha
            {
                public string Numero { get; set; }
                public string Nome { get; set; }
                public string Dia1 { get; set; }
                public string Dia2 { get; set; }
                public string Dia3 { get; set; }
                public string Dia4 { get; set; }
                public string Dia5 { get; set; }
                public string Dia6 { get; set; }
                public string Dia7 { get; set; }
                public string Dia8 { get; set; }
                public string Dia9 { get; set; }
                public string Dia10 { get; set; }
                public string Dia11 { get; set; }
                public string Dia12 { get; set; }
                public string Dia13 { get; set; }
                public string Dia14 { get; set; }
                public string Dia15 { get; set; }
                public string Dia16 { get; set; }
                public string Dia17 { get; set; }
                public string Dia18 { get; set; }
                public string Dia19 { get; set; }
                public string Dia20 { get; set; }
                public string Dia21 { get; set; }
                public string Dia22 { get; set; }
                public string Dia23 { get; set; }
                public string Dia24 { get; set; }
                public string Dia25 { get; set; }
                public string Dia26 { get; set; }
                public string Dia27 { get; set; }
                public string Dia28 { get; set; }
                public string Dia29 { get; set; }
                public string Dia30 { get; set; }
                /// <summary>
                /// Dia31 is the last cell, so a day beyond 31 has no column to appear in.
                /// </summary>
                public string Dia31 { get; set; }
            }
        }
    }
}
