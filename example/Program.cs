// A caller of the service layer: sets up a school year on the database named by the setting
// ATIVIDADESEXTRA_DB (default: this machine's PostgreSQL) and runs the jobs, printing what they return.
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using InovarMais.Core.Common;
using ServiceStack.OrmLite;
using static InovarDal.IdentDataConnection;
using Orm = InovarDal.IdentOrmModel;

// The school year comes from the first argument, or the current calendar year when none is given.
// int.Parse throws on text that is not a number, so "2024" works but "2024/25" stops the program.
var ano = args.Length > 0 ? int.Parse(args[0]) : DateTime.Today.Year;
// Every service call below that records an action gets this user name and the address on the next
// line.
const string user = "secretaria";
const string ip = "127.0.0.1";

// DBFactory comes from the static import of InovarDal.IdentDataConnection. Each block opens its
// own connection and disposes it at the closing brace.
using (var db = DBFactory.OpenDbConnection())
{
    // ON CONFLICT (Id) DO NOTHING is PostgreSQL syntax. When a student with the same Id already
    // exists, that row is skipped instead of failing the statement.
    db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (1, 1001, 'Ana Silva'), (2, 1002, 'Bruno Costa'), (3, 1003, 'Carla Dias') ON CONFLICT (Id) DO NOTHING");
    // ON CONFLICT with no target skips a row that breaks any unique constraint, not only the key.
    db.Execute("INSERT INTO Professor (PK_Professor, Nome, NomeReduzido) VALUES (1, 'Rui Manuel Sousa', 'Rui Sousa'), (2, 'Marta Lopes Reis', 'Marta Reis') ON CONFLICT DO NOTHING");
    // The values are positional, so they follow the column order of AnoEscolar. Ids 5 and 10 are
    // the school years that the activities and pathways below refer to.
    db.Execute("INSERT INTO AnoEscolar VALUES (5, '5.º ano', '5', 1), (10, '10.º ano', '10', 46) ON CONFLICT DO NOTHING");
    // The Turma inserts have no conflict clause, so they run only while the school year has no
    // class at all.
    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM Turma WHERE AnoLetivo = @ano", new { ano }) == 0)
    {
        // RETURNING Id gives back the generated id of class A (year 5). All three students are
        // linked to that class, and class B of year 10 is left empty.
        var t = db.ExecuteScalar<int>("INSERT INTO Turma (AnoLetivo, IdAno, Nome) VALUES (@ano, 5, 'A') RETURNING Id", new { ano });
        db.Execute("INSERT INTO Turma (AnoLetivo, IdAno, Nome) VALUES (@ano, 10, 'B')", new { ano });
        db.Execute("INSERT INTO AlunoTurma (IdAluno, IdTurma) VALUES (1, @t), (2, @t), (3, @t)", new { t });
    }
}

