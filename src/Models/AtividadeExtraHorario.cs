/*
 * Models for extra-activity scheduling. They describe rooms and their availability, and a request
 * to generate schedules over a date range from per-activity settings (teachers, time config,
 * optional room). They also cover a calendar event with its summary and permission flags, and
 * requests to delete or copy events in a range. Result from the responses namespace lets an event
 * carry a success flag plus a message.
 */
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Models
{

    #region Sala Specific

    public class Sala
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public bool Ativa { get; set; }
    }

    /// <summary>
    /// Adds an availability flag to a room, so a room can be active yet not free.
    /// </summary>
    public class SalaDisponivel : Sala
    {
        public bool Disponivel { get; set; }
    }

    #endregion

    #region Horarios Generate

    public class AtividadeExtraGerarHorario
    {
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        /// <summary>
        /// Each entry gives the teachers, schedule settings and optional room for one activity in
        /// the range from Inicio to Fim.
        /// </summary>
        public List<ConfigAtividadeExtraHorario> Dados { get; set; }
        public bool EliminaHorarios { get; set; }
    }

    /// <summary>
    /// Besides IdAtividade, it inherits Id and Nome from BaseModel.
    /// </summary>
    public class ConfigAtividadeExtraHorario : BaseModel
    {
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public List<AtividadeExtraTecnico> Professores { get; set; }
        public AtividadeExtraConfigHorario Horario { get; set; }
        public int? IdSala { get; set; }
        /// <summary>
        /// Holds teachers as plain ids, next to the Professores list of full objects.
        /// </summary>
        public List<int> IdsProfessores { get; set; }
    }

    #endregion

    #region Eventos

    public class AtividadeExtraHorario
    {
        public int Id { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Descricao { get; set; }
        public int? IdSumario { get; set; }
        public int? IdSala { get; set; }
        public bool TemSumarioDoProfessor { get; set; }
        public bool TemFaltaProfessor { get; set; }
        public string Sumario { get; set; }
        public List<int> IdProfessores { get; set; }
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public int IdProfessor { get; set; }
        public string Sala { get; set; }
        public bool EliminaSumario { get; set; }
        /// <summary>
        /// A Result instead of a bool, so a refusal can carry a message, like the Result built with
        /// a flag and text in BuildResult.
        /// </summary>
        public Result PodeEscreverSumario { get; set; }
        public bool PodeEditarFaltas { get; set; }
    }

    public class EventoToDelete
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        /// <summary>
        /// Nullable, so a delete request may give a weekday or leave it out.
        /// </summary>
        public int? DiaSemana { get; set; }
        public bool EliminaSumario { get; set; }
    }

    public class EventosToCopy
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        /// <summary>
        /// A second date range next to Inicio and Fim; copying uses two windows.
        /// </summary>
        public DateTime InicioSemana { get; set; }
        public DateTime FimSemana { get; set; }
    }

    #endregion

}
