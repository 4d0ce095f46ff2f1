using System;

namespace galnevex.Services.AtividadesExtra.Models
{
    public class EscalaAvaliacaoItem
    {
        public int Id { get; set; }
        public string Valor { get; set; }
        public string Descricao { get; set; }
    }
    public class AtividadeExtraHorarioEscolha
    {
        public int IdAtividade { get; set; }
        public int IdHorario { get; set; }
    }
    public class AtividadeExtraLogItem
    {
        public int Id { get; set; }
        public string Descricao { get; set; }
        public string NomeAtividade { get; set; }
        public int? IdAluno { get; set; }
        public string NomeAluno { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
    }
}