// Settings of the school year
var config = ConfiguracoesService.GetConfig(ano).Value;
// GetConfig wraps its data in a result whose Value is read here. Each type is printed as
// number=name (max limit).
Console.WriteLine($"GetConfig({ano}): {config.Tipos.Count} types: {string.Join(", ", config.Tipos.Select(t => $"{t.Tipo}={t.Nome} (max {t.MaxAtividades})"))}");
// Tipos = { 1 } has no new, so the collection initializer calls Add on the list the model already
// holds. The period runs from seven days ago to thirty days ahead, so today falls inside it.
config.Periodos.Add(new AtividadeExtraConfigPeriodo { Inicio = DateTime.Today.AddDays(-7), Fim = DateTime.Today.AddDays(30), Tipos = { 1 } });
// Tipos[0] requires at least one type in the configuration. Its limit becomes 2 and its
// ListaEspera flag is set before the save.
config.Tipos[0].MaxAtividades = 2;
config.Tipos[0].ListaEspera = true;
// Only the Ok flag of the save is printed.
Console.WriteLine($"SaveConfig: {ConfiguracoesService.SaveConfig(config, user, ip).Ok}");
// Reloading after the save gives the periods the ids stored by the database. The last period is
// then taken as the one just added, which depends on the order GetConfig returns.
config = ConfiguracoesService.GetConfig(ano).Value;
var periodo = config.Periodos.Last();
Console.WriteLine($"Periods: {string.Join(", ", config.Periodos.Select(p => $"#{p.Id} {p.Inicio:d}-{p.Fim:d} types [{string.Join(",", p.Tipos)}]"))}");
// Only the NumMinutosEditaSumario field of the returned limits is shown.
Console.WriteLine($"GetLimitesSumarioFaltas: edit {ConfiguracoesService.GetLimitesSumarioFaltas(ano).NumMinutosEditaSumario} min");
Console.WriteLine($"GetUser: {ConfiguracoesService.GetUser(user, ip)}");

using (var db = DBFactory.OpenDbConnection())
{
    // DateTime.Now is the moment checked. The null-conditional ?.Id prints just "#" when no period
    // is active.
    var ativo = ConfiguracoesService.GetPeriodoAtivo(db, ano, DateTime.Now);
    Console.WriteLine($"GetPeriodoAtivo: #{ativo?.Id}");
    // The available types are computed from the configuration together with the active period
    // found above, which may be null.
    Console.WriteLine($"GetTiposDisponiveis: {string.Join(", ", ConfiguracoesService.GetTiposDisponiveis(db, config, ativo).Select(t => t.Nome))}");

    // The ORM entities are written straight to the table with db.Save, without the service layer.
    // The Id read afterwards is the one filled in by Save.
    var ativ = new Orm.AtividadeExtra { AnoLetivo = ano, Nome = "Xadrez", Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = 10 };
    db.Save(ativ, user);
    var outra = new Orm.AtividadeExtra { AnoLetivo = ano, Nome = "Robótica", Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = 10 };
    db.Save(outra, user);
    // Student 1 is put in Robótica directly. The check on the next line then runs for a second
    // activity of the same type for that student.
    db.Save(new Orm.AtividadeExtraAluno { IdAtividade = outra.Id, IdAluno = 1, DataInscricao = DateTime.Now }, user);
    Console.WriteLine($"CheckLimiteTipo(aluno 1, Xadrez): {ConfiguracoesService.CheckLimiteTipo(1, ativ.Id)}");

    // The log entry is tied to student 1 and Xadrez. GetUser builds the author from the same user
    // and address.
    AtividadeExtraLogService.Registar(db, "Inscrição criada", ConfiguracoesService.GetUser(user, ip), 1, ativ.Id);
    // The exception list is read before and after the save, so the two lines show the activity ids
    // it gained.
    Console.WriteLine("GetExcecao before: " + ConfiguracoesService.GetExcecao(periodo.Id).Value.IdsAtividades.Count);
    ConfiguracoesService.SaveExcecao(new AtividadeExtraPeriodoExcecaoModel { IdPeriodo = periodo.Id, IdsAtividades = new() { ativ.Id } }, user, ip);
    Console.WriteLine("GetExcecao after: " + string.Join(",", ConfiguracoesService.GetExcecao(periodo.Id).Value.IdsAtividades));
}

// The log read covers the whole school year, including the entry written above.
foreach (var log in AtividadeExtraLogService.GetTodos(ano).Value)
    Console.WriteLine($"Log: {log.CreatedOn:g} {log.Descricao} / {log.NomeAtividade} / {log.NomeAluno} / {log.CreatedBy}");

// The period removed is the one added at the start. Its id stays in periodo and is still passed to
// the pathway below.
Console.WriteLine($"RemoverPeriodo: {ConfiguracoesService.RemoverPeriodo(periodo.Id).Ok}");

// Activities
Console.WriteLine("GetProfessores: " + string.Join(", ", AtividadeService.GetProfessores().Value.Select(p => $"{p.Id}={p.Nome}")));
// GetAnos lists the school years for ano, shown as id=name.
Console.WriteLine("GetAnos: " + string.Join(", ", AtividadeService.GetAnos(ano).Value.Select(a => $"{a.Id}={a.Nome}")));
// Natação allows at most 2 registrations and at least 1, costs 12.5, and has a Wednesday slot from
// 17:00 to 18:00 for year 5 with teacher 1. Only the time part of HoraInicio is printed later.
var nova = new AtividadeExtra
{
    AnoLetivo = ano, Nome = "Natação", Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = 2, MinInscricoes = 1, Propina = 12.5m,
    Horario = new() { new AtividadeExtraConfigHorario { DiaSemana = (int)DayOfWeek.Wednesday, HoraInicio = DateTime.Today.AddHours(17), HoraFim = DateTime.Today.AddHours(18) } },
    Anos = new() { new AtividadeExtraAnoEscolar { IdAno = 5 } },
    Tecnicos = new() { new AtividadeExtraTecnico { IdProfessor = 1 } }
};
// The activity has no Id yet, so this call is the first save. It is followed below by a save of an
// activity that already has one.
Console.WriteLine($"Save (new): {AtividadeService.Save(nova, user, ip).Ok}");
// The new activity's id is found by name in the year's list. Single throws unless exactly one
// activity is called Natação.
var natacao = AtividadeService.GetById(AtividadeService.GetAtividades(ano, false).Value.Single(a => a.Nome == "Natação").Id).Value;
natacao.Descricao = "Piscina municipal";
// A second teacher is added to the list read back, so the second save carries both teachers 1 and
// 2.
natacao.Tecnicos.Add(new AtividadeExtraTecnico { IdProfessor = 2 });
Console.WriteLine($"Save (existing): {AtividadeService.Save(natacao, user, ip).Ok}");
var n = AtividadeService.GetById(natacao.Id).Value;
// Reading back after both saves shows whether the description, the slot, the year and both
// teachers were kept.
Console.WriteLine($"GetById: {n.Nome} ({n.Descricao}), {n.NomeTipo}, {n.Propina}€, slots {string.Join(";", n.Horario.Select(h => $"{h.DiaSemana} {h.HoraInicio:HH:mm}"))}, years {string.Join(",", n.Anos.Select(a => a.Nome))}, teachers {string.Join(",", n.Tecnicos.Select(t => t.Nome))}");
Console.WriteLine("GetProfessoresAtividade: " + string.Join(", ", AtividadeService.GetProfessoresAtividade(n.Id).Value.Select(t => t.Nome)));
Console.WriteLine("GetAtividadesProfessor(2): " + string.Join(", ", AtividadeService.GetAtividadesProfessor(2, ano).Value.Select(a => a.Nome)));
// Each single-value lookup is called with the same activity id and printed in one line.
Console.WriteLine($"GetNomeAtividade: {AtividadeService.GetNomeAtividade(n.Id)}, GetMaxInscricoes: {AtividadeService.GetMaxInscricoes(n.Id)}, GetTipo: {AtividadeService.GetTipo(n.Id)}, GetEscolhaUnicaHorario: {AtividadeService.GetEscolhaUnicaHorario(n.Id)}, GetAnoLetivo: {AtividadeService.GetAnoLetivo(n.Id)}, GetUser: {AtividadeService.GetUser(user, ip)}");
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine("GetNomesTipos: " + string.Join(", ", AtividadeService.GetNomesTipos(db, ano).Select(t => $"{t.Key}={t.Value}")));
// GetByIds is given a one-element list holding only Natação.
Console.WriteLine("GetByIds: " + string.Join(", ", AtividadeService.GetByIds(new() { n.Id }).Value.Select(a => a.Nome)));

// Enrolments
Console.WriteLine($"InscreverAlunosAtividade: {AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = n.Id, IdsAlunos = new() { 1, 2 } }, user, ip).Message}");
// Students 1 and 2 were just registered in an activity with MaxInscricoes 2. Student 3 is
// therefore the third request, and the result exposes Ok, ListaEspera and Message.
var terceiro = AlunosService.Inscrever(new AtividadeExtraInscreverObj { IdAtividade = n.Id, IdAluno = 3 }, user, ip);
Console.WriteLine($"Inscrever (full activity): ok={terceiro.Ok} waiting list={terceiro.ListaEspera} {terceiro.Message}");
var inscritos = AlunosService.GetInscritos(n.Id).Value;
// Each registration prints the process number, name and class, and " (espera)" when its
// ListaEspera flag is set.
Console.WriteLine("GetInscritos: " + string.Join(", ", inscritos.Select(a => $"{a.Processo} {a.Nome} {a.Turma}{(a.ListaEspera ? " (espera)" : "")}")));
// ana is student 1's registration record, so ana.Id is a registration id, not the student id 1. It
// is passed as the registration to the observation, term-date and id lookups below.
var ana = inscritos.Single(a => a.IdAluno == 1);
AlunosService.AtualizarObservacoes(ana.Id, "Traz touca", user, ip);
// This overload takes the activity id and a start date, not a list of students.
Console.WriteLine($"Matricular (activity): {AlunosService.Matricular(n.Id, DateTime.Today, user, ip).Message}");
Console.WriteLine("GetMatriculados: " + string.Join(", ", AlunosService.GetMatriculados(n.Id).Value.Select(a => $"{a.Nome} desde {a.DataInicio:d} obs={a.Observacoes}")));
var ids = new List<int> { n.Id };
// The dictionaries are indexed by n.Id, which throws KeyNotFoundException when a key is missing.
// Only the waiting-list count uses GetValueOrDefault, which gives 0 when the activity is absent.
Console.WriteLine($"Totals: GetTotalInscricoes {AlunosService.GetTotalInscricoes(n.Id)}, GetTotalAlunosAtividade {AlunosService.GetTotalAlunosAtividade(n.Id)}, GetIdsAlunosInscritos [{string.Join(",", AlunosService.GetIdsAlunosInscritos(n.Id))}], GetTotalAlunosAtividades {AlunosService.GetTotalAlunosAtividades(ids)[n.Id]}, GetTotalInscricoesAtividades {AlunosService.GetTotalInscricoesAtividades(ids)[n.Id]}, GetTotalInscricoesAtivasAtividades {AlunosService.GetTotalInscricoesAtivasAtividades(ids)[n.Id]}, GetTotalListaEsperaAtividades {AlunosService.GetTotalListaEsperaAtividades(ids).GetValueOrDefault(n.Id)}, GetTotaisPorHorario {AlunosService.GetTotaisPorHorario(ids).Count}");
Console.WriteLine($"GetIdsAtividades: {string.Join(",", AlunosService.GetIdsAtividades(new() { ana.Id }))}");
// Student 3 is enrolled on its own while the activity's two places are already taken by students 1
// and 2.
var m = AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = n.Id, IdAluno = 3, DataInicio = DateTime.Today }, user, ip);
Console.WriteLine($"MatricularAluno (waiting list, activity full): {m.Ok} {m.Message}");
// The list overload is given one item, for student 1.
Console.WriteLine($"Matricular (list): {AlunosService.Matricular(new List<AtividadeExtraMatricularObj> { new() { IdAtividade = n.Id, IdAluno = 1, DataInicio = DateTime.Today } }, user, ip).Message}");
// The term date is set three months from today on student 1's registration.
Console.WriteLine($"UpdateDataTermo: {AlunosService.UpdateDataTermo(new AtividadeExtraMatriculaUpdateObj { IdMatricula = ana.Id, Data = DateTime.Today.AddMonths(3) }, user, ip).Ok}");
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine("GetMatriculasAluno(1): " + string.Join(", ", AlunosService.GetMatriculasAluno(db, 1, ano).Select(x => $"{x.IdAtividade} {x.DataInicio:d}-{x.DataFim:d}")));
var bruno = inscritos.Single(a => a.IdAluno == 2);
// Holes in an interpolated string are evaluated from left to right. RemoverMatricula therefore
// runs before UpdateCancelar on student 2's registration.
Console.WriteLine($"RemoverMatricula: {AlunosService.RemoverMatricula(bruno.Id, user, ip).Ok}, UpdateCancelar: {AlunosService.UpdateCancelar(bruno.Id, user, ip).Ok}");
// This overload takes the open connection and a list of registration ids. Here the list holds only
// student 3's registration.
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine($"CancelarInscricoes: {AlunosService.CancelarInscricoes(db, new() { inscritos.Single(a => a.IdAluno == 3).Id }, user, ip).Ok}");
// Every activity of the year is shown with its registration counts and whether it is in a
// registration period.
Console.WriteLine($"GetAll: {string.Join("; ", AtividadeService.GetAll(ano).Value.Select(a => $"{a.Nome} {a.TotalInscricoes}/{a.MaxInscricoes} espera {a.TotalListaEspera} canceladas {a.TotalCanceladas} in period {a.InPeriodoInscricao}"))}");
Console.WriteLine($"RemoverInscricao: {AlunosService.RemoverInscricao(bruno.Id, user, ip).Ok}");
// Only the message is printed, after the registrations above were removed or cancelled.
Console.WriteLine($"PodeApagarAtividade: {AtividadeService.PodeApagarAtividade(n.Id).Message}");

