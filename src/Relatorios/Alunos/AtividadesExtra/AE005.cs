/*
 * Defines the AE005 photo listing report. The constructor stores the heading. AddSource then binds
 * an anonymous object to DataSource, holding that heading as Cabecalho and the given rows as
 * Linhas. Each Formula is one printed row with six fixed student slots, numbered 1 to 6.
 */
using System.Collections.Generic;
using System.Drawing;
using Telerik.Reporting;

namespace Relatorios.Alunos.AtividadesExtra
{
    /// <summary>AE005: the students of an activity with their photos, six to a row.</summary>
    public class AE005 : Report
    {
        private readonly Construtor cabecalho;

        public AE005(Construtor cabecalho, bool paginaPorTurma)
        {
            Name = "AE005 Relação de Alunos - Fotos";
            this.cabecalho = cabecalho;
        }

        /// <summary>
        /// Each call replaces DataSource, so only the rows from the last call are shown. The
        /// heading is always the one passed to the constructor.
        /// </summary>
        public void AddSource(List<Formula> linhas) => DataSource = new { Cabecalho = cabecalho, Linhas = linhas };

        /// <summary>The report's heading.</summary>
        public class Construtor
        {
            public string IDRelatorio { get; set; }
            public string Escola { get; set; }
            public string AnoLetivo { get; set; }
            public string Turma { get; set; }
        }

        /// <summary>One row of six students.</summary>
        public class Formula
        {
            /// <summary>
            /// A row with fewer than six students leaves the later slots at their defaults: number
            /// 0, with null photo, name and status.
            /// </summary>
            public int NumAluno_1 { get; set; }
            public Image Foto_1 { get; set; }
            public string NomeAluno_1 { get; set; }
            public string SituacaoAluno_1 { get; set; }
            public int NumAluno_2 { get; set; }
            public Image Foto_2 { get; set; }
            public string NomeAluno_2 { get; set; }
            public string SituacaoAluno_2 { get; set; }
            public int NumAluno_3 { get; set; }
            public Image Foto_3 { get; set; }
            public string NomeAluno_3 { get; set; }
            public string SituacaoAluno_3 { get; set; }
            public int NumAluno_4 { get; set; }
            public Image Foto_4 { get; set; }
            public string NomeAluno_4 { get; set; }
            public string SituacaoAluno_4 { get; set; }
            public int NumAluno_5 { get; set; }
            public Image Foto_5 { get; set; }
            public string NomeAluno_5 { get; set; }
            public string SituacaoAluno_5 { get; set; }
            public int NumAluno_6 { get; set; }
            public Image Foto_6 { get; set; }
            public string NomeAluno_6 { get; set; }
            public string SituacaoAluno_6 { get; set; }
        }
    }
}
