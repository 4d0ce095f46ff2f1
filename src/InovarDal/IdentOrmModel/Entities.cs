using System;

namespace InovarDal.IdentOrmModel
{
    /// <summary>
    /// Key and audit columns that every table of the module has; Save stamps the audit ones.
    /// </summary>
    public abstract class IdentEntity
    {
        public int Id { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }

    public class AtividadeExtra : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        public int Tipo { get; set; }
        public int MinInscricoes { get; set; }
        public int MaxInscricoes { get; set; }
        public decimal Propina { get; set; }
        public bool EscolhaUnicaHorario { get; set; }
        public bool LimitesPorHorario { get; set; }
    }

    /// <summary>One student's enrolment (inscrição) and, once dated, matriculation in an activity.</summary>
    public class AtividadeExtraAluno : IdentEntity
    {
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
        public int? IdPercurso { get; set; }
        public int? IdHorario { get; set; }
        public DateTime DataInscricao { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public bool Cancelada { get; set; }
        public bool ListaEspera { get; set; }
        public bool InscricaoManual { get; set; }
        public string Observacoes { get; set; }
        public string MatriculaBy { get; set; }
        public DateTime? MatriculaOn { get; set; }
    }

    public class AtividadeExtraLog : IdentEntity
    {
        public string Descricao { get; set; }
        public int? IdAluno { get; set; }
        public int? IdAtividade { get; set; }
        public int? IdPercurso { get; set; }
    }

    public class AtividadeExtraConfigGeral : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public bool Faturacao { get; set; }
        public int NumMinutosEscritaSumario { get; set; }
        public int NumMinutosEditaSumario { get; set; }
        public int NumMinutosEscritaAntecipadaSumario { get; set; }
        public int NumMinutosMarcacaoFaltas { get; set; }
    }

    public class AtividadeExtraConfigTipo : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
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
        public bool RegistoAvaliacao { get; set; }
        public bool NaoPermiteCancelar { get; set; }
        public bool EscolhaUnicaDiaHora { get; set; }
    }

    /// <summary>An enrolment period of a school year.</summary>
    public class AtividadeExtraConfigPeriodo : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool DisponivelPercursos { get; set; }
        public int MinAtividades { get; set; }
        public int MaxAtividades { get; set; }
    }

    /// <summary>An activity type (by its Tipo number) open in a period.</summary>
    public class AtividadeExtraPeriodoTipo : IdentEntity
    {
        public int IdPeriodo { get; set; }
        public int Tipo { get; set; }
    }

    /// <summary>An activity excepted from a period.</summary>
    public class AtividadeExtraPeriodoExcecao : IdentEntity
    {
        public int IdPeriodo { get; set; }
        public int IdAtividade { get; set; }
    }

    /// <summary>A weekly slot of an activity.</summary>
    public class AtividadeExtraConfigHorario : IdentEntity
    {
        public int IdAtividade { get; set; }
        public int DiaSemana { get; set; }
        public DateTime? HoraInicio { get; set; }
        public DateTime? HoraFim { get; set; }
        public int MinInscricoes { get; set; }
        public int MaxInscricoes { get; set; }
    }

    /// <summary>A school year (ano de escolaridade) an activity is open to.</summary>
    public class AtividadeExtraAnoEscolar : IdentEntity
    {
        public int IdAtividade { get; set; }
        public int IdAno { get; set; }
    }

    /// <summary>A teacher (técnico) who runs an activity.</summary>
    public class AtividadeExtraTecnico : IdentEntity
    {
        public int IdAtividade { get; set; }
        public int IdProfessor { get; set; }
    }

    /// <summary>A pathway (percurso): a set of activities a school year's students enrol in together.</summary>
    public class AtividadeExtraPercurso : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public int IdAno { get; set; }
        public int? MinInscricoes { get; set; }
        public int? MaxInscricoes { get; set; }
    }

    /// <summary>An activity of a pathway, in an enrolment period.</summary>
    public class AtividadeExtraPercursoAtividade : IdentEntity
    {
        public int IdPercurso { get; set; }
        public int IdAtividade { get; set; }
        public bool Obrigatoria { get; set; }
        public int IdPeriodo { get; set; }
    }

    /// <summary>A student's enrolment in an activity of a pathway.</summary>
    public class AtividadeExtraPercursoInscricao : IdentEntity
    {
        public int IdAtividadePercurso { get; set; }
        public int IdAluno { get; set; }
    }

    /// <summary>One occurrence of an activity for one teacher (one row per teacher per event).</summary>
    public class AtividadeExtraHorario : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public int IdProfessor { get; set; }
        public int? IdSala { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

    /// <summary>A lesson summary of an activity; the times are "HH:mm" text.</summary>
    public class AtividadeExtraSumario : IdentEntity
    {
        public int IdAtividade { get; set; }
        public int IdProfessor { get; set; }
        public int Numero { get; set; }
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Texto { get; set; }
    }

    /// <summary>A teacher who signed a summary.</summary>
    public class AtividadeExtraSumarioProfessor : IdentEntity
    {
        public int IdSumario { get; set; }
        public int IdProfessor { get; set; }
        public bool Presente { get; set; }
    }

    /// <summary>A student's absence in a summary; IdTipoFalta 99 marks a deleted one.</summary>
    public class AtividadeExtraAlunoFalta : IdentEntity
    {
        public int IdSumario { get; set; }
        public int IdAluno { get; set; }
        public int IdTipoFalta { get; set; }
        public int? IdMotivoJustificacao { get; set; }
    }

    /// <summary>An assessment period (momento) of a school year.</summary>
    public class OrganizacaoPeriodo : IdentEntity
    {
        public int AnoLetivo { get; set; }
        public string DesignacaoCurta { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

    /// <summary>A student's grade in an activity for one assessment period (IdMomento).</summary>
    public class AtividadeExtraAvaliacao : IdentEntity
    {
        public int IdMomento { get; set; }
        public int IdAtividade { get; set; }
        public int IdAtividadeAluno { get; set; }
        public string Sintese { get; set; }
        public string Nota { get; set; }
        public string NotaDescricao { get; set; }
    }
}
