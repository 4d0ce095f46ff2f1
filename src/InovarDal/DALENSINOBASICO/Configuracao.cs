using System.Linq;
using SubSonic;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>A school's general settings (table Configuracao), loaded by a column's value.</summary>
    public class Configuracao
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table("Configuracao");

        public static class Columns
        {
            public const string Fk_Escola = "Fk_Escola";
        }

        public int Fk_Escola { get; set; }
        public bool OrdenarPautasAlfabeticamente { get; set; }

        public Configuracao() { }

        /// <summary>The first row whose column holds the value; a new, empty one when there is none.</summary>
        public Configuracao(string column, object value)
        {
            var row = DB.Select().From(Schema).Where(column).IsEqualTo(value).ExecuteAsCollection<ConfiguracaoCollection>().GetList().FirstOrDefault();
            if (row == null) return;
            Fk_Escola = row.Fk_Escola;
            OrdenarPautasAlfabeticamente = row.OrdenarPautasAlfabeticamente;
        }
    }

    public class ConfiguracaoCollection : ActiveList<Configuracao> { }
}