// Pathways
var xadrez = AtividadeService.GetAtividades(ano, false).Value.First(a => a.Nome == "Xadrez");
// The pathway belongs to year 5 and allows one registration. Natação is its mandatory activity and
// Xadrez an optional one, both tied to the period id kept earlier.
var perc = new AtividadeExtraPercurso { AnoLetivo = ano, Nome = "Artes e Desporto", IdAno = 5, MaxInscricoes = 1, Atividades = new() { new AtividadesPercurso { Id = n.Id, Obrigatoria = true, IdPeriodo = periodo.Id }, new AtividadesPercurso { Id = xadrez.Id, IdPeriodo = periodo.Id } } };
Console.WriteLine($"Percursos Save: {PercursosService.Save(perc, user, ip).Ok}");
// The last pathway of the year is taken as the one just saved.
var pSimples = PercursosService.GetPercursos(ano).Value.Last();
Console.WriteLine($"GetPercursos: {pSimples.Nome} ({pSimples.Ano}) max {pSimples.MaxInscricoes}");
var p = PercursosService.GetById(pSimples.IdPercurso).Value;
// Single needs exactly one mandatory activity in the pathway, which holds for the two activities
// saved above.
var obrig = p.Atividades.Single(a => a.Obrigatoria);
Console.WriteLine($"GetById: {p.Nome} activities {string.Join(", ", p.Atividades.Select(a => a.Nome + (a.Obrigatoria ? "*" : "")))}");
// Both requests target the mandatory activity of a pathway with MaxInscricoes 1. Student 2 comes
// first and student 3 second, and the second result's message is printed.
var r1 = PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 2, IdAtividadePercurso = obrig.IdAtividadePercurso } }, user, ip);
var r2 = PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 3, IdAtividadePercurso = obrig.IdAtividadePercurso } }, user, ip);
Console.WriteLine($"SavePercursoInscricao: {r1.Ok}, second student over the limit: {r2.Ok} {r2.Message}");
Console.WriteLine("GetInscricoes: " + string.Join(", ", PercursosService.GetInscricoes(obrig.IdAtividadePercurso).Value.Select(i => $"{i.Nome} matriculado={i.Matriculado}")));
// The counts are read with student 2 still in the pathway, before the deletions on the next line.
Console.WriteLine($"GetPercursoAtividadeTotal {PercursosService.GetPercursoAtividadeTotal(obrig.IdAtividadePercurso)}, GetAtividadeTotalMatriculados {PercursosService.GetAtividadeTotalMatriculados(p.IdPercurso, n.Id)}, VerificarAlunoPercurso(2) {PercursosService.VerificarAlunoPercurso(2, p.IdPercurso)}, GetUser {PercursosService.GetUser(user, ip)}");
// Left-to-right evaluation removes student 2's registration before the pathway itself is deleted.
Console.WriteLine($"DeleteInscricao: {PercursosService.DeleteInscricao(new() { IdAluno = 2, IdPercurso = p.IdPercurso }, user, ip).Ok}, Delete: {PercursosService.Delete(p.IdPercurso, user, ip).Ok}");
// After the delete, GetById is asked for the same id and only its message is printed.
Console.WriteLine($"Delete activity: {AtividadeService.Delete(n.Id).Ok}, left: {AtividadeService.GetById(n.Id).Message}");

// Schedules
using (var db = DBFactory.OpenDbConnection())
    db.Execute("INSERT INTO Sala (Abreviatura) VALUES ('S1'), ('Aud')");
