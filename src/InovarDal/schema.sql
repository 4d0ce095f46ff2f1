-- Schema of the extracurricular-activities module (PostgreSQL standing in for SQL Server).
-- Tables live in schema dbo, so both dbo.X and X resolve. Applied to an empty database by
-- InovarDal.IdentDataConnection.
CREATE SCHEMA IF NOT EXISTS dbo;
SET search_path = dbo;

-- The given T-SQL compares bit columns with 1 and 0.
CREATE FUNCTION dbo.bool_eq_int(boolean, integer) RETURNS boolean AS 'SELECT $1 = ($2 <> 0)' LANGUAGE sql IMMUTABLE;
CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.bool_eq_int);

-- School data the module reads.
CREATE TABLE Aluno (
    Id serial PRIMARY KEY,
    Processo integer NOT NULL,
    Nome varchar(250) NOT NULL
);

CREATE TABLE Professor (
    PK_Professor serial PRIMARY KEY,
    Nome varchar(250) NOT NULL,
    NomeReduzido varchar(100) NOT NULL,
    Grupo integer NOT NULL DEFAULT 1,
    EmServico boolean NOT NULL DEFAULT true
);

CREATE TABLE AnoEscolar (
    IdAno integer PRIMARY KEY,
    Nome varchar(100) NOT NULL,
    NomeAbreviadoParaTurma varchar(20),
    IdNivel integer NOT NULL
);

CREATE TABLE Turma (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    IdAno integer NOT NULL,
    Nome varchar(50) NOT NULL,
    IdEscola integer NOT NULL DEFAULT 1
);

CREATE TABLE AlunoTurma (
    Id serial PRIMARY KEY,
    IdAluno integer NOT NULL,
    IdTurma integer NOT NULL,
    Ordem integer NOT NULL DEFAULT 0,
    Situacao integer NOT NULL DEFAULT 1
);

CREATE TABLE Escola (
    Id integer PRIMARY KEY,
    Nome varchar(250) NOT NULL
);

CREATE TABLE Configuracao (
    Fk_Escola integer PRIMARY KEY,
    OrdenarPautasAlfabeticamente boolean NOT NULL DEFAULT false
);

CREATE TABLE Imagem (
    Id serial PRIMARY KEY,
    Fk_Aluno integer NOT NULL,
    ImagemX bytea
);

CREATE TABLE EncarregadoEducacao (
    Id serial PRIMARY KEY,
    Nome varchar(250),
    Email varchar(250),
    EmailInstitucional varchar(250)
);

CREATE TABLE Matricula (
    PK_Matricula serial PRIMARY KEY,
    IdAluno integer NOT NULL,
    AnoLetivo integer NOT NULL,
    IdEncarregadoEducacao integer
);

CREATE TABLE ConfigEmail (
    App integer PRIMARY KEY,
    SMTP varchar(250),
    LoginSMTP varchar(250),
    PasswSMTP varchar(250),
    EnableSSL boolean NOT NULL DEFAULT false,
    PortaSMTP integer NOT NULL DEFAULT 25,
    NomeAmigavel varchar(250),
    EmailRespondPara varchar(250),
    EmailEscola varchar(250)
);

CREATE TABLE EmailLog (
    Id serial PRIMARY KEY,
    EmailDe varchar(250),
    Para text,
    Assunto varchar(500),
    Mensagem text,
    Resultado text,
    EnviadoDe varchar(100),
    Aplicacao varchar(100),
    Data timestamp NOT NULL
);

CREATE TABLE ConfigInovarAlunos (
    Id serial PRIMARY KEY,
    App integer NOT NULL,
    Chave varchar(100) NOT NULL,
    Valor varchar(250)
);

CREATE TABLE TipoAvaliacao (
    PK_TipoAvaliacao integer PRIMARY KEY,
    Tipo integer,
    IdNivel integer,
    Valor varchar(100),
    Descricao varchar(250)
);

