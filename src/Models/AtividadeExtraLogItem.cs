/*
 * Plain data shape for one extra-activity log entry, with the activity and student names, a
 * nullable student id, its author and an optional creation time.
 */
using System;

namespace galnevex.Services.AtividadesExtra.Models
{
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
