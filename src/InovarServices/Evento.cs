/*
 * Holds one entry of a student's agenda as a plain data object. Evento carries twelve settable
 * properties, all filled in one step by its constructor, and Enumeracoes.FonteAgenda tags which
 * source produced the entry.
 */
using System;

namespace InovarServices
{
    public static class Enumeracoes
    {
        /// <summary>Where an agenda entry comes from.</summary>
        public enum FonteAgenda
        {
            /// <summary>
            /// AtividadesExtra is the only member, so it is also the enum's default value 0.
            /// </summary>
            AtividadesExtra
        }
    }

    /// <summary>One entry of a student's agenda.</summary>
    public class Evento
    {
        public DateTime Dia { get; set; }
        public string Acontecimento { get; set; }
        public string Titulo { get; set; }
        public string Responsavel { get; set; }
        public string Descricao { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public Enumeracoes.FonteAgenda Fonte { get; set; }
        public string Cor { get; set; }
        public bool SoInicio { get; set; }
        public string Hora { get; set; }
        public int IdOrigem { get; set; }

        /// <summary>
        /// Each argument is copied to the property of the same name with no checks, so Fim is not
        /// compared with Inicio and null strings stay null.
        /// </summary>
        public Evento(DateTime dia, string acontecimento, string titulo, string responsavel, string descricao, DateTime inicio, DateTime fim,
            Enumeracoes.FonteAgenda fonte, string cor, bool soInicio, string hora, int idOrigem)
        {
            Dia = dia; Acontecimento = acontecimento; Titulo = titulo; Responsavel = responsavel; Descricao = descricao;
            Inicio = inicio; Fim = fim; Fonte = fonte; Cor = cor; SoInicio = soInicio; Hora = hora; IdOrigem = idOrigem;
        }
    }
}