-- The module's own tables; each has the audit columns.
CREATE TABLE AtividadeExtra (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Nome varchar(250) NOT NULL,
    Descricao text,
    Tipo integer NOT NULL,
    MinInscricoes integer NOT NULL DEFAULT 0,
    MaxInscricoes integer NOT NULL DEFAULT 0,
    Propina numeric(10,2) NOT NULL DEFAULT 0,
    EscolhaUnicaHorario boolean NOT NULL DEFAULT false,
    LimitesPorHorario boolean NOT NULL DEFAULT false,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraAluno (
    Id serial PRIMARY KEY,
    IdAtividade integer NOT NULL,
    IdAluno integer NOT NULL,
    IdPercurso integer,
    IdHorario integer,
    DataInscricao timestamp NOT NULL,
    DataInicio timestamp,
    DataFim timestamp,
    Cancelada boolean NOT NULL DEFAULT false,
    ListaEspera boolean NOT NULL DEFAULT false,
    InscricaoManual boolean NOT NULL DEFAULT false,
    Observacoes text,
    MatriculaBy varchar(250),
    MatriculaOn timestamp,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraLog (
    Id serial PRIMARY KEY,
    Descricao text,
    IdAluno integer,
    IdAtividade integer,
    IdPercurso integer,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraConfigGeral (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Faturacao boolean NOT NULL DEFAULT false,
    NumMinutosEscritaSumario integer NOT NULL DEFAULT 0,
    NumMinutosEditaSumario integer NOT NULL DEFAULT 0,
    NumMinutosEscritaAntecipadaSumario integer NOT NULL DEFAULT 0,
    NumMinutosMarcacaoFaltas integer NOT NULL DEFAULT 0,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraConfigTipo (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Nome varchar(250) NOT NULL,
    MinAtividades integer NOT NULL DEFAULT 0,
    MaxAtividades integer NOT NULL DEFAULT 0,
    ApenasPercursos boolean NOT NULL DEFAULT false,
    ListaEspera boolean NOT NULL DEFAULT false,
    Ativo boolean NOT NULL DEFAULT false,
    Tipo integer NOT NULL,
    OcultaTecnicos boolean NOT NULL DEFAULT false,
    OcultaPropina boolean NOT NULL DEFAULT false,
    OcultaNumInscricoes boolean NOT NULL DEFAULT false,
    OcultaDescricao boolean NOT NULL DEFAULT false,
    OcultaListaEspera boolean NOT NULL DEFAULT false,
    IdTipoAvaliacao integer NOT NULL DEFAULT 0,
    RegistoAvaliacao boolean NOT NULL DEFAULT false,
    NaoPermiteCancelar boolean NOT NULL DEFAULT false,
    EscolhaUnicaDiaHora boolean NOT NULL DEFAULT false,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraConfigPeriodo (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Inicio timestamp NOT NULL,
    Fim timestamp NOT NULL,
    DisponivelPercursos boolean NOT NULL DEFAULT false,
    MinAtividades integer NOT NULL DEFAULT 0,
    MaxAtividades integer NOT NULL DEFAULT 0,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraPeriodoTipo (
    Id serial PRIMARY KEY,
    IdPeriodo integer NOT NULL,
    Tipo integer NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraPeriodoExcecao (
    Id serial PRIMARY KEY,
    IdPeriodo integer NOT NULL,
    IdAtividade integer NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraConfigHorario (
    Id serial PRIMARY KEY,
    IdAtividade integer NOT NULL,
    DiaSemana integer NOT NULL,
    HoraInicio timestamp,
    HoraFim timestamp,
    MinInscricoes integer NOT NULL DEFAULT 0,
    MaxInscricoes integer NOT NULL DEFAULT 0,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraAnoEscolar (
    Id serial PRIMARY KEY,
    IdAtividade integer NOT NULL,
    IdAno integer NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraTecnico (
    Id serial PRIMARY KEY,
    IdAtividade integer NOT NULL,
    IdProfessor integer NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraPercurso (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Nome varchar(250) NOT NULL,
    IdAno integer NOT NULL,
    MinInscricoes integer,
    MaxInscricoes integer,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraPercursoAtividade (
    Id serial PRIMARY KEY,
    IdPercurso integer NOT NULL,
    IdAtividade integer NOT NULL,
    Obrigatoria boolean NOT NULL DEFAULT false,
    IdPeriodo integer NOT NULL DEFAULT 0,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraPercursoInscricao (
    Id serial PRIMARY KEY,
    IdAtividadePercurso integer NOT NULL,
    IdAluno integer NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraHorario (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    IdAtividade integer NOT NULL,
    IdProfessor integer NOT NULL,
    IdSala integer,
    Inicio timestamp NOT NULL,
    Fim timestamp NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraSumario (
    Id serial PRIMARY KEY,
    IdAtividade integer NOT NULL,
    IdProfessor integer NOT NULL DEFAULT 0,
    Numero integer NOT NULL DEFAULT 0,
    Data timestamp NOT NULL,
    HoraInicio varchar(5),
    HoraFim varchar(5),
    Texto text,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraSumarioProfessor (
    Id serial PRIMARY KEY,
    IdSumario integer NOT NULL,
    IdProfessor integer NOT NULL,
    Presente boolean NOT NULL DEFAULT true,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE AtividadeExtraAlunoFalta (
    Id serial PRIMARY KEY,
    IdSumario integer NOT NULL,
    IdAluno integer NOT NULL,
    IdTipoFalta integer NOT NULL,
    IdMotivoJustificacao integer,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

-- School calendar: assessment periods, stored holidays and rooms.
CREATE TABLE OrganizacaoPeriodo (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    DesignacaoCurta varchar(50),
    Inicio timestamp NOT NULL,
    Fim timestamp NOT NULL,
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);

CREATE TABLE Feriado (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Data date NOT NULL,
    Descricao varchar(250)
);

CREATE TABLE Sala (
    Pk_Sala serial PRIMARY KEY,
    Abreviatura varchar(50) NOT NULL,
    Activa boolean NOT NULL DEFAULT true
);

CREATE TABLE PlanoFaturacao (
    Id serial PRIMARY KEY,
    AnoLetivo integer NOT NULL,
    Descricao varchar(250) NOT NULL
);

CREATE TABLE TabelaAvaliacaoQuantitativaQualitativa (
    Pk_TabelaAvaliacaoQuantitativaQualitativa serial PRIMARY KEY,
    Fk_TipoAvaliacao integer NOT NULL,
    Fk_Escola integer NOT NULL DEFAULT 1,
    Activo boolean NOT NULL DEFAULT true,
    Ordem integer NOT NULL DEFAULT 0,
    Valor varchar(50),
    Descricao varchar(250)
);

CREATE TABLE AtividadeExtraAvaliacao (
    Id serial PRIMARY KEY,
    IdMomento integer NOT NULL,
    IdAtividade integer NOT NULL,
    IdAtividadeAluno integer NOT NULL,
    Sintese text,
    Nota varchar(50),
    NotaDescricao varchar(250),
    CreatedBy varchar(250), CreatedOn timestamp, ModifiedBy varchar(250), ModifiedOn timestamp
);
