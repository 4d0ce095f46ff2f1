namespace TipoAvaliacao
{
    /// <summary>The kinds of assessment type (column Tipo of table TipoAvaliacao).</summary>
    public enum TipoAvaliacao
    {
        QUANTITATIVO = 1,
        QUALITATIVO = 2
    }
}
