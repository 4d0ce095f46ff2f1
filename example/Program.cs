// A caller of the service layer: sets up a school year on the database named by the setting
// ATIVIDADESEXTRA_DB (default: this machine's PostgreSQL) and runs the jobs, printing what they return.
using System;
using System.Linq;
using System.Collections.Generic;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using ServiceStack.OrmLite;
using static InovarDal.IdentDataConnection;
using Orm = InovarDal.IdentOrmModel;

var ano = args.Length > 0 ? int.Parse(args[0]) : DateTime.Today.Year;
const string user = "secretaria";
const string ip = "127.0.0.1";

using (var db = DBFactory.OpenDbConnection())
{
    db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (1, 1001, 'Ana Silva'), (2, 1002, 'Bruno Costa'), (3, 1003, 'Carla Dias') ON CONFLICT (Id) DO NOTHING");
    db.Execute("INSERT INTO Professor (PK_Professor, Nome, NomeReduzido) VALUES (1, 'Rui Manuel Sousa', 'Rui Sousa'), (2, 'Marta Lopes Reis', 'Marta Reis') ON CONFLICT DO NOTHING");
    db.Execute("INSERT INTO AnoEscolar VALUES (5, '5.º ano', '5', 1), (10, '10.º ano', '10', 46) ON CONFLICT DO NOTHING");
    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM Turma WHERE AnoLetivo = @ano", new { ano }) == 0)
    {
        var t = db.ExecuteScalar<int>("INSERT INTO Turma (AnoLetivo, IdAno, Nome) VALUES (@ano, 5, 'A') RETURNING Id", new { ano });
        db.Execute("INSERT INTO Turma (AnoLetivo, IdAno, Nome) VALUES (@ano, 10, 'B')", new { ano });
        db.Execute("INSERT INTO AlunoTurma (IdAluno, IdTurma) VALUES (1, @t), (2, @t), (3, @t)", new { t });
    }
}