// This finds a Monday 7 to 13 days ahead. On a Wednesday (day 3): (1 - 3 + 7) % 7 = 5, plus 7
// gives 12 days. On a Monday: 0 + 7 gives 7 days.
var seg = DateTime.Today.AddDays(((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7 + 7);
// seg + 8 is the Tuesday of the second week, the same weekday as Teatro's slot.
using (var db = DBFactory.OpenDbConnection())
    db.Execute("INSERT INTO Feriado (AnoLetivo, Data, Descricao) VALUES (@ano, @d, 'Feriado municipal')", new { ano, d = seg.AddDays(8) });
// Teatro meets on Tuesday from 14:30 to 15:30 (AddHours(14.5)) with teachers 1 and 2. No school
// year is set.
AtividadeService.Save(new AtividadeExtra
{
    AnoLetivo = ano, Nome = "Teatro", Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = 10,
    Horario = new() { new AtividadeExtraConfigHorario { DiaSemana = (int)DayOfWeek.Tuesday, HoraInicio = DateTime.Today.AddHours(14.5), HoraFim = DateTime.Today.AddHours(15.5) } },
    Tecnicos = new() { new AtividadeExtraTecnico { IdProfessor = 1 }, new AtividadeExtraTecnico { IdProfessor = 2 } }
}, user, ip);
// Single throws unless the year has exactly one activity called Teatro.
var teatro = AtividadeService.GetAtividades(ano, false).Value.Single(a => a.Nome == "Teatro").Id;
// Students 1 and 3 are registered and then enrolled from today, so the schedule and absence jobs
// below have students to work with.
AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = teatro, IdsAlunos = new() { 1, 3 } }, user, ip);
AlunosService.Matricular(teatro, DateTime.Today, user, ip);
// salas[0] and salas[1] are used below, so at least two active rooms must come back.
var salas = HorarioService.GetSalasAtivas().Value;
Console.WriteLine("GetSalasAtivas: " + string.Join(", ", salas.Select(s => $"{s.Id}={s.Nome}")));
// The generation data is narrowed to Teatro's slots before anything is generated.
var cfg = HorarioService.GetConfigAtividades(ano).Value.Where(c => c.IdAtividade == teatro).ToList();
Console.WriteLine("GetConfigAtividades: " + string.Join("; ", cfg.Select(c => $"{c.NomeAtividade} day {c.Horario.DiaSemana} {c.Horario.HoraInicio:HH:mm} teachers {string.Join(",", c.Professores.Select(t => t.Nome))}")));
// Every slot gets the first room and all the teachers listed for it, as ids in IdsProfessores.
cfg.ForEach(c => { c.IdSala = salas[0].Id; c.IdsProfessores = c.Professores.Select(t => t.IdProfessor).ToList(); });
// fim3 is the Sunday of the third week. The range holds the Tuesdays seg + 1, seg + 8 (the
// holiday) and seg + 15.
var fim3 = seg.AddDays(20);
// The count is asked for with an end one day after fim3.
Console.WriteLine($"GerarHorario {seg:d}-{fim3:d} (holiday on {seg.AddDays(8):d}): {HorarioService.GerarHorario(new AtividadeExtraGerarHorario { AnoLetivo = ano, Inicio = seg, Fim = fim3, Dados = cfg }, user, ip).Ok}, GetHorarioCountByAtividade {HorarioService.GetHorarioCountByAtividade(teatro, seg, fim3.AddDays(1))}");
var horario = HorarioService.GetHorarioAtividade(ano, teatro, seg, fim3).Value;
Console.WriteLine("GetHorarioAtividade: " + string.Join(", ", horario.Select(h => $"{h.Inicio:ddd dd/MM HH:mm} {h.Descricao} teachers [{string.Join(",", h.IdProfessores)}]")));
// horario[0] requires at least one generated lesson. The null argument is passed in GetHorario's
// third parameter.
Console.WriteLine($"GetHorario: {HorarioService.GetHorario(ano, teatro, null, seg, fim3).Value.Count} rows, GetById: {HorarioService.GetById(horario[0].Id).Value.Inicio:g}");
// For teacher 1, each lesson shows whether a summary can be written (its Ok) and whether absences
// can be edited.
Console.WriteLine("GetHorarioTecnico(1): " + string.Join(", ", HorarioService.GetHorarioTecnico(ano, 1, seg, fim3, false).Value.Select(h => $"{h.Inicio:dd/MM} summary {h.PodeEscreverSumario.Ok} absences {h.PodeEditarFaltas}")));
// Only the first week, seg to seg + 6, is asked for student 1.
Console.WriteLine("GetHorarioAluno(1): " + string.Join(", ", HorarioService.GetHorarioAluno(ano, 1, seg, seg.AddDays(6)).Value.Select(h => $"{h.NomeAtividade} {h.Inicio:g}")));
Console.WriteLine("GetHorarioAlunoConsulta(1): " + string.Join(", ", HorarioService.GetHorarioAlunoConsulta(ano, 1, seg, seg.AddDays(6)).Value.Select(e => $"{e.Dia:d} {e.Acontecimento} {e.Titulo} ({e.Responsavel})")));
// The rooms are checked for the exact start and end of the first lesson, which was placed in
// salas[0].
Console.WriteLine("GetSalasDisponiveis at the lesson: " + string.Join(", ", HorarioService.GetSalasDisponiveis(horario[0].Inicio, horario[0].Fim, true).Value.Select(s => $"{s.Nome} {(s.Disponivel ? "free" : "busy")}")));
// The extra event is on Friday (seg + 4) from 10:00 to 11:00 in the second room, with teacher 1.
var extra = new AtividadeExtraHorario { AnoLetivo = ano, IdAtividade = teatro, IdSala = salas[1].Id, Inicio = seg.AddDays(4).AddHours(10), Fim = seg.AddDays(4).AddHours(11), IdProfessores = new() { 1 } };
Console.WriteLine($"Save (new event): {HorarioService.Save(extra, user, ip).Message}");
// Reading with Inicio as both bounds returns the stored event with its id. Single requires exactly
// one row at that start.
extra = HorarioService.GetHorario(ano, teatro, null, extra.Inicio, extra.Inicio).Value.Single();
extra.IdProfessores = new() { 2 };
// The event is saved again with teacher 2, then read back to show the teacher now stored.
Console.WriteLine($"Save (other teacher): {HorarioService.Save(extra, user, ip).Ok}, now teacher {HorarioService.GetHorario(ano, teatro, null, extra.Inicio, extra.Inicio).Value.Single().IdProfessor}");
// The event is read again after the second save, and its teacher list is set before the delete
// call.
extra = HorarioService.GetHorario(ano, teatro, null, extra.Inicio, extra.Inicio).Value.Single();
extra.IdProfessores = new() { 2 };
Console.WriteLine($"DeleteEvento: {HorarioService.DeleteEvento(extra, user, ip).Message}");
// The first week is copied onto seg + 28 to seg + 34. It is then counted between seg + 28 and seg
// + 35.
Console.WriteLine($"CopiarHorario (first week onto {seg.AddDays(28):d}-{seg.AddDays(34):d}): {HorarioService.CopiarHorario(new EventosToCopy { AnoLetivo = ano, IdAtividade = teatro, InicioSemana = seg, FimSemana = seg.AddDays(6), Inicio = seg.AddDays(28), Fim = seg.AddDays(34) }, user, ip).Ok}, count {HorarioService.GetHorarioCountByAtividade(teatro, seg.AddDays(28), seg.AddDays(35))}");
// Only the Tuesdays in the copied week are removed. The same count is then taken again.
Console.WriteLine($"DeleteHorarioEntreDatas (Tuesdays of the copy): {HorarioService.DeleteHorarioEntreDatas(new EventoToDelete { AnoLetivo = ano, IdAtividade = teatro, Inicio = seg.AddDays(28), Fim = seg.AddDays(34), DiaSemana = (int)DayOfWeek.Tuesday }, user, ip).Message}, count {HorarioService.GetHorarioCountByAtividade(teatro, seg.AddDays(28), seg.AddDays(35))}, GetUser {HorarioService.GetUser(user, ip)}");

