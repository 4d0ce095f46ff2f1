namespace InovarServices.DTOConsultas
{
    /// <summary>The absence types by their IdTipoFalta; 99 is a deleted absence.</summary>
    public enum TipoFalta
    {
        Injustificada = 1,
        Material = 2,
        Disciplinar = 3,
        Justificada = 4,
        Pontualidade = 5,
        TPC = 6,
        Anulada = 99
    }
}
