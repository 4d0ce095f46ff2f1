using System;

namespace InovarDal.IdentOrmModel
{
    /// <summary>
    /// Table AtividadeExtraAluno: one student's enrolment in an activity.
    /// </summary>
    public class AtividadeExtraAluno
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
        public int? IdPercurso { get; set; }
        public int? IdHorario { get; set; }
        public DateTime DataInscricao { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public bool Cancelada { get; set; }
        public bool ListaEspera { get; set; }
        public string Observacoes { get; set; }
    }
}
