/*
 * Plain data classes carry activity, enrolment, schedule, absence and grading values, and a few
 * members derive values from the fields they hold. Several types share fields through inheritance:
 * BaseModel supplies Id and Nome, AtividadeExtraSimples grows into AtividadeExtra and then
 * AtividadeExtraDoAluno, and PDAsFaltas, RegistoComportamento and AtividadeExtraPercursoSimples
 * are each extended with extra keys. The logic sits in a few places. The justification motive is
 * read and written across a list of Falta entries, and per-student matriculation outcomes are
 * folded into one Result. Capacity flags are computed from counters, and an enrolment row from the
 * data layer is turned into a history entry with a text state.
 */
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using InovarDal.IdentOrmModel;
using galnevex.Services.AtividadesExtra.Services;


namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>
    /// Shared identifier and name, inherited by many models below, so types such as
    /// AtividadeExtraAluno and AtividadeExtraTecnico expose Id and Nome besides their own keys.
    /// </summary>
    public class BaseModel { public int Id { get; set; } public string Nome { get; set; } }

    /// <summary>
    /// Adds period and student-record keys to the inherited PDAsFaltas counters, so one instance
    /// holds the counts for one student record in one period.
    /// </summary>
    public class PDAsFaltasAlunoMomento : PDAsFaltas {
        public int Periodo { get; set; }
        public int IdRegistoAluno { get; set; }
    }

    /// <summary>
    /// Absence counters that AtividadesExtraAvaliacaoModel embeds through its PDAsFaltas property;
    /// all counts are plain integers with no range check here.
    /// </summary>
    public class PDAsFaltas {
        public int Previstas { get; set; }
        public int Dadas { get; set; }
        public int Assistidas { get; set; }
        public int FI { get; set; }
        public int FJ { get; set; }
        public int FD { get; set; }
    }

    /// <summary>
    /// One row of absence counts per activity, date, student and school year, with each letter code
    /// held as its own counter.
    /// </summary>
    public class AtividadeExtraFaltas {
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

    /// <summary>
    /// Single absence entry; Tempo is text rather than a time value, so any ordering or parsing of
    /// it is left to the code that reads it.
    /// </summary>
    public class AtividadeExtraFaltaDetalhe {
        public int Id { get; set; }
        public int IdTipoFalta { get; set; }
        public DateTime Data { get; set; }
        public string Tempo { get; set; }
        public int IdProfessor { get; set; }
        public int IdAtividade { get; set; }
    }

    /// <summary>
    /// Justification request for the absences of one student in one summary; the motive is not a
    /// field here but is stored on the individual Falta entries.
    /// </summary>
    public class AtividadeExtraFaltaJustificar {
        public int IdAtividade { get; set; }
        public int IdSumario { get; set; }
        public DateTime Data { get; set; }
        public string NomeAtividade { get; set; }
        public int IdAluno { get; set; }
        public string Tempo { get; set; }
        public List<Falta> Faltas { get; set; }

        /// <summary>
        /// Takes the motive from the first Falta, in list order, whose IdTipoFalta is 4; Faltas
        /// must not be null, because Where throws on a null source.
        /// </summary>
        public int GetMotiveId()
        {
            // DefaultIfEmpty supplies a fallback Falta with motive 0 when nothing matches.
            // Example: entries of type 2 (motive 7) and type 4 (motive 3) give 3, while only the
            // type 2 entry gives 0.
            var justificada = Faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada).DefaultIfEmpty(new Falta { IdMotivoJustificacao = 0 }).FirstOrDefault();
            // A matching entry whose motive is null also yields 0, so a return of 0 cannot tell a
            // missing entry from an unset motive.
            return justificada.IdMotivoJustificacao.HasValue ? justificada.IdMotivoJustificacao.Value : 0;
        }

        /// <summary>
        /// Writes the same motive onto every Falta whose IdTipoFalta is 4 and leaves other entries
        /// untouched; null clears it, and nothing changes when no entry matches. The filter is
        /// lazy, but setting IdMotivoJustificacao does not change IdTipoFalta, so each match is
        /// visited once. Faltas must not be null.
        /// </summary>
        public void SetMotiveID(int? idMotive)
        {
            var justificadas = Faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada);
            foreach(var falta in justificadas) { falta.IdMotivoJustificacao = idMotive; }
        }
    }

    /// <summary>
    /// Grading entry of one enrolled student for one activity and moment; Nota and NotaDescricao
    /// are strings, so any scale value is kept as text, and PDAsFaltas carries the absence counts
    /// beside it.
    /// </summary>
    public class AtividadesExtraAvaliacaoModel : BaseModel {
        public int IdMomento { get; set; }
        public int IdAtividadeAluno { get; set; }
        public int IdAtividade { get; set; }
        public string Sintese { get; set; }
        public string Nota { get; set; }
        public string NotaDescricao { get; set; }
        public PDAsFaltas PDAsFaltas { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>
    /// One value of a grading scale; AtividadeExtraConfigGeralModel lists these in TiposAvaliacao.
    /// </summary>
    public class EscalaAvaliacaoItem {
        public int Id { get; set; }
        public string Valor { get; set; }
        public string Descricao { get; set; }
    }

    /// <summary>
    /// Absences of one student within a summary, collected in AtividadeExtraSumario.AlunosFaltas.
    /// </summary>
    public class AlunoFaltas {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public List<Falta> Faltas { get; set; }
    }

    /// <summary>
    /// Marcada and MarcadaApagar are independent flags on one absence; the nullable
    /// IdMotivoJustificacao is the field that GetMotiveId and SetMotiveID read and write.
    /// </summary>
    public class Falta {
        public int Id { get; set; }
        public int IdTipoFalta { get; set; }
        public int IdAtividade { get; set; }
        public bool Marcada { get; set; }
        public bool MarcadaApagar { get; set; }
        public int? IdMotivoJustificacao { get; set; }
    }


    /// <summary>
    /// Lesson summary of one activity with per-student absences and the teachers' signatures;
    /// HoraInicio and HoraFim are strings here, unlike the DateTime values in
    /// AtividadeExtraConfigHorario.
    /// </summary>
    public class AtividadeExtraSumario {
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




    /// <summary>
    /// Presence flag of one teacher on a summary.
    /// </summary>
    public class SumarioAssinaturas {
        public int IdProfessor { get; set; }
        public string NomeProfessor { get; set; }
        public bool Presente { get; set; }
    }


    /// <summary>
    /// Ties a behaviour record to an activity and a summary; every other field comes from
    /// RegistoComportamento.
    /// </summary>
    public class AtividadeExtraComportamento : RegistoComportamento {
        public int IdAtividade { get; set; }
        public int IdSumario { get; set; }
    }

    /// <summary>
    /// Behaviour record of one student written by one teacher; the two DarConhecimento flags are
    /// separate booleans, so either, both or neither may be set.
    /// </summary>
    public class RegistoComportamento {
        public int Id { get; set; }
        public int IdAluno { get; set; }
        public int IdProfessor { get; set; }
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Descricao { get; set; }
        public int Grau { get; set; }
        public bool DarConhecimentoDirecao { get; set; }
        public bool DarConhecimentoEE { get; set; }
    }

    /// <summary>
    /// Configurable behaviour level; Positivo, Ativo and IsDefault are independent flags, and
    /// nothing in this class stops several levels from being marked IsDefault.
    /// </summary>
    public class GrauComportamento {
        public int Id { get; set; }
        public int Grau { get; set; }
        public string Descricao { get; set; }
        public bool Positivo { get; set; }
        public bool Ativo { get; set; }
        public bool IsDefault { get; set; }
    }

    public class Sala {
        public int Id { get; set; }
        public string Nome { get; set; }
        public bool Ativa { get; set; }
    }

    /// <summary>
    /// Adds an availability flag to a room, so being Ativa and being Disponivel are held
    /// separately.
    /// </summary>
    public class SalaDisponivel : Sala { public bool Disponivel { get; set; } }

    /// <summary>
    /// Request to generate schedule events for one school year between Inicio and Fim from the
    /// entries in Dados; EliminaHorarios travels with it as a plain flag.
    /// </summary>
    public class AtividadeExtraGerarHorario {
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public List<ConfigAtividadeExtraHorario> Dados { get; set; }
        public bool EliminaHorarios { get; set; }
    }

    /// <summary>
    /// Holds the teachers twice, as AtividadeExtraTecnico objects in Professores and as plain ids
    /// in IdsProfessores; IdSala is nullable, so a room may be left unassigned.
    /// </summary>
    public class ConfigAtividadeExtraHorario : BaseModel {
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public List<AtividadeExtraTecnico> Professores { get; set; }
        public AtividadeExtraConfigHorario Horario { get; set; }
        public int? IdSala { get; set; }
        public List<int> IdsProfessores { get; set; }
    }

    /// <summary>
    /// One scheduled occurrence of an activity; IdSumario and IdSala are nullable, and
    /// PodeEscreverSumario is a full Result rather than a bool, so it can carry a message along
    /// with the yes or no.
    /// </summary>
    public class AtividadeExtraHorario
    {
        public int Id { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Descricao { get; set; }
        public Nullable<int> IdSumario { get; set; }
        public Nullable<int> IdSala { get; set; }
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
        public Result PodeEscreverSumario { get; set; }
        public bool PodeEditarFaltas { get; set; }
    }

    /// <summary>
    /// Criteria for removing the events of one activity in a school year between Inicio and Fim;
    /// DiaSemana is nullable, and EliminaSumario is a separate flag.
    /// </summary>
    public class EventoToDelete {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public int? DiaSemana { get; set; }
        public bool EliminaSumario { get; set; }
    }

    /// <summary>
    /// Carries two date ranges, Inicio to Fim and InicioSemana to FimSemana, for copying the events
    /// of one activity.
    /// </summary>
    public class EventosToCopy {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public DateTime InicioSemana { get; set; }
        public DateTime FimSemana { get; set; }
    }
    /// <summary>
    /// Enrolment row of one student. Cancelado, ListaEspera and the nullable DataInicio and DataFim
    /// are separate fields. Registration and matriculation each keep their own nullable
    /// who-and-when pair, and Foto is a raw byte array.
    /// </summary>
    public class AtividadeExtraAluno : BaseModel
    {
        public int Processo { get; set; }
        public int IdAluno { get; set; }
        public Nullable<int> IdPercurso { get; set; }
        public string Turma { get; set; }
        public DateTime DataInscricao { get; set; }
        public Nullable<DateTime> DataInicio { get; set; }
        public Nullable<DateTime> DataFim { get; set; }
        public bool Cancelado { get; set; }
        public bool ListaEspera { get; set; }
        public Nullable<int> IdHorario { get; set; }
        public string Observacoes { get; set; }
        public string RegistoBy { get; set; }
        public Nullable<DateTime> RegistoOn { get; set; }
        public string MatriculaBy { get; set; }
        public Nullable<DateTime> MatriculaOn { get; set; }
        public string NomePercurso { get; set; }
        public byte[] Foto { get; set; }
    }

    /// <summary>
    /// Pairs an enrolment id with a nullable date.
    /// </summary>
    public class AtividadeExtraMatriculaUpdateObj
    {
        public int IdMatricula { get; set; }
        public Nullable<DateTime> Data { get; set; }
    }

    /// <summary>
    /// Per-student analysis row that reuses the activity counters inherited from
    /// AtividadeExtraSimples; Estado is an integer code with no mapping in this class.
    /// </summary>
    public class AtividadeExtraAnalise : AtividadeExtraSimples
    {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public string Turma { get; set; }
        public string Percurso { get; set; }
        public int AnoLetivo { get; set; }
        public Nullable<DateTime> DataInicio { get; set; }
        public Nullable<DateTime> DataFim { get; set; }
        public List<AtividadeExtraConfigHorario> Horario { get; set; }
        public List<AtividadeExtraTecnico> Tecnicos { get; set; }
        public int Estado { get; set; }
    }

    /// <summary>
    /// Summary row for analysis; Estado is text here, unlike the integer in AtividadeExtraAnalise.
    /// </summary>
    public class AtividadeExtraAnaliseSumario {
        public string Atividade { get; set; }
        public DateTime Data { get; set; }
        public string Tempo { get; set; }
        public string Sumario { get; set; }
        public string Tecnico { get; set; }
        public string Estado { get; set; }
    }

    /// <summary>
    /// Student-side request that both adds and removes in one call: activity ids to enrol in,
    /// enrolment ids to drop, and the slot picked for each activity in HorariosEscolhidos.
    /// </summary>
    public class AtividadeExtraInscreverAlunoObj {
        public int AnoLetivo { get; set; }
        public int Processo { get; set; }
        public string TipoEnsino { get; set; }
        public int IdAluno { get; set; }
        public Nullable<int> IdPercurso { get; set; }
        public List<int> IdsAtividadesInscrever { get; set; }
        public List<int> IdsInscricoesRemover { get; set; }
        public List<AtividadeExtraHorarioEscolha> HorariosEscolhidos { get; set; }
    }

    /// <summary>
    /// Links one activity to the schedule slot chosen for it.
    /// </summary>
    public class AtividadeExtraHorarioEscolha
    {
        public int IdAtividade { get; set; }
        public int IdHorario { get; set; }
    }

    /// <summary>
    /// Activity-side request that puts several students into one activity, with an optional slot.
    /// </summary>
    public class AtividadeExtraInscreverAtividadeObj
    {
        public int IdAtividade { get; set; }
        public List<int> IdsAlunos { get; set; }
        public Nullable<int> IdHorario { get; set; }
    }

    public class AtividadeExtraInscreverObj
    {
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
    }

    /// <summary>
    /// Inherits IdAtividade and IdAluno and adds a required start date plus optional enrolment,
    /// pathway and slot ids.
    /// </summary>
    public class AtividadeExtraMatricularObj : AtividadeExtraInscreverObj
    {
        public DateTime DataInicio { get; set; }
        public Nullable<int> IdInscricao { get; set; }
        public Nullable<int> IdPercurso { get; set; }
        public Nullable<int> IdHorario { get; set; }
    }

    public class AtividadeExtraMatricularAtividadeObj
    {
        public int IdAtividade { get; set; }
        public DateTime DataInicio { get; set; }
    }

    /// <summary>
    /// Outcome of matriculating one student; besides the state inherited from Result, each flag
    /// names a condition that BuildResult counts into its message.
    /// </summary>
    public class AtividadeExtraMatricularResult : Result
    {
        public bool IsMatriculado { get; set; }
        public bool SemInscricao { get; set; }
        public bool InscricaoCancelada { get; set; }
        public bool LimiteInscricao { get; set; }
        public bool LimiteInscricoesTipo { get; set; }

        /// <summary>
        /// Folds per-student outcomes into one Result that succeeds when at least one entry is Ok;
        /// a null or empty list returns the fixed error instead.
        /// </summary>
        public static Result BuildResult(List<AtividadeExtraMatricularResult> res)
        {
            if (res == null || !res.Any()) { return Result.FromError("Não foi possível matricular o(s) aluno(s)"); }

            string msg = "";
            // Example: five results, three Ok, one with SemInscricao and one with LimiteInscricao,
            // give a success whose message starts with the count of 3, then adds the count of 1
            // without enrolment, then the limit sentence.
            var okCount = res.Count(x => x.Ok);
            if (okCount > 0) { msg = string.Format("{0} aluno(s) matriculado(s) com sucesso.", okCount); }



            // The flag counts run over the whole list, not only over failed entries, and only once
            // at least one entry has failed; the sentences are appended in this fixed order.
            if (res.Any(x => !x.Ok))
            {
                var countSemInscricao = res.Count(x => x.SemInscricao);
                if (countSemInscricao > 0) { msg += string.Format("{0} aluno(s) sem inscrição associada.", countSemInscricao); }

                var countMatriculados = res.Count(x => x.IsMatriculado);
                if (countMatriculados > 0) { msg += string.Format("{0} aluno(s) já têm matrícula ativa.", countMatriculados); }

                var countCancelada = res.Count(x => x.InscricaoCancelada);
                if (countCancelada > 0) { msg += string.Format("{0} aluno(s) têm matrícula cancelada.", countCancelada); }

                // Each of the two limit flags adds its fixed sentence once, however many entries
                // set it.
                if (res.Count(x => x.LimiteInscricao) > 0) { msg += "Limite de inscrições atingido."; }

                if (res.Count(x => x.LimiteInscricoesTipo) > 0) { msg += "O(s) aluno(s) atingiram o limite de inscrições para este tipo de atividade."; }
            }

            // With no Ok entry and no flag set, the message stays empty and success is false.
            return new Result(okCount > 0, msg);
        }
    }

    /// <summary>
    /// Enrolment outcome flags; unlike the matriculation result, it has no builder that combines
    /// several of them.
    /// </summary>
    public class AtividadeExtraInscreverResult : Result
    {
        public bool LimiteInscricoes { get; set; }
        public bool LimiteInscricoesAluno { get; set; }
        public bool LimiteInscricoesTipo { get; set; }
        public bool LimiteInscricoesHorario { get; set; }
        public bool ListaEspera { get; set; }
        public bool HorarioIncompativel { get; set; }
        public bool ForaDoPeriodo { get; set; }
        public bool LimitePeriodoExcedido { get; set; }
        public bool HorarioObrigatorio { get; set; }
    }
    /// <summary>
    /// Activity summary with capacity counters and per-slot indicators; DetalheHorarios is free
    /// text.
    /// </summary>
    public class AtividadeExtraSimples : BaseModel
    {
        public int Tipo { get; set; }
        public string NomeTipo { get; set; }
        public int MinInscricoes { get; set; }
        public int MaxInscricoes { get; set; }
        public int TotalInscricoes { get; set; }
        public int TotalCanceladas { get; set; }
        public int TotalListaEspera { get; set; }
        public bool InPeriodoInscricao { get; set; }
        public int MenorAnoEscolaridade { get; set; }
        public bool EscolhaUnicaHorario { get; set; }
        public bool LimitesPorHorario { get; set; }
        public bool HorariosTodosCheios { get; set; }
        public bool HorarioAbaixoMinimo { get; set; }
        public string DetalheHorarios { get; set; }
    }

    /// <summary>
    /// Full activity definition; Horario holds its slots with day of week and times, and teachers
    /// appear both as Tecnicos objects and as IdsProfessores ids.
    /// </summary>
    public class AtividadeExtra : AtividadeExtraSimples
    {
        public string Descricao { get; set; }
        public int AnoLetivo { get; set; }
        public decimal Propina { get; set; }
        public List<AtividadeExtraConfigHorario> Horario { get; set; }
        public List<AtividadeExtraTecnico> Tecnicos { get; set; }
        public List<AtividadeExtraAnoEscolar> Anos { get; set; }
        public List<int> IdsProfessores { get; set; }
    }


    /// <summary>
    /// Activity seen from one student's side, with enrolment state, the pathway link, per-type and
    /// per-period limits and display toggles.
    /// </summary>
    public class AtividadeExtraDoAluno : AtividadeExtra
    {
        public Nullable<int> IdPercurso { get; set; }
        public Nullable<int> IdAtividadePercurso { get; set; }
        public string NomePercurso { get; set; }
        public bool Obrigatoria { get; set; }
        public Nullable<int> IdInscricao { get; set; }
        public Nullable<int> IdPeriodo { get; set; }
        public bool Inscrito { get; set; }
        public bool Matriculado { get; set; }
        public bool Cancelado { get; set; }
        public bool ListaEspera { get; set; }
        public bool InscritoListaEspera { get; set; }
        public Nullable<DateTime> DataTermo { get; set; }
        public string DataPeriodoInscricaoAtividade { get; set; }
        public int MinAtividadesTipo { get; set; }
        public int MaxAtividadesTipo { get; set; }
        public Nullable<int> IdHorarioEscolhido { get; set; }
        public int MinAtividadesPeriodo { get; set; }
        public int MaxAtividadesPeriodo { get; set; }
        public bool OcultaTecnicos { get; set; }
        public bool OcultaPropina { get; set; }
        public bool OcultaNumInscricoes { get; set; }
        public bool OcultaDescricao { get; set; }
        public bool OcultaListaEspera { get; set; }
        public bool NaoPermiteCancelar { get; set; }
        public bool EscolhaUnicaDiaHora { get; set; }
        /// <summary>
        /// True only for a mandatory activity whose TotalInscricoes has reached MaxInscricoes; a
        /// non-mandatory one never reports the limit here. Example: Obrigatoria with Max 20 gives
        /// true at Total 20 and false at 19, and with Max 0 any mandatory activity reports the
        /// limit.
        /// </summary>
        public bool LimiteInscricoesAtingido
        {
            get
            {
                if (Obrigatoria && TotalInscricoes >= MaxInscricoes) { return true; }
                return false;
            }
        }
    }

    /// <summary>
    /// One schedule slot of an activity, with its own limits and counters.
    /// </summary>
    public class AtividadeExtraConfigHorario
    {
        public int Id { get; set; }
        public int DiaSemana { get; set; }
        public Nullable<DateTime> HoraInicio { get; set; }
        public Nullable<DateTime> HoraFim { get; set; }
        public int MinInscricoes { get; set; }
        public int MaxInscricoes { get; set; }
        public int TotalInscricoes { get; set; }
        public int TotalListaEspera { get; set; }

        /// <summary>
        /// A MaxInscricoes of zero or less means no cap, so the slot is never full; otherwise
        /// waiting-list entries count toward capacity. Example: Max 10, Total 7 and Espera 3 sum to
        /// 10, not below 10, so full; Espera 2 sums to 9, not full.
        /// </summary>
        public bool Esgotado { get { return (!(MaxInscricoes <= 0) && !((TotalInscricoes + TotalListaEspera) < MaxInscricoes)); } }
        public bool ListaEspera { get; set; }
    }

    public class AtividadeExtraTecnico : BaseModel { public int IdProfessor { get; set; } }

    /// <summary>
    /// Links a school year, by IdAno, to an activity.
    /// </summary>
    public class AtividadeExtraAnoEscolar : BaseModel { public int IdAno { get; set; } }

    /// <summary>
    /// General configuration of one school year, bundling periods, activity types, grading scale
    /// items and the summary and absence time settings.
    /// </summary>
    public class AtividadeExtraConfigGeralModel
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public bool Faturacao { get; set; }
        public List<AtividadeExtraConfigPeriodo> Periodos { get; set; }
        public List<AtividadeExtraConfigTipo> Tipos { get; set; }
        public List<EscalaAvaliacaoItem> TiposAvaliacao { get; set; }
        public bool ColegioJalsaNo31Maio { get; set; }
        public AtividadeExtraConfigSumarioFaltas SumarioFaltas { get; set; }
    }

    /// <summary>
    /// Time windows in minutes for writing, editing and early writing of summaries and for marking
    /// absences, held as plain integers with no range check.
    /// </summary>
    public class AtividadeExtraConfigSumarioFaltas
    {
        public int NumMinutosEscritaSumario { get; set; }
        public int NumMinutosEditaSumario { get; set; }
        public int NumMinutosEscritaAntecipadaSumario { get; set; }
        public int NumMinutosMarcacaoFaltas { get; set; }
    }

    /// <summary>
    /// Per-type rules and display toggles; RegistoAvaliacao is the only field with a default, true,
    /// so a new type records grading unless it is set to false.
    /// </summary>
    public class AtividadeExtraConfigTipo : BaseModel
    {
        public int AnoLetivo { get; set; }
        public int MinAtividades { get; set; }
        public int MaxAtividades { get; set; }
        public bool ApenasPercursos { get; set; }
        public bool ListaEspera { get; set; }
        public bool Ativo { get; set; }
        public int Tipo { get; set; }
        public bool OcultaTecnicos { get; set; }
        public bool OcultaPropina { get; set; }
        public bool OcultaNumInscricoes { get; set; }
        public bool OcultaDescricao { get; set; }
        public bool OcultaListaEspera { get; set; }
        public int IdTipoAvaliacao { get; set; }
        public bool NaoPermiteCancelar { get; set; }
        public bool EscolhaUnicaDiaHora { get; set; }
        public bool RegistoAvaliacao { get; set; } = true;
    }

    /// <summary>
    /// Enrolment period with its own activity limits and the type ids it covers.
    /// </summary>
    public class AtividadeExtraConfigPeriodo
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool DisponivelPercursos { get; set; }

        public int MinAtividades { get; set; }
        public int MaxAtividades { get; set; }

        /// <summary>
        /// Starts as an empty list, so type ids can be added without a null check.
        /// </summary>
        public List<int> Tipos { get; set; } = new List<int>();
    }

    /// <summary>
    /// Activity ids listed against one period.
    /// </summary>
    public class AtividadeExtraPeriodoExcecaoModel
    {
        public int IdPeriodo { get; set; }
        public List<int> IdsAtividades { get; set; }
    }

    /// <summary>
    /// The limits are nullable here, unlike the int limits on activities, so a pathway may have no
    /// limit set.
    /// </summary>
    public class AtividadeExtraPercursoSimples {
        public int IdPercurso { get; set; }
        public string Ano { get; set; }
        public string Nome { get; set; }
        public int? MaxInscricoes { get; set; }
        public int? MinInscricoes { get; set; }
    }

    /// <summary>
    /// Holds the pathway's activities both as ids and as full AtividadesPercurso entries.
    /// </summary>
    public class AtividadeExtraPercurso : AtividadeExtraPercursoSimples {
        public int AnoLetivo { get; set; }
        public int IdAno { get; set; }



        public List<int> IdsAtividades { get; set; }
        public List<AtividadesPercurso> Atividades { get; set; }
    }

    /// <summary>
    /// Activity inside a pathway, with its period, its link id and enrolment counts limited to that
    /// pathway.
    /// </summary>
    public class AtividadesPercurso : AtividadeExtraSimples
    {
        public bool Obrigatoria { get; set; }
        public int IdPeriodo { get; set; }
        public int IdAtividadePercurso { get; set; }
        public int TotalInscritosPercurso { get; set; }
        public int TotalMatriculadosPercurso { get; set; }
    }

    /// <summary>
    /// Pathway seen by one student, with period state, limit flags and the student's view of each
    /// activity.
    /// </summary>
    public class AtividadeExtraDoAlunoPercurso : AtividadeExtraPercursoSimples
    {
        public bool DentroDoPeriodo { get; set; }
        public string DataPeriodoInscricao { get; set; }
        public bool ObrigatoriasAtingiramLimite { get; set; }
        public bool PercursoAtingiuLimite { get; set; }
        public bool ReadOnly { get; set; }

        public bool Inscrito { get; set; }
        public List<AtividadeExtraDoAluno> Atividades { get; set; }
    }

    /// <summary>
    /// One row linking a period, pathway, activity and student, with enrolment and matriculation
    /// flags.
    /// </summary>
    public class AtividadeExtraPercursoInscricao
    {
        public int IdPeriodo { get; set; }
        public int IdPercurso { get; set; }
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
        public int IdAtividadePercurso { get; set; }
        public string Nome { get; set; }
        public bool Inscrito { get; set; }
        public bool Matriculado { get; set; }
    }

    public class AtividadeExtraHistoricoInscricoes
    {
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public DateTime Data { get; set; }
        public string Atividade { get; set; }
        public string Percurso { get; set; }
        public string Estado { get; set; }

        public AtividadeExtraHistoricoInscricoes() { }

        /// <summary>
        /// Builds the text state from the data-layer row, which must not be null because its fields
        /// are read directly. A cancelled row becomes "Cancelada", and any other row "A aguardar
        /// validação". A DataInicio then replaces that with "Terminado" if DataFim is also set, or
        /// "Matriculado" otherwise. Example: Cancelada true with DataInicio set and no DataFim
        /// gives "Matriculado".
        /// </summary>
        public AtividadeExtraHistoricoInscricoes(InovarDal.IdentOrmModel.AtividadeExtraAluno insc, int anoLetivo, string atividade, string percurso)
        {
            this.AnoLetivo = anoLetivo;
            this.IdAluno = insc.IdAluno;
            this.Data = insc.DataInscricao;
            this.Atividade = atividade;
            this.Percurso = percurso;
            var estado = insc.Cancelada ? "Cancelada" : "A aguardar validação";
            if (insc.DataInicio.HasValue) { estado = insc.DataFim.HasValue ? "Terminado" : "Matriculado"; }
            this.Estado = estado;
        }
    }

    /// <summary>
    /// Activity of a school year to import, with its teachers.
    /// </summary>
    public class AtividadeToImport
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public List<AtividadeExtraTecnico> Tecnicos { get; set; }
    }

    public class PercursosToImport {
        public int AnoLetivo { get; set; }
        public int IdPercurso { get; set; }
        public string Nome { get; set; }
        public bool Valido { get; set; }
        /// <summary>
        /// Starts as an empty set, so missing activity names can be added at once and a repeated
        /// name is kept only once; Valido is a separate flag.
        /// </summary>
        public HashSet<string> AtividadesemFalta { get; set; } = new HashSet<string>();
    }
}