// Absences (the summaries are written by the school's summaries module)
var aulas = horario.Take(2).ToList();
// The term runs from thirty days ago to seg + 60 and covers every lesson generated above.
using (var db = DBFactory.OpenDbConnection())
{
    db.Execute("INSERT INTO OrganizacaoPeriodo (AnoLetivo, DesignacaoCurta, Inicio, Fim) VALUES (@ano, '1.º P', @i, @f)", new { ano, i = DateTime.Today.AddDays(-30), f = seg.AddDays(60) });
    foreach (var aula in aulas)
    {
        // The summary stores the lesson day as a date and its times as HH:mm text, such as
        // "14:30", taken from the lesson.
        var s = new Orm.AtividadeExtraSumario { IdAtividade = teatro, IdProfessor = 1, Data = aula.Inicio.Date, HoraInicio = aula.Inicio.ToString("HH:mm"), HoraFim = aula.Fim.ToString("HH:mm"), Texto = "Improvisação" };
        // Insert fills s.Id, which links the teachers and absences that follow.
        db.Insert(s, user);
        db.Insert(new Orm.AtividadeExtraSumarioProfessor { IdSumario = s.Id, IdProfessor = 1, Presente = true }, user);
        // Teacher 1 is present at both lessons. Teacher 2 is recorded only for the first lesson,
        // as absent.
        if (aula == aulas[0]) db.Insert(new Orm.AtividadeExtraSumarioProfessor { IdSumario = s.Id, IdProfessor = 2, Presente = false }, user);
        // Student 1 gets one unjustified absence in each lesson. Student 3 gets a material absence
        // in the first lesson only.
        var faltas = new List<AlunoFaltas> { new() { IdAluno = 1, Faltas = new() { new Falta { IdTipoFalta = (int)ETipoFalta.Injustificada } } } };
        if (aula == aulas[0]) faltas.Add(new() { IdAluno = 3, Faltas = new() { new Falta { IdTipoFalta = (int)ETipoFalta.Material } } });
        SumariosService.SaveSumarioFaltas(db, s.Id, faltas, user);
    }
    // The numbering runs once, after all of Teatro's summaries have been inserted.
    SumariosService.GravaNumeracaoSumarios(db, teatro, user, ip);
}
// Menu queries student 1's absence totals per activity on every call. The prints after each
// justification therefore show the new totals.
string Menu() => string.Join("; ", FaltasService.GetFaltasMenuInicial(ano, 1).Select(f => $"{f.NomeAtividade} FI={f.FI} FJ={f.FJ} FM={f.FM}"));
Console.WriteLine("GetFaltasMenuInicial(1): " + Menu());
Console.WriteLine("GetDetalhesFaltas(1): " + string.Join(", ", FaltasService.GetDetalhesFaltas(1, teatro).Select(f => $"{f.Data:d} {f.Tempo} type {f.IdTipoFalta}")));
var justificar = FaltasService.GetFaltasJustificar(1, ano);
Console.WriteLine("GetFaltasJustificar(1): " + string.Join(", ", justificar.Select(j => $"{j.Data:d} {j.NomeAtividade} {j.Tempo} [{string.Join(",", j.Faltas.Select(f => f.IdTipoFalta))}]")));
// The first lesson's absence is matched by activity, day and HH:mm times, and given type 2.
Console.WriteLine($"JustificaFalta ({aulas[0].Inicio:d}): {FaltasService.JustificaFalta(1, teatro, aulas[0].Inicio.Date, aulas[0].Inicio.ToString("HH:mm"), aulas[0].Fim.ToString("HH:mm"), 2, user, ip).Ok} -> {Menu()}");
// justificar was read before the change above. Its last item has its absences set to Justificada
// in place and motive 3 before it is saved.
var j2 = justificar.Last();
j2.Faltas.ForEach(f => f.IdTipoFalta = (int)ETipoFalta.Justificada);
j2.SetMotiveID(3);
Console.WriteLine($"SaveFaltasJustificar ({j2.Data:d}): {FaltasService.SaveFaltasJustificar(j2, user).Ok} -> {Menu()}");
// Each of student 1's absences prints the weekday, date, activity, type and IdAtividadeProf.
Console.WriteLine("GetFaltas(1): " + string.Join(", ", ConsultaFaltasService.GetFaltas(ano, 1).Select(f => $"{f.DiaSemana} {f.Data:d} {f.Atividade} {f.Tipo} teacher {f.IdAtividadeProf}")));
var tot = ConsultaFaltasService.GetTotaisFaltas(ano, 3);
Console.WriteLine($"GetTotaisFaltas(3): total {tot.Total}, FI {tot.TotalFI}");
Console.WriteLine("GetAssiduidade(3): " + string.Join(", ", ConsultaFaltasService.GetAssiduidade(ano, 3).Select(a => $"{a.NomeAtividade} FI={a.FI} FM={a.FM} [{string.Join(",", a.Faltas.Select(f => f.Hora))}]")));
// Only the number of rows returned for the three weeks is printed.
Console.WriteLine($"GetFaltasRelatorio(1): {ConsultaFaltasService.GetFaltasRelatorio(ano, 1, seg, fim3).Count} unjustified");
using (var db = DBFactory.OpenDbConnection())
{
    // student 3's Teatro record is found; Single needs exactly one.
    var registo = db.Select<Orm.AtividadeExtraAluno>(x => x.IdAtividade == teatro && x.IdAluno == 3).Single();
    // Single throws unless the year has exactly one assessment moment or period.
    var periodoAval = InovarServices.Semestres.MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(ano).Single();
    // Pda formats one period's planned, given and attended lessons and its absence counts by type.
    string Pda(PDAsFaltasAlunoMomento x) => $"period {x.Periodo}: planned {x.Previstas}, given {x.Dadas}, attended {x.Assistidas}, FI {x.FI} FJ {x.FJ} FD {x.FD}";
    // The three overloads cover the whole year, one assessment period, and the seg to fim3 date
    // range for student 1.
    Console.WriteLine("PDAs GetByAluno (year): " + string.Join("; ", PDAsService.GetByAluno(db, ano, registo, teatro).Select(Pda)));
    Console.WriteLine("PDAs GetByAluno (period): " + Pda(PDAsService.GetByAluno(db, periodoAval, ano, registo, teatro)));
    Console.WriteLine("PDAs GetByAluno (dates): " + Pda(PDAsService.GetByAluno(db, ano, 1, seg, fim3, 1, teatro, 0, null, null)));
    var t = PDAsService.GetFaltasAlunoAtividade(db, 1, teatro, seg, fim3);
    Console.WriteLine($"GetFaltasAlunoAtividade(1): FI {t.FI} FJ {t.FJ} FD {t.FD}");
}
// Every absence listed for student 3 to justify is passed to DeleteFaltas with today's date.
FaltasService.DeleteFaltas(FaltasService.GetFaltasJustificar(3, ano).SelectMany(j => j.Faltas).ToList(), DateTime.Today, user, ip);
Console.WriteLine($"DeleteFaltas(3): left {ConsultaFaltasService.GetTotaisFaltas(ano, 3).Total}");

