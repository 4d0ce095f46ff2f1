using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Models
{
    public class AtividadeExtraSimples : BaseModel
    {
        public int Tipo { get; set; }
        public int MinInscricoes { get; set; }
        public int MaxInscricoes { get; set; }
        public int TotalInscricoes { get; set; }
        public int TotalCanceladas { get; set; }
        public int TotalListaEspera { get; set; }
        public bool InPeriodoInscricao { get; set; }
    }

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

    public class AtividadeExtraDoAluno : AtividadeExtra
    {
        public int? IdPercurso { get; set; }
        public int? IdAtividadePercurso { get; set; }
        public string NomePercurso { get; set; }
        public bool Obrigatoria { get; set; }
        public int? IdInscricao { get; set; }
        public int? IdPeriodo { get; set; }
        public bool Inscrito { get; set; }
        public bool Matriculado { get; set; }
        public bool Cancelado { get; set; }
        public bool ListaEspera { get; set; } = false;
        public DateTime? DataTermo { get; set; }
        public string DataPeriodoInscricaoAtividade { get; set; }
        public int MaxTipoAEC { get; set; }
        public int MaxTipoACE { get; set; }

        public bool LimiteInscricoesAtingido
        {
            get
            {
                return Obrigatoria && TotalInscricoes >= MaxInscricoes;
            }
        }

        public bool InscritoListaEspera { get; set; } = false;
    }

    public class AtividadeExtraConfigHorario
    {
        // Horarios das atividades extra
        public int Id { get; set; }
        public int DiaSemana { get; set; }
        public DateTime? HoraInicio { get; set; }
        public DateTime? HoraFim { get; set; }
    }

    public class AtividadeExtraTecnico : BaseModel
    {
        public int IdProfessor { get; set; }
    }

    public class AtividadeExtraAnoEscolar : BaseModel
    {
        public int IdAno { get; set; }
    }

    public class AtividadeExtraConfigGeralModel
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public bool Faturacao { get; set; }
        public bool ListaEspera { get; set; }
        public List<AtividadeExtraConfigPeriodo> Periodos { get; set; }
        public List<AtividadeExtraConfigTipo> Tipos { get; set; }
        public AtividadeExtraConfigSumarioFaltas SumarioFaltas { get; set; }
    }

    public class AtividadeExtraConfigSumarioFaltas
    {
        public int NumMinutosEscritaSumario { get; set; }
        public int NumMinutosEditaSumario { get; set; }
        public int NumMinutosEscritaAntecipadaSumario { get; set; }
        public int NumMinutosMarcacaoFaltas { get; set; }
    }

    public class AtividadeExtraConfigTipo : BaseModel
    {
        public int AnoLetivo { get; set; }
        public int MaxAtividades { get; set; }
        public bool ApenasPercursos { get; set; }
        public int Tipo { get; set; }        
    }

    public class AtividadeExtraConfigPeriodo
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool DisponivelPercursos { get; set; }
    }

    public class AtividadeExtraPeriodoExcecaoModel
    {
        public int IdPeriodo { get; set; }
        public List<int> IdsAtividades { get; set; }
    }
    #region Percursos

    public class AtividadeExtraPercursoSimples
    {
        public int IdPercurso { get; set; }
        public string Ano { get; set; }
        public string Nome { get; set; }
        public int? MaxInscricoes { get; set; }
        public int? MinInscricoes { get; set; }
    }

    public class AtividadeExtraPercurso : AtividadeExtraPercursoSimples
    {
        public int AnoLetivo { get; set; }
        public int IdAno { get; set; }
        public List<int> IdsAtividades { get; set; }
        public List<AtividadesPercurso> Atividades { get; set; }
    }

    public class AtividadesPercurso : AtividadeExtraSimples
    {
        public bool Obrigatoria { get; set; }
        public int IdPeriodo { get; set; }
        public int IdAtividadePercurso { get; set; }
        public int TotalInscritosPercurso { get; set; }
        public int TotalMatriculadosPercurso { get; set; }
    }

    public class AtividadeExtraDoAlunoPercurso : AtividadeExtraPercursoSimples
    {
        public bool DentroDoPeriodo { get; set; }
        public string DataPeriodoInscricao { get; set; }
        public bool ObrigatoriasAtingiramLimite { get; set; }
        public bool ReadOnly { get; set; }
        public bool Inscrito { get; set; }
        public List<AtividadeExtraDoAluno> Atividades { get; set; }
        public bool PercursoAtingiuLimite { get; set; } = false;
    }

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
    #endregion

    #region Historico Inscricoes
    public class AtividadeExtraHistoricoInscricoes
    {
        public int AnoLetivo { get; set; }
        public int IdAluno { get; set; }
        public DateTime Data { get; set; }
        public string Atividade { get; set; }
        public string Percurso { get; set; }
        public string Estado { get; set; }

        public AtividadeExtraHistoricoInscricoes() { }

        public AtividadeExtraHistoricoInscricoes(InovarDal.IdentOrmModel.AtividadeExtraAluno insc,
            int anoL, string atividade, string percurso)
        {
            this.AnoLetivo = anoL;
            this.IdAluno = insc.IdAluno;
            this.Data = insc.DataInscricao;
            this.Atividade = atividade;
            this.Percurso = percurso;

            var estado = insc.Cancelada ? "Cancelada" : "A aguardar validação";

            if (insc.DataInicio.HasValue)
                estado = insc.DataFim.HasValue ? "Terminado" : "Matriculado";

            this.Estado = estado;
        }
    }


    #endregion

    #region Importar

    public class AtividadeToImport
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public List<AtividadeExtraTecnico> Tecnicos { get; set; }
    }

    public class PercursosToImport
    {
        public int AnoLetivo { get; set; }
        public int IdPercurso { get; set; }
        public string Nome { get; set; }
        public bool Valido { get; set; }
        public HashSet<string> AtividadesemFalta { get; set; } = new HashSet<string>();
    }
     
    #endregion

    #region Faturação
    public class AtividadeExtraFaturacao
    {
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public int IdPlanoFaturacao { get; set; }
        public int IdAluno { get; set; }
        public int Processo { get; set; }
        public string NomeAluno { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? Datafim { get; set; }
    }

    #endregion

    public class AtividadesExtraAvaliacaoHelper
    {
        public string Nome { get; set; }
        public int IdMomento { get; set; }
        public string Sintese { get; set; }
        public DateTime DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public int IdAtividade { get; set; }
        public int IdAtividadeAluno { get; set; }
    }
}
