/*
 * Declares the school-level DAL's query entry point and the table mapping for assessment scale
 * values. DB.Select builds a SubSonic SqlQuery over the requested columns. The Schema and Columns
 * constants give callers the table and column names for From and Where clauses, as Configuracao's
 * lookup uses them.
 */
using SubSonic;
using static InovarDal.IdentDataConnection;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>The queries of the school-level DAL.</summary>
    public static class DB
    {
        /// <summary>
        /// The query is handed the factory method itself, not an opened connection, so no
        /// connection is opened here.
        /// </summary>
        public static SqlQuery Select(params string[] columns) => new SqlQuery(DBFactory.OpenDbConnection, columns);
    }

    /// <summary>A value of an assessment scale (qualitative or quantitative) of an assessment type.</summary>
    public class TabelaAvaliacaoQuantitativaQualitativa
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table("TabelaAvaliacaoQuantitativaQualitativa");

        /// <summary>
        /// Callers pass these constants to Where instead of spelling column names, so a renamed
        /// column is changed in one place.
        /// </summary>
        public static class Columns
        {
            public const string Pk_TabelaAvaliacaoQuantitativaQualitativa = "Pk_TabelaAvaliacaoQuantitativaQualitativa";
            public const string Fk_TipoAvaliacao = "Fk_TipoAvaliacao";
            public const string Fk_Escola = "Fk_Escola";
            public const string Activo = "Activo";
            public const string Ordem = "Ordem";
        }

        public int Pk_TabelaAvaliacaoQuantitativaQualitativa { get; set; }
        public int Fk_TipoAvaliacao { get; set; }
        public int Fk_Escola { get; set; }
        public bool Activo { get; set; }
        public int Ordem { get; set; }
        public string Valor { get; set; }
        public string Descricao { get; set; }
    }

    public class TabelaAvaliacaoQuantitativaQualitativaCollection : ActiveList<TabelaAvaliacaoQuantitativaQualitativa> { }
}
