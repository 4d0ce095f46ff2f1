/*
 * Carries a record id with the new observation text to update.
 */
namespace galnevex.Services.AtividadesExtra.Models
{
    public class AtividadeExtraObsUpdate
    {
        public int Id { get; set; }
        public string Observacoes { get; set; }
    }
}
