namespace galnevex.Services.Models
{
    /// <summary>An id with its display name, for lists a caller picks from.</summary>
    public class NamedItem<T>
    {
        public T Id { get; set; }
        public string Nome { get; set; }

        public NamedItem() { }

        public NamedItem(T id, string nome)
        {
            Id = id;
            Nome = nome;
        }
    }
}