// Evaluations (the scale is offered where the school's switch is on)
using (var db = DBFactory.OpenDbConnection())
{
    // The switch row is stored under the Alunos application.
    db.Execute("INSERT INTO ConfigInovarAlunos (App, Chave, Valor) VALUES (@app, 'NorvoVex31Maio', '1')", new { app = (int)InovarMais.Core.Shared.AppItem.Alunos });
    // Type 1 activities are linked to evaluation type 3, whose scale is inserted on the next line.
    db.Execute("UPDATE AtividadeExtraConfigTipo SET IdTipoAvaliacao = 3 WHERE AnoLetivo = @ano AND Tipo = 1", new { ano });
    // The scale has A, B, "B " with a trailing space, and a single space. Escala trims each value
    // when printing, so the last two show as "B" and an empty value.
    db.Execute("INSERT INTO TabelaAvaliacaoQuantitativaQualitativa (Fk_TipoAvaliacao, Ordem, Valor, Descricao) VALUES (3, 1, 'A', 'Muito Bom'), (3, 2, 'B', 'Bom'), (3, 3, 'B ', 'Bom (repetido)'), (3, 4, ' ', 'vazio')");
}
// matricula is the id of student 3's enrolment in Teatro. Both the scale and the evaluation jobs
// below are asked by it.
int matricula;
using (var db = DBFactory.OpenDbConnection())
    matricula = db.Select<Orm.AtividadeExtraAluno>(x => x.IdAtividade == teatro && x.IdAluno == 3).Single().Id;
string Escala() => string.Join(", ", AvaliacaoService.GetEscalaAvaliacao(matricula).Value.Select(e => $"{e.Valor.Trim()}={e.Descricao}"));
Console.WriteLine("GetEscalaAvaliacao: " + Escala());
// aval[0] requires at least one evaluation period returned for the enrolment.
var aval = AvaliacaoService.GetAvaliacaoPorMatricula(matricula).Value;
Console.WriteLine("GetAvaliacaoPorMatricula: " + string.Join(", ", aval.Select(a => $"period {a.IdMomento} enabled {a.IsEnabled} grade '{a.Nota}' FJ {a.PDAsFaltas.FJ}")));
// "C" is not among the values A, B, "B " or " " in the scale.
aval[0].Nota = "C"; aval[0].NotaDescricao = "Suficiente"; aval[0].Sintese = "Participativa";
// The grade read back is printed right after the save.
Console.WriteLine($"SaveAvaliacao (grade C, outside the scale): {AvaliacaoService.SaveAvaliacao(aval[0], user, ip).Ok}, now '{AvaliacaoService.GetAvaliacaoPorMatricula(matricula).Value[0].Nota}', GetUser {AvaliacaoService.GetUser(user, ip)}");
Console.WriteLine("GetEscalaAvaliacao: " + Escala());

// Analysis
Console.WriteLine("GetMatriculas: " + string.Join(", ", AnaliseService.GetMatriculas(ano).Value.Select(a => $"{a.Nome} {a.Processo} {a.NomeAluno} {a.Turma} state {a.Estado} teachers {a.Tecnicos.Count} slots {a.Horario.Count}")));
// 0 is passed as the technician, and the range is the first week.
Console.WriteLine("GetAnaliseSumarios(all, 1st week): " + string.Join(", ", AnaliseService.GetAnaliseSumarios(ano, 0, seg, seg.AddDays(6)).Value.Select(s => $"{s.Data:d} {s.Tempo} {s.Tecnico}: {s.Estado}")));

// Billing
using (var db = DBFactory.OpenDbConnection())
{
    // Billing is switched on only for ano, so the next-year check returns the value for a year
    // without this update.
    db.Execute("UPDATE AtividadeExtraConfigGeral SET Faturacao = true WHERE AnoLetivo = @ano", new { ano });
    // One plan belongs to the previous year. The listing for ano then shows whether it is filtered
    // out.
    db.Execute("INSERT INTO PlanoFaturacao (AnoLetivo, Descricao) VALUES (@ano, 'Mensalidade'), (@ano, 'Trimestral'), (@anterior, 'Antigo')", new { ano, anterior = ano - 1 });
}
Console.WriteLine($"EstaLigadoFaturacao: {FaturacaoService.EstaLigadoFaturacao(ano)}, next year {FaturacaoService.EstaLigadoFaturacao(ano + 1)}");
Console.WriteLine("GetPlanosFaturacao: " + string.Join(", ", FaturacaoService.GetPlanosFaturacao(ano).Value.Select(pl => $"{pl.Id}={pl.Nome}")));
Console.WriteLine("ListaAlunosPorAtividade: " + string.Join(", ", FaturacaoService.ListaAlunosPorAtividade(ano).Select(f => $"{f.NomeAtividade}: {f.Processo} {f.NomeAluno} from {f.DataInicio:d}")));

// Imports into the next school year
AtividadeService.Save(new AtividadeExtra
{
    AnoLetivo = ano, Nome = "Música", Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = 10,
    Horario = new() { new AtividadeExtraConfigHorario { DiaSemana = (int)DayOfWeek.Thursday, HoraInicio = DateTime.Today.AddHours(16), HoraFim = DateTime.Today.AddHours(17) } },
    Anos = new() { new AtividadeExtraAnoEscolar { IdAno = 5 } },
}, user, ip);
// Single throws unless exactly one activity of the year is called Música.
var musica = AtividadeService.GetAtividades(ano, false).Value.Single(a => a.Nome == "Música").Id;
// The pathway Artes has Música as mandatory and Xadrez as optional, with no period set.
PercursosService.Save(new AtividadeExtraPercurso { AnoLetivo = ano, Nome = "Artes", IdAno = 5, MaxInscricoes = 5, Atividades = new() { new AtividadesPercurso { Id = musica, Obrigatoria = true }, new AtividadesPercurso { Id = xadrez.Id } } }, user, ip);
// Importar queries the next year each time it is called. The three calls show the list before and
// after each import.
string Importar() => string.Join(", ", ImportacoesService.GetPercursosImportar(ano + 1).Value.Select(pi => $"{pi.Nome} valid {pi.Valido} missing [{string.Join(",", pi.AtividadesemFalta)}]"));
Console.WriteLine("GetPercursosImportar: " + Importar());
// Música is imported into the next year with teacher 2 in place of its own teachers.
Console.WriteLine($"ImportarAtividadesAnoAnterior (Música): {ImportacoesService.ImportarAtividadesAnoAnterior(new() { new AtividadeToImport { AnoLetivo = ano + 1, IdAtividade = musica, Tecnicos = new() { new AtividadeExtraTecnico { IdProfessor = 2 } } } }, user, ip).Message}");
// Single needs the next year to hold exactly one activity, the one just imported.
var musicaNova = AtividadeService.GetById(AtividadeService.GetAtividades(ano + 1, false).Value.Single().Id).Value;
Console.WriteLine($"  next year: {musicaNova.Nome}, slots {string.Join(";", musicaNova.Horario.Select(h => $"{h.DiaSemana} {h.HoraInicio:HH:mm}"))}, years {string.Join(",", musicaNova.Anos.Select(a => a.Nome))}, teachers {string.Join(",", musicaNova.Tecnicos.Select(t => t.Nome))}");
// The pathways are fetched after Música exists in the next year, and kept for the import.
var aImportar = ImportacoesService.GetPercursosImportar(ano + 1).Value;
Console.WriteLine("GetPercursosImportar: " + Importar());
// Each pathway gets the next year before it is imported.
aImportar.ForEach(pi => pi.AnoLetivo = ano + 1);
Console.WriteLine($"ImportarPercursosAnoAnterior: {ImportacoesService.ImportarPercursosAnoAnterior(aImportar, user, ip).Message}, GetUser {ImportacoesService.GetUser(user, ip)}");
var novo = PercursosService.GetById(PercursosService.GetPercursos(ano + 1).Value.Single().IdPercurso).Value;
Console.WriteLine($"  next year: {novo.Nome} (year {novo.IdAno}) activities [{string.Join(",", novo.Atividades.Select(a => $"{a.Nome}{(a.Obrigatoria ? " obrigatória" : "")}"))}]; left to import: [{Importar()}]");

