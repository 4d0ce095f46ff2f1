/*
 * Models for behaviour records. Each record ties a student to a teacher, a date and a time slot,
 * with a description, a grade, and flags for informing the direction and the EE. The
 * extra-activity variant adds the activity and summary ids. The grade model lists a grade's
 * description and whether it is positive, active or the default.
 */
using System;

namespace galnevex.Services.AtividadesExtra.Models
{
    public class AtividadeExtraComportamento : RegistoComportamento
    {
        public int IdAtividade { get; set; }
        public int IdSumario { get; set; }
    }

    public class RegistoComportamento
    {
        public int Id { get; set; }
        public int IdAluno { get; set; }
        public int IdProfessor { get; set; }
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Stored as an int; GrauComportamento describes each grade separately through its own Id
        /// and Grau fields.
        /// </summary>
        public int Grau { get; set; }
        public bool DarConhecimentoDirecao { get; set; }
        public bool DarConhecimentoEE { get; set; }
    }

    public class GrauComportamento
    {
        public int Id { get; set; }
        public int Grau { get; set; }
        public string Descricao { get; set; }
        public bool Positivo { get; set; }
        public bool Ativo { get; set; }
        public bool IsDefault { get; set; }
    }
}
