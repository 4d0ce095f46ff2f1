// A caller of the service layer: sets up a school year on the database named by the setting
// ATIVIDADESEXTRA_DB (default: this machine's PostgreSQL) and runs the jobs, printing what they return.
using System;
using System.Linq;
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
    db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (1, 1001, 'Ana Silva'), (2, 1002, 'Bruno Costa') ON CONFLICT (Id) DO NOTHING");
}

// Settings of the school year
var config = ConfiguracoesService.GetConfig(ano).Value;
Console.WriteLine($"GetConfig({ano}): {config.Tipos.Count} types: {string.Join(", ", config.Tipos.Select(t => $"{t.Tipo}={t.Nome} (max {t.MaxAtividades})"))}");
config.Periodos.Add(new AtividadeExtraConfigPeriodo { Inicio = DateTime.Today.AddDays(-7), Fim = DateTime.Today.AddDays(30), Tipos = { 1 } });
config.Tipos[0].MaxAtividades = 2;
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