// Student queries and choices. The confirmations go to the SMTP server named in ConfigEmail: here a
// local sink (Debian's python3-aiosmtpd) that keeps each message in a Maildir.
var correio = Path.Combine(Path.GetTempPath(), $"atividadesextra-correio-{Environment.ProcessId}");
using var sink = Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox {correio}");
// The two-second pause gives the server time to start listening before any mail is sent.
Thread.Sleep(2000);
using (var db = DBFactory.OpenDbConnection())
{
    // The INOVAR_EB mail settings point at the local server on port 8025. The conflict clause
    // keeps any row that already exists for that application.
    db.Execute("INSERT INTO ConfigEmail (App, SMTP, PortaSMTP, NomeAmigavel, EmailEscola) VALUES (@app, '127.0.0.1', 8025, 'Escola', 'escola@example.org') ON CONFLICT (App) DO NOTHING", new { app = (int)InovarMais.Core.Shared.AppItem.INOVAR_EB });
    // The guardian row gets an email address. The next insert links it to student 2's enrolment
    // for ano.
    var ee = db.ExecuteScalar<int>("INSERT INTO EncarregadoEducacao (Nome, Email) VALUES ('Rosa Costa', 'rosa.costa@example.org') RETURNING Id");
    db.Execute("INSERT INTO Matricula (IdAluno, AnoLetivo, IdEncarregadoEducacao) VALUES (2, @ano, @ee)", new { ano, ee });
    db.Execute("INSERT INTO ConfigInovarAlunos (App, Chave, Valor) VALUES (@app, 'UsaAtividadesExtra', '1')", new { app = (int)InovarMais.Core.Shared.AppItem.Inovar_Alunos });
}
config = ConfiguracoesService.GetConfig(ano).Value;
// The new period runs from yesterday to ten days ahead for type 1, with DisponivelPercursos set
// and MaxAtividades 2.
config.Periodos.Add(new AtividadeExtraConfigPeriodo { Inicio = DateTime.Today.AddDays(-1), Fim = DateTime.Today.AddDays(10), Tipos = { 1 }, DisponivelPercursos = true, MaxAtividades = 2 });
ConfiguracoesService.SaveConfig(config, user, ip);
// Lista prints each activity name, with " (inscrito)" when the student is already registered.
string Lista(List<AtividadeExtraDoAluno> l) => string.Join(", ", l.Select(a => $"{a.Nome}{(a.Inscrito ? " (inscrito)" : "")}"));
Console.WriteLine("GetAtividadesParaInscrever(2, year 5): " + Lista(ConsultaService.GetAtividadesParaInscrever(ano, 2, 5).Value));
// This overload is given 1 and the INOVAR_EB application in place of the school year 5 passed on
// the line above.
Console.WriteLine("GetAtividadesParaInscrever(2, class): " + Lista(ConsultaService.GetAtividadesParaInscrever(ano, 2, 1, InovarMais.Core.Shared.AppItem.INOVAR_EB).Value));
Console.WriteLine("GetPercursosParaInscrever(2): " + string.Join(", ", ConsultaService.GetPercursosParaInscrever(ano, 2, 5).Value.Select(pc => $"{pc.Nome} [{Lista(pc.Atividades)}]")));
// Each check runs for ano and for a later year, to show both results side by side.
Console.WriteLine($"Next year (year 6): {ConsultaService.GetAtividadesParaInscreverProximoAno(ano, 2, 5).Value.Count} activities, {ConsultaService.GetPercursosParaInscreverProximoAno(ano, 2, 5).Value.Count} pathways; MostraProximoAnoLetivo {ConsultaService.MostraProximoAnoLetivo(ano)} / {ConsultaService.MostraProximoAnoLetivo(ano + 1)}; ExistemPercursos {ConsultaService.ExistemPercursos(ano)} / {ConsultaService.ExistemPercursos(ano + 2)}");
// escolha is reused below. Only its list of activities changes between saves.
var escolha = new AtividadeExtraInscreverAlunoObj { AnoLetivo = ano, IdAluno = 2, IdsAtividadesInscrever = new() { musica } };
Console.WriteLine($"SaveInscricoes (Música): {ConsultaService.SaveInscricoes(escolha, user, ip).Ok}");
// Three activities are asked at once under a period whose MaxAtividades is 2, and the message is
// printed.
escolha.IdsAtividadesInscrever = new() { teatro, xadrez.Id, n.Id };
Console.WriteLine($"SaveInscricoes (three more, max 2): {ConsultaService.SaveInscricoes(escolha, user, ip).Message}");
var artes = PercursosService.GetById(PercursosService.GetPercursos(ano).Value.Single(pc => pc.Nome == "Artes").IdPercurso).Value;
// Student 2 is put in Artes' mandatory activity, so the pathway query below has a registration to
// show.
PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 2, IdAtividadePercurso = artes.Atividades.Single(a => a.Obrigatoria).IdAtividadePercurso } }, user, ip);
using (var db = DBFactory.OpenDbConnection())
    Console.WriteLine("GetInfoPercursosInscrito(2): " + string.Join(", ", ConsultaService.GetInfoPercursosInscrito(db, 2, ano).Select(i => $"pathway {i.IdPercurso} activity {i.IdAtividade}")));
