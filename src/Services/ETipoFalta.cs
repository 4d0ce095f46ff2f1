namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The absence types by their IdTipoFalta, as FaltasService writes them; 99 is a deleted absence.</summary>
    public enum ETipoFalta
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
