/*
 * Shared base giving an Id and a Nome to the models that derive from it.
 */
namespace galnevex.Services.AtividadesExtra.Models
{
    public class BaseModel
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }
}