// Settings of the school year
var config = ConfiguracoesService.GetConfig(ano).Value;
Console.WriteLine($"GetConfig({ano}): {config.Tipos.Count} types: {string.Join(", ", config.Tipos.Select(t => $"{t.Tipo}={t.Nome} (max {t.MaxAtividades})"))}");
config.Periodos.Add(new AtividadeExtraConfigPeriodo { Inicio = DateTime.Today.AddDays(-7), Fim = DateTime.Today.AddDays(30), Tipos = { 1 } });
config.Tipos[0].MaxAtividades = 2;
config.Tipos[0].ListaEspera = true;
Console.WriteLine($"SaveConfig: {ConfiguracoesService.SaveConfig(config, user, ip).Ok}");
config = ConfiguracoesService.GetConfig(ano).Value;
var periodo = config.Periodos.Last();
Console.WriteLine($"Periods: {string.Join(", ", config.Periodos.Select(p => $"#{p.Id} {p.Inicio:d}-{p.Fim:d} types [{string.Join(",", p.Tipos)}]"))}");
Console.WriteLine($"GetLimitesSumarioFaltas: edit {ConfiguracoesService.GetLimitesSumarioFaltas(ano).NumMinutosEditaSumario} min");
Console.WriteLine($"GetUser: {ConfiguracoesService.GetUser(user, ip)}");

using (var db = DBFactory.OpenDbConnection())
{
    var ativo = ConfiguracoesService.GetPeriodoAtivo(db, ano, DateTime.Now);
    Console.WriteLine($"GetPeriodoAtivo: #{ativo?.Id}");
    Console.WriteLine($"GetTiposDisponiveis: {string.Join(", ", ConfiguracoesService.GetTiposDisponiveis(db, config, ativo).Select(t => t.Nome))}");

    var ativ = new Orm.AtividadeExtra { AnoLetivo = ano, Nome = "Xadrez", Tipo = 1, MaxInscricoes = 10 };
    db.Save(ativ, user);
    var outra = new Orm.AtividadeExtra { AnoLetivo = ano, Nome = "Robótica", Tipo = 1, MaxInscricoes = 10 };
    db.Save(outra, user);
    db.Save(new Orm.AtividadeExtraAluno { IdAtividade = outra.Id, IdAluno = 1, DataInscricao = DateTime.Now }, user);
    Console.WriteLine($"CheckLimiteTipo(aluno 1, Xadrez): {ConfiguracoesService.CheckLimiteTipo(1, ativ.Id)}");

    AtividadeExtraLogService.Registar(db, "Inscrição criada", ConfiguracoesService.GetUser(user, ip), 1, ativ.Id);
    Console.WriteLine("GetExcecao before: " + ConfiguracoesService.GetExcecao(periodo.Id).Value.IdsAtividades.Count);
    ConfiguracoesService.SaveExcecao(new AtividadeExtraPeriodoExcecaoModel { IdPeriodo = periodo.Id, IdsAtividades = new() { ativ.Id } }, user, ip);
    Console.WriteLine("GetExcecao after: " + string.Join(",", ConfiguracoesService.GetExcecao(periodo.Id).Value.IdsAtividades));
}

foreach (var log in AtividadeExtraLogService.GetTodos(ano).Value)
    Console.WriteLine($"Log: {log.CreatedOn:g} {log.Descricao} / {log.NomeAtividade} / {log.NomeAluno} / {log.CreatedBy}");

Console.WriteLine($"RemoverPeriodo: {ConfiguracoesService.RemoverPeriodo(periodo.Id).Ok}");

// Activities
Console.WriteLine("GetProfessores: " + string.Join(", ", AtividadeService.GetProfessores().Value.Select(p => $"{p.Id}={p.Nome}")));
Console.WriteLine("GetAnos: " + string.Join(", ", AtividadeService.GetAnos(ano).Value.Select(a => $"{a.Id}={a.Nome}")));
var nova = new AtividadeExtra
{
    AnoLetivo = ano, Nome = "Natação", Tipo = 1, MaxInscricoes = 2, MinInscricoes = 1, Propina = 12.5m,
    Horario = new() { new AtividadeExtraConfigHorario { DiaSemana = 3, HoraInicio = DateTime.Today.AddHours(17), HoraFim = DateTime.Today.AddHours(18) } },
    Anos = new() { new AtividadeExtraAnoEscolar { IdAno = 5 } },
    Tecnicos = new() { new AtividadeExtraTecnico { IdProfessor = 1 } }
};
Console.WriteLine($"Save (new): {AtividadeService.Save(nova, user, ip).Ok}");
var natacao = AtividadeService.GetById(AtividadeService.GetAtividades(ano, false).Value.Single(a => a.Nome == "Natação").Id).Value;
natacao.Descricao = "Piscina municipal";
natacao.Tecnicos.Add(new AtividadeExtraTecnico { IdProfessor = 2 });
Console.WriteLine($"Save (existing): {AtividadeService.Save(natacao, user, ip).Ok}");
var n = AtividadeService.GetById(natacao.Id).Value;
Console.WriteLine($"GetById: {n.Nome} ({n.Descricao}), {n.NomeTipo}, {n.Propina}€, slots {string.Join(";", n.Horario.Select(h => $"{h.DiaSemana} {h.HoraInicio:HH:mm}"))}, years {string.Join(",", n.Anos.Select(a => a.Nome))}, teachers {string.Join(",", n.Tecnicos.Select(t => t.Nome))}");
Console.WriteLine("GetProfessoresAtividade: " + string.Join(", ", AtividadeService.GetProfessoresAtividade(n.Id).Value.Select(t => t.Nome)));
Console.WriteLine("GetAtividadesProfessor(2): " + string.Join(", ", AtividadeService.GetAtividadesProfessor(2, ano).Value.Select(a => a.Nome)));
Console.WriteLine($"GetNomeAtividade: {AtividadeService.GetNomeAtividade(n.Id)}, GetMaxInscricoes: {AtividadeService.GetMaxInscricoes(n.Id)}, GetTipo: {AtividadeService.GetTipo(n.Id)}, GetEscolhaUnicaHorario: {AtividadeService.GetEscolhaUnicaHorario(n.Id)}, GetAnoLetivo: {AtividadeService.GetAnoLetivo(n.Id)}, GetUser: {AtividadeService.GetUser(user, ip)}");
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine("GetNomesTipos: " + string.Join(", ", AtividadeService.GetNomesTipos(db, ano).Select(t => $"{t.Key}={t.Value}")));
Console.WriteLine("GetByIds: " + string.Join(", ", AtividadeService.GetByIds(new() { n.Id }).Value.Select(a => a.Nome)));

// Enrolments
Console.WriteLine($"InscreverAlunosAtividade: {AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = n.Id, IdsAlunos = new() { 1, 2 } }, user, ip).Message}");
var terceiro = AlunosService.Inscrever(new AtividadeExtraInscreverObj { IdAtividade = n.Id, IdAluno = 3 }, user, ip);
Console.WriteLine($"Inscrever (full activity): ok={terceiro.Ok} waiting list={terceiro.ListaEspera} {terceiro.Message}");
var inscritos = AlunosService.GetInscritos(n.Id).Value;
Console.WriteLine("GetInscritos: " + string.Join(", ", inscritos.Select(a => $"{a.Processo} {a.Nome} {a.Turma}{(a.ListaEspera ? " (espera)" : "")}")));
var ana = inscritos.Single(a => a.IdAluno == 1);
AlunosService.AtualizarObservacoes(ana.Id, "Traz touca", user, ip);
Console.WriteLine($"Matricular (activity): {AlunosService.Matricular(n.Id, DateTime.Today, user, ip).Message}");
Console.WriteLine("GetMatriculados: " + string.Join(", ", AlunosService.GetMatriculados(n.Id).Value.Select(a => $"{a.Nome} desde {a.DataInicio:d} obs={a.Observacoes}")));
Console.WriteLine($"GetAll: {string.Join("; ", AtividadeService.GetAll(ano).Value.Select(a => $"{a.Nome} {a.TotalInscricoes}/{a.MaxInscricoes} espera {a.TotalListaEspera} in period {a.InPeriodoInscricao}"))}");
var ids = new List<int> { n.Id };
Console.WriteLine($"Totals: GetTotalInscricoes {AlunosService.GetTotalInscricoes(n.Id)}, GetTotalAlunosAtividade {AlunosService.GetTotalAlunosAtividade(n.Id)}, GetIdsAlunosInscritos [{string.Join(",", AlunosService.GetIdsAlunosInscritos(n.Id))}], GetTotalAlunosAtividades {AlunosService.GetTotalAlunosAtividades(ids)[n.Id]}, GetTotalInscricoesAtividades {AlunosService.GetTotalInscricoesAtividades(ids)[n.Id]}, GetTotalInscricoesAtivasAtividades {AlunosService.GetTotalInscricoesAtivasAtividades(ids)[n.Id]}, GetTotalListaEsperaAtividades {AlunosService.GetTotalListaEsperaAtividades(ids).GetValueOrDefault(n.Id)}, GetTotaisPorHorario {AlunosService.GetTotaisPorHorario(ids).Count}");
Console.WriteLine($"GetIdsAtividades: {string.Join(",", AlunosService.GetIdsAtividades(new() { ana.Id }))}");
var m = AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = n.Id, IdAluno = 3, DataInicio = DateTime.Today }, user, ip);
Console.WriteLine($"MatricularAluno (waiting list, activity full): {m.Ok} {m.Message}");
Console.WriteLine($"Matricular (list): {AlunosService.Matricular(new List<AtividadeExtraMatricularObj> { new() { IdAtividade = n.Id, IdAluno = 1, DataInicio = DateTime.Today } }, user, ip).Message}");
Console.WriteLine($"UpdateDataTermo: {AlunosService.UpdateDataTermo(new AtividadeExtraMatriculaUpdateObj { IdMatricula = ana.Id, Data = DateTime.Today.AddMonths(3) }, user, ip).Ok}");
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine("GetMatriculasAluno(1): " + string.Join(", ", AlunosService.GetMatriculasAluno(db, 1, ano).Select(x => $"{x.IdAtividade} {x.DataInicio:d}-{x.DataFim:d}")));
var bruno = inscritos.Single(a => a.IdAluno == 2);
Console.WriteLine($"RemoverMatricula: {AlunosService.RemoverMatricula(bruno.Id, user, ip).Ok}, UpdateCancelar: {AlunosService.UpdateCancelar(bruno.Id, user, ip).Ok}");
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine($"CancelarInscricoes: {AlunosService.CancelarInscricoes(db, new() { inscritos.Single(a => a.IdAluno == 3).Id }, user, ip).Ok}");
Console.WriteLine($"RemoverInscricao: {AlunosService.RemoverInscricao(bruno.Id, user, ip).Ok}");
Console.WriteLine($"PodeApagarAtividade: {AtividadeService.PodeApagarAtividade(n.Id).Message}");

