namespace InovarServices.DALDTOs
{
    /// <summary>A row of table TipoAvaliacao: an evaluation type or one value of a scale.</summary>
    public class DTOTipoAvaliacao
    {
        public int PK_TipoAvaliacao { get; set; }
        public string Valor { get; set; }
        public string Descricao { get; set; }
    }
}
