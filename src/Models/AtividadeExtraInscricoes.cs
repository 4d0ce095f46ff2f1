/*
 * Models for signing students up to extra activities and enrolling them. It includes the
 * enrollment record, analysis rows, and request objects for signing up or enrolling by student or
 * by activity. It also has result types that flag why a single attempt failed. BuildResult folds a
 * list of per-student enrollment results into one Result: it succeeds when any student was
 * enrolled, and its message counts successes and each kind of failure.
 */
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>
    /// Id and Nome come from BaseModel. The nullable dates and user fields stay empty until the
    /// matching step is recorded.
    /// </summary>
    public class AtividadeExtraAluno : BaseModel
    {
        public int Processo { get; set; }
        public int IdAluno { get; set; }
        public int? IdPercurso { get; set; }
        public string Turma { get; set; }
        public DateTime DataInscricao { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public bool Cancelado { get; set; }
        public bool ListaEspera { get; set; }
        public string Observacoes { get; set; }
        public string RegistoBy { get; set; }
        public DateTime? RegistoOn { get; set; }
        public string MatriculaBy { get; set; }
        public DateTime? MatriculaOn { get; set; }
        public string NomePercurso { get; set; }
        public byte[] Foto { get; set; }
    }

    public class AtividadeExtraMatriculaUpdateObj
    {
        public int IdMatricula { get; set; }
        public DateTime? Data { get; set; }
    }

    public class AtividadeExtraAnalise : AtividadeExtraSimples
    {
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public string Turma { get; set; }
        public string Percurso { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public List<AtividadeExtraConfigHorario> Horario { get; set; }
        public List<AtividadeExtraTecnico> Tecnicos { get; set; }
        public int Estado { get; set; }
    }

    public class AtividadeExtraAnaliseSumario
    {
        public string Atividade { get; set; }
        public DateTime Data { get; set; }
        public string Tempo { get; set; }
        public string Sumario { get; set; }
        public string Tecnico { get; set; }
        public string Estado { get; set; }
    }

    public class AtividadeExtraInscreverAlunoObj
    {
        public int AnoLetivo { get; set; }
        public int Processo { get; set; }
        public string TipoEnsino { get; set; }
        public int IdAluno { get; set; }
        public int? IdPercurso { get; set; }
        /// <summary>
        /// One request can both add sign-ups by activity id and remove existing sign-ups by sign-up
        /// id.
        /// </summary>
        public List<int> IdsAtividadesInscrever { get; set; }
        public List<int> IdsInscricoesRemover { get; set; }
    }

    public class AtividadeExtraInscreverAtividadeObj
    {
        public int IdAtividade { get; set; }
        public List<int> IdsAlunos { get; set; }
    }

    public class AtividadeExtraInscreverObj
    {
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
    }

    /// <summary>
    /// Adds the start date and an optional sign-up and path to the activity and student pair it
    /// inherits.
    /// </summary>
    public class AtividadeExtraMatricularObj : AtividadeExtraInscreverObj
    {
        public DateTime DataInicio { get; set; }
        public int? IdInscricao { get; set; }
        public int? IdPercurso { get; set; }
    }

    public class AtividadeExtraMatricularAtividadeObj
    {
        public int IdAtividade { get; set; }
        public DateTime DataInicio { get; set; }
    }

    /// <summary>
    /// Each flag marks one reason a single enrollment attempt did not succeed, next to the Ok state
    /// inherited from Result.
    /// </summary>
    public class AtividadeExtraMatricularResult : Result
    {
        public bool IsMatriculado { get; set; }
        public bool SemInscricao { get; set; }
        public bool InscricaoCancelada { get; set; }
        public bool LimiteInscricao { get; set; }
        public bool LimiteInscricoesTipo { get; set; }

        /// <summary>
        /// A null or empty list yields an error Result straight away. Otherwise the return is ok
        /// when at least one item is Ok. For example, five results with three Ok, one SemInscricao
        /// and one IsMatriculado give an ok Result whose message reports 3 enrolled, then 1 without
        /// a sign-up, then 1 already enrolled, with the parts joined as they are.
        /// </summary>
        public static Result BuildResult(List<AtividadeExtraMatricularResult> res)
        {
            if (res == null || !res.Any())
                return Result.FromError("Não foi possível matricular o(s) aluno(s)");

            var msg = "";
            var numOk = res.Count(x => x.Ok);
            if (numOk > 0)
                msg = $"{numOk} aluno(s) matriculado(s) com sucesso.";
            // Failure parts are added only if some item is not Ok. Each count, though, runs over
            // the whole list, Ok items included.
            if (res.Any(x => !x.Ok))
            {
                var numSem = res.Count(x => x.SemInscricao);
                if (numSem > 0)
                    msg += $"{numSem} aluno(s) sem inscrição associada.";
                var numMatriculados = res.Count(x => x.IsMatriculado);
                if (numMatriculados > 0)
                    msg += $"{numMatriculados} aluno(s) já têm matrícula ativa.";
                var numCanceladas = res.Count(x => x.InscricaoCancelada);
                if (numCanceladas > 0)
                    msg += $"{numCanceladas} aluno(s) têm matrícula cancelada.";
                var numMaxInscricoes = res.Count(x => x.LimiteInscricao);
                // The two limit messages state no count; they only say that some student reached
                // the limit.
                if (numMaxInscricoes > 0)
                    msg += $"Limite de inscrições atingido.";
                var numMaxInscricoesTipo = res.Count(x => x.LimiteInscricoesTipo);
                if (numMaxInscricoesTipo > 0)
                    msg += $"O(s) aluno(s) atingiram o limite de inscrições para este tipo de atividade.";
            }

            // When no one was enrolled, the Result is not ok, and the message holds only the
            // failure parts, or is empty if no flag was set.
            return new Result(numOk > 0, msg);
        }
    }

    /// <summary>
    /// Flags for why a sign-up was refused: a total limit, a per-student limit, a per-type limit,
    /// or a schedule clash.
    /// </summary>
    public class AtividadeExtraInscreverResult : Result
    {
        public bool LimiteInscricoes { get; set; }
        public bool LimiteInscricoesAluno { get; set; }
        public bool LimiteInscricoesTipo { get; set; }
        public bool HorarioIncompativel { get; set; }
    }
}
