/*
 * Gives the images DAL its own DB.Select, which builds a SubSonic query over the shared connection
 * factory, and names the Imagem table and its student-key and image columns.
 */
using SubSonic;
using static InovarDal.IdentDataConnection;

namespace InovarDal.DALIMAGENS
{
    /// <summary>The queries of the images DAL.</summary>
    public static class DB
    {
        public static SqlQuery Select(params string[] columns) => new SqlQuery(DBFactory.OpenDbConnection, columns);
    }

    /// <summary>A student's photo (table Imagem).</summary>
    public class Imagem
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table("Imagem");

        public static class Columns
        {
            public const string Fk_Aluno = "Fk_Aluno";
            public const string ImagemX = "ImagemX";
        }
    }
}