// Pathways
var xadrez = AtividadeService.GetAtividades(ano, false).Value.First(a => a.Nome == "Xadrez");
var perc = new AtividadeExtraPercurso { AnoLetivo = ano, Nome = "Artes e Desporto", IdAno = 5, MaxInscricoes = 1, Atividades = new() { new AtividadesPercurso { Id = n.Id, Obrigatoria = true, IdPeriodo = periodo.Id }, new AtividadesPercurso { Id = xadrez.Id, IdPeriodo = periodo.Id } } };
Console.WriteLine($"Percursos Save: {PercursosService.Save(perc, user, ip).Ok}");
var pSimples = PercursosService.GetPercursos(ano).Value.Last();
Console.WriteLine($"GetPercursos: {pSimples.Nome} ({pSimples.Ano}) max {pSimples.MaxInscricoes}");
var p = PercursosService.GetById(pSimples.IdPercurso).Value;
var obrig = p.Atividades.Single(a => a.Obrigatoria);
Console.WriteLine($"GetById: {p.Nome} activities {string.Join(", ", p.Atividades.Select(a => a.Nome + (a.Obrigatoria ? "*" : "")))}");
var r1 = PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 2, IdAtividadePercurso = obrig.IdAtividadePercurso } }, user, ip);
var r2 = PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 3, IdAtividadePercurso = obrig.IdAtividadePercurso } }, user, ip);
Console.WriteLine($"SavePercursoInscricao: {r1.Ok}, second student over the limit: {r2.Ok} {r2.Message}");
Console.WriteLine("GetInscricoes: " + string.Join(", ", PercursosService.GetInscricoes(obrig.IdAtividadePercurso).Value.Select(i => $"{i.Nome} matriculado={i.Matriculado}")));
Console.WriteLine($"GetPercursoAtividadeTotal {PercursosService.GetPercursoAtividadeTotal(obrig.IdAtividadePercurso)}, GetAtividadeTotalMatriculados {PercursosService.GetAtividadeTotalMatriculados(p.IdPercurso, n.Id)}, VerificarAlunoPercurso(2) {PercursosService.VerificarAlunoPercurso(2, p.IdPercurso)}, GetUser {PercursosService.GetUser(user, ip)}");
Console.WriteLine($"DeleteInscricao: {PercursosService.DeleteInscricao(new() { IdAluno = 2, IdPercurso = p.IdPercurso }, user, ip).Ok}, Delete: {PercursosService.Delete(p.IdPercurso, user, ip).Ok}");
Console.WriteLine($"Delete activity: {AtividadeService.Delete(n.Id).Ok}, left: {AtividadeService.GetById(n.Id).Message}");