Console.WriteLine("GetTodasInscricoesAluno(2): " + Lista(ConsultaService.GetTodasInscricoesAluno(2, ano).Value));
Console.WriteLine("GetHistoricoInscricoes(2): " + string.Join(", ", ConsultaService.GetHistoricoInscricoes(2, ano).Value.Select(h => $"{h.Atividade}{h.Percurso} {h.Estado}")));
// The short pause gives the server time to write the last message before the folder is read.
Thread.Sleep(500);
// Messages delivered to a Maildir land in its new subfolder, one file each.
foreach (var mensagem in Directory.GetFiles(Path.Combine(correio, "new")))
{
    var texto = File.ReadAllText(mensagem);
    // The body starts after the first blank line. It is read as one base64 block with line breaks
    // removed, which assumes \n endings and base64 encoding.
    var corpo = texto.Substring(texto.IndexOf("\n\n", StringComparison.Ordinal) + 2).Replace("\n", "");
    // Substring(4) skips "To: ". The decoded HTML has its tags replaced by spaces and its entities
    // decoded.
    Console.WriteLine($"Mail to {texto.Split('\n').First(l => l.StartsWith("To:")).Substring(4)}: {System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(corpo)), "<[^>]+>", " "))}");
}
// With the server killed, the next save has no SMTP server to reach, and the EmailLog rows then
// show each result.
sink.Kill();
escolha.IdsAtividadesInscrever = new() { teatro };
Console.WriteLine($"SaveInscricoes (Teatro, no SMTP server): {ConsultaService.SaveInscricoes(escolha, user, ip).Ok}");
// PostgreSQL folds unquoted column names to lower case, so the dynamic rows expose para and
// resultado.
using (var db = DBFactory.OpenDbConnection())
    foreach (var log in db.Query("SELECT Para, Resultado FROM EmailLog ORDER BY Id"))
        Console.WriteLine($"EmailLog: {log.para}: {log.resultado}");

// The student's evaluations for the term reports (type 1 keeps an evaluation record)
using (var db = DBFactory.OpenDbConnection())
    db.Execute("UPDATE AtividadeExtraConfigTipo SET RegistoAvaliacao = true WHERE AnoLetivo = @ano AND Tipo = 1", new { ano });
// First takes the year's first assessment moment. Its Id, Inicio and Fim are used by all the calls
// below.
var momento = InovarServices.Semestres.MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(ano).First();
// The same query runs for the whole year, for the moment alone, and for the moment with its end
// date. Only counts are shown for the last two.
Console.WriteLine($"GetAvaliacaoAluno(3): {string.Join(", ", ConsultaService.GetAvaliacaoAluno(3, ano).Value.Select(a => $"{a.Nome} period {a.IdMomento} '{a.Nota}'"))}; period {momento.Id}: {ConsultaService.GetAvaliacaoAluno(3, ano, momento.Id).Value.Count}, at its end: {ConsultaService.GetAvaliacaoAluno(3, ano, momento.Id, momento.Fim).Value.Count}");
Console.WriteLine($"GetAvaliacaoAlunoComRegistoAvaliacao(3): {ConsultaService.GetAvaliacaoAlunoComRegistoAvaliacao(3, ano, momento.Fim).Count}");
Console.WriteLine("GetAtividadesParaRelatorioPeriodo(3): " + string.Join(", ", ConsultaService.GetAtividadesParaRelatorioPeriodo(3, ano, momento.Id, "1.º Período").Select(f => $"{f.Nome} {f.Periodo}: planned {f.APrevistas} given {f.ADadas} attended {f.AAssistidas} FI {f.FInjustificadas} FJ {f.FJustificadas} note {f.Nota}")));
// The table's six columns are created by name before the call, which fills the rows through the
// ref parameter.
var tabela = new System.Data.DataTable();
foreach (var coluna in new[] { "Disciplina", "SinteseDescritiva", "Avaliacao_Qualitativa", "F_Justificadas", "F_InJustificadas", "F_Total" })
    tabela.Columns.Add(coluna);
ConsultaService.GetAvaliacaoParaReports(ref tabela, 3, ano, momento.Id, momento.Inicio, momento.Fim, true);
Console.WriteLine("GetAvaliacaoParaReports(3): " + string.Join(", ", tabela.Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray))));

// Reports: each exported document holds the rows computed from the database
int turma5A;
using (var db = DBFactory.OpenDbConnection())
{
    // ExecuteScalar returns the first column of the first row, here the id of class A.
    turma5A = db.ExecuteScalar<int>("SELECT Id FROM Turma WHERE AnoLetivo = @ano AND Nome = 'A'", new { ano });
    db.Execute("INSERT INTO Escola (Id, Nome) VALUES (1, 'Escola Básica do Vale') ON CONFLICT DO NOTHING; INSERT INTO Configuracao (Fk_Escola, OrdenarPautasAlfabeticamente) VALUES (1, true) ON CONFLICT DO NOTHING");
    // A blank 4x3 image is saved as PNG for student 1. Student 3 gets three bytes that do not form
    // an image.
    using var foto = new System.Drawing.Bitmap(4, 3);
    using var png = new MemoryStream();
    foto.Save(png, System.Drawing.Imaging.ImageFormat.Png);
    db.Execute("INSERT INTO Imagem (Fk_Aluno, ImagemX) VALUES (1, @foto), (3, @mal)", new { foto = png.ToArray(), mal = new byte[] { 1, 2, 3 } });
}
// Documento reads the returned bytes as UTF-8 text and indents every line under the job's name.
void Documento(string job, byte[] bytes) => Console.WriteLine($"{job}:\n  " + System.Text.Encoding.UTF8.GetString(bytes).TrimEnd().Replace("\n", "\n  "));
// The class list holds only class 5 A, under the INOVAR_EB application.
var turmas = new List<galnevex.Services.Models.TurmaSimplesModel> { new() { App = InovarMais.Core.Shared.AppItem.INOVAR_EB, IdTurma = turma5A } };
// Id 99 belongs to no student and is passed along with student 1.
Documento("GetAlunoRelatorio(1, 99: no student)", ReportService.GetAlunoRelatorio(new() { 1, 99 }, ano));
Documento("GetTurmaRelatorio(5 A)", ReportService.GetTurmaRelatorio(turmas, ano));
Documento("GetTurmaACERelatorio(5 A)", ReportService.GetTurmaACERelatorio(turmas, ano));
// The school year is taken to start in September. A Monday in March of year Y gives Y - 1, and one
// in October gives Y.
Documento($"GetAlunosAtividadeRelatorio(Teatro, {seg:MM/yyyy})", ReportService.GetAlunosAtividadeRelatorio(new() { teatro }, seg.Month < 9 ? seg.Year - 1 : seg.Year, seg.Month));
// The callback receives the ids, the data items and the reason, and prints them in place of a log
// write.
Documento("GetRelacaoAlunosFotosRelatorio(Teatro)", ReportService.GetRelacaoAlunosFotosRelatorio(new() { teatro }, ano, (ids, dados, motivo) => Console.WriteLine($"SaveLogRGPD: [{string.Join(",", ids)}] {string.Join(",", dados)}: {motivo}")));
Console.WriteLine("GetAlunosComAtividades: " + string.Join(", ", ReportService.GetAlunosComAtividades(ano).Value.Select(a => $"{a.Processo} {a.Nome} {a.Ano} {a.Turma}")));
Console.WriteLine("GetTurmasComAtividades: " + string.Join(", ", ReportService.GetTurmasComAtividades(ano).Value.Select(t => $"{t.Ano} {t.Turma} ({t.Escola})")));
// The student names and process numbers for student 3 are built first and passed to GetLinha with
// the student and year.
Console.WriteLine("GetLinha(3): " + string.Join(", ", ReportService.GetLinha(3, ano, InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(new[] { 3 })).Select(l => $"{l.Nome}: {l.Atividade} ({l.Tipo}) {l.Dia1} {l.Hora1} from {l.DataInicio} teachers {l.TecnicoProfOrientador1}, {l.TecnicoProfOrientador2}")));
