/*
 * Data models for absences in extra activities. They cover absence tallies per student and period,
 * absence counts per activity date, single absence records, and a justification request that holds
 * a list of Falta entries. The file also has the evaluation model that can embed a tally, and the
 * summary models that group each student's absences with teacher signatures. Only the
 * justification model has logic: it reads and writes the justification motive on the Falta entries
 * whose IdTipoFalta equals the Justificada value of ETipoFalta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.Services.AtividadesExtra.Services;

namespace galnevex.Services.AtividadesExtra.Models
{
    #region Faltas

    /// <summary>
    /// Adds the period and the student record id to the inherited tallies, so one tally can be tied
    /// to one student and one period.
    /// </summary>
    public class PDAsFaltasAlunoMomento : PDAsFaltas
    {
        public int Periodo { get; set; }
        public int IdRegistoAluno { get; set; }
    }

    public class PDAsFaltas
    {
        public int Previstas { get; set; }
        public int Dadas { get; set; }
        public int Assistidas { get; set; }
        public int FI { get; set; }
        public int FJ { get; set; }
        public int FD { get; set; }
    }

    public class AtividadeExtraFaltas
    {
        public int IdAtividade { get; set; }
        public DateTime Data { get; set; }
        public string NomeAtividade { get; set; }
        public int IdAluno { get; set; }
        public int AnoLetivo { get; set; }
        public int FI { get; set; }
        public int FJ { get; set; }
        public int FM { get; set; }
        public int FD { get; set; }
        public int FP { get; set; }
        public int TPC { get; set; }
    }

    public class AtividadeExtraFaltaDetalhe
    {
        public int Id { get; set; }
        public int IdTipoFalta { get; set; }
        public DateTime Data { get; set; }
        public string Tempo { get; set; }
        public int IdProfessor { get; set; }
        public int IdAtividade { get; set; }
    }

    public class AtividadeExtraFaltaJustificar
    {
        public int IdAtividade { get; set; }
        public int IdSumario { get; set; }
        public DateTime Data { get; set; }
        public string NomeAtividade { get; set; }
        public int IdAluno { get; set; }
        public string Tempo { get; set; }
        public List<Falta> Faltas { get; set; }

        /// <summary>
        /// Takes the first Falta of the Justificada type in list order and returns its motive. For
        /// example, with justified entries holding motives 5 and 7, the result is 5. If there is no
        /// justified entry, DefaultIfEmpty supplies a placeholder whose motive is 0. If the first
        /// justified entry has a null motive, the ?? turns it into 0. So 0 means "none", and Faltas
        /// must be non-null before this is called.
        /// </summary>
        public int GetMotiveId()
        {
            return Faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada).DefaultIfEmpty(new Falta { IdMotivoJustificacao = 0 }).FirstOrDefault()
                .IdMotivoJustificacao ?? 0;
        }

        /// <summary>
        /// Writes the same motive, which may be null, to every justified entry and leaves other
        /// types unchanged. After SetMotiveID(null), GetMotiveId returns 0.
        /// </summary>
        public void SetMotiveID(int? idMotive)
        {
            foreach (var item in Faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada))
                item.IdMotivoJustificacao = idMotive;
        }
    }

    #endregion

    #region Avaliação

    /// <summary>
    /// Id and Nome come from BaseModel, next to the moment, enrollment and activity ids.
    /// </summary>
    public class AtividadesExtraAvaliacaoModel : BaseModel
    {
        public int IdMomento { get; set; }
        public int IdAtividadeAluno { get; set; }
        public int IdAtividade { get; set; }
        public string Sintese { get; set; }
        /// <summary>
        /// Starts out null, so code that reads this model must check it before reading the tallies.
        /// </summary>
        public PDAsFaltas PDAsFaltas { get; set; } = null;
        public bool IsEnabled { get; set; }
    }

    #endregion

    #region Sumário

    public class AlunoFaltas
    {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public List<Falta> Faltas { get; set; }
    }

    /// <summary>
    /// IdMotivoJustificacao is nullable. GetMotiveId maps null to 0, and SetMotiveID can write null
    /// back.
    /// </summary>
    public class Falta
    {
        public int Id { get; set; }
        public int IdTipoFalta { get; set; }
        public int IdAtividade { get; set; }
        public bool Marcada { get; set; }
        public bool MarcadaApagar { get; set; }
        public int? IdMotivoJustificacao { get; set; }
    }

    /// <summary>
    /// One summary holds the activity and time slot, the text, the absences per student and the
    /// attendance of each teacher.
    /// </summary>
    public class AtividadeExtraSumario
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public int IdProfessor { get; set; }
        public string Atividade { get; set; }
        public int Numero { get; set; }
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Texto { get; set; }
        public List<AlunoFaltas> AlunosFaltas { get; set; }
        public List<SumarioAssinaturas> Professores { get; set; }
    }

    public class SumarioAssinaturas
    {
        public int IdProfessor { get; set; }
        public string NomeProfessor { get; set; }
        public bool Presente { get; set; }
    }

    #endregion

}
