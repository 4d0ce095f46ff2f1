/*
 * Tests the yearly configuration of the activities: its types, evaluation types, periods, period
 * exceptions and summary limits, as well as the limit of activities per type and the change log.
 * GetConfig builds a year's configuration, from defaults for the first year and from the latest
 * stored year after that, and SaveConfig checks and stores it. Most tests save and then read back
 * through GetConfig to see what was stored. The last class records entries with Registar and reads
 * a year's list with GetTodos.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using InovarMais.Core.Common;
using ServiceStack.OrmLite;
using Xunit;
using static InovarDal.IdentDataConnection;
using Orm = InovarDal.IdentOrmModel;

namespace galnevex.Services.AtividadesExtra.Tests
{
    public class ConfiguracoesServiceTests : DbTest
    {
        [Fact]
        public void GetConfig_creates_defaults_then_copies_the_latest_year()
        {
            // The first year gets two default types, the second limited to pathways, and no
            // evaluation types while the switch used in the next test is off.
            var first = ConfiguracoesService.GetConfig(2024).Value;
            Assert.Equal(new[] { "Extracurricular", "Circum-Escolar (ACE)" }, first.Tipos.Select(t => t.Nome));
            Assert.Equal(new[] { false, true }, first.Tipos.Select(t => t.ApenasPercursos));
            Assert.Empty(first.TiposAvaliacao);

            first.Tipos[0].ListaEspera = true;
            first.SumarioFaltas.NumMinutosEditaSumario = 30;
            Assert.True(ConfiguracoesService.SaveConfig(first, "u", "ip").Ok);

            // 2025 has no rows yet, so it copies the latest stored year, 2024, with its saved
            // changes, into rows of its own, as the different Id shows.
            var next = ConfiguracoesService.GetConfig(2025).Value;
            Assert.Equal(2025, next.AnoLetivo);
            Assert.True(next.Tipos[0].ListaEspera);
            Assert.Equal(30, next.SumarioFaltas.NumMinutosEditaSumario);
            Assert.NotEqual(first.Id, next.Id);
        }

        [Fact]
        public void GetConfig_lists_evaluation_types_when_the_school_switch_is_on()
        {
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO ConfigInovarAlunos (App, Chave, Valor) VALUES (1, 'ColegioJalsaNo31Maio', '1');" +
                           "INSERT INTO TipoAvaliacao (PK_TipoAvaliacao, Valor, Descricao) VALUES (1, 'Quantitativa', NULL), (5, 'Qualitativa', NULL), (7, 'Outra', NULL)");
            var tipos = ConfiguracoesService.GetConfig(2024).Value.TiposAvaliacao;
            // A 'S/ Avaliação' entry comes first, then rows 1 and 5 with their Valor as the text;
            // row 7 is not offered.
            Assert.Equal(new[] { "S/ Avaliação", "Quantitativa", "Qualitativa" }, tipos.Select(t => t.Descricao));
        }

        [Fact]
        public void SaveConfig_rejects_blank_names_and_min_over_max()
        {
            var config = ConfiguracoesService.GetConfig(2024).Value;
            // A name made only of spaces counts as blank.
            config.Tipos[0].Nome = " ";
            Assert.Equal("O nome do tipo de atividade é obrigatório.", ConfiguracoesService.SaveConfig(config, "u", "ip").Message);
            config.Tipos[0].Nome = "A";
            config.Tipos[0].MinAtividades = 3;
            config.Tipos[0].MaxAtividades = 2;
            // A minimum of 3 over a maximum of 2 is refused.
            Assert.False(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);
            config.Tipos[0].MaxAtividades = 0;
            // A maximum of 0 with a minimum of 3 is accepted, so 0 is not compared with the
            // minimum.
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);

            // A model without its summary limits fails whole: the period saved before them is not kept.
            config.Periodos.Add(new Models.AtividadeExtraConfigPeriodo { Inicio = new DateTime(2024, 9, 1), Fim = new DateTime(2024, 9, 30) });
            config.SumarioFaltas = null;
            var falha = ConfiguracoesService.SaveConfig(config, "u", "ip");
            Assert.False(falha.Ok);
            Assert.NotEmpty(falha.Message);
            Assert.Empty(ConfiguracoesService.GetConfig(2024).Value.Periodos);
        }

        [Fact]
        public void SaveConfig_numbers_new_types_and_syncs_period_links()
        {
            var config = ConfiguracoesService.GetConfig(2024).Value;
            // The spaces around the name are trimmed on save.
            config.Tipos.Add(new Models.AtividadeExtraConfigTipo { Nome = "  Desporto ", Ativo = true });
            // Type 3 does not exist yet when the period links to it; the link holds once the new
            // type is numbered 3, and the repeated 3 is stored once.
            config.Periodos.Add(new Models.AtividadeExtraConfigPeriodo { Inicio = new DateTime(2024, 9, 1), Fim = new DateTime(2024, 9, 30), Tipos = new List<int> { 1, 3, 3 } });
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);

            config = ConfiguracoesService.GetConfig(2024).Value;
            // The new type follows the two defaults, so it gets number 3.
            Assert.Equal("Desporto", config.Tipos.Single(t => t.Tipo == 3).Nome);
            Assert.Equal(new[] { 1, 3 }, config.Periodos.Single().Tipos.OrderBy(x => x));

            // Replacing the list with {2} removes the links to 1 and 3 rather than adding to them.
            config.Periodos[0].Tipos = new List<int> { 2 };
            ConfiguracoesService.SaveConfig(config, "u", "ip");
            Assert.Equal(new[] { 2 }, ConfiguracoesService.GetConfig(2024).Value.Periodos.Single().Tipos);
            using (var db = DBFactory.OpenDbConnection())
                Assert.Equal("u (ip)", db.Select<Orm.AtividadeExtraConfigPeriodo>().Single().CreatedBy);
        }

        [Fact]
        public void Periods_active_available_types_and_removal()
        {
            var config = ConfiguracoesService.GetConfig(2024).Value;
            // September is limited to type 2; October lists no types.
            config.Periodos.Add(new Models.AtividadeExtraConfigPeriodo { Inicio = new DateTime(2024, 9, 1), Fim = new DateTime(2024, 9, 30), Tipos = new List<int> { 2 } });
            config.Periodos.Add(new Models.AtividadeExtraConfigPeriodo { Inicio = new DateTime(2024, 10, 1), Fim = new DateTime(2024, 10, 31) });
            ConfiguracoesService.SaveConfig(config, "u", "ip");
            config = ConfiguracoesService.GetConfig(2024).Value;

            using (var db = DBFactory.OpenDbConnection())
            {
                // The end day counts: the last day of September still finds the September period.
                var sept = ConfiguracoesService.GetPeriodoAtivo(db, 2024, new DateTime(2024, 9, 30));
                Assert.Equal(new DateTime(2024, 9, 1), sept.Inicio);
                // A day after both periods finds none.
                Assert.Null(ConfiguracoesService.GetPeriodoAtivo(db, 2024, new DateTime(2024, 11, 1)));
                // A period with listed types offers only those types.
                Assert.Equal(new[] { 2 }, ConfiguracoesService.GetTiposDisponiveis(db, config, sept).Select(t => t.Tipo));
                var oct = ConfiguracoesService.GetPeriodoAtivo(db, 2024, new DateTime(2024, 10, 2));
                // A period with no listed types offers both of the year's types, and so does no
                // period at all.
                Assert.Equal(2, ConfiguracoesService.GetTiposDisponiveis(db, config, oct).Count);
                Assert.Equal(2, ConfiguracoesService.GetTiposDisponiveis(db, config, null).Count);

                // Removing the period also removes its type links, as the count below checks.
                Assert.True(ConfiguracoesService.RemoverPeriodo(sept.Id).Ok);
                Assert.Null(ConfiguracoesService.GetPeriodoAtivo(db, 2024, new DateTime(2024, 9, 15)));
                Assert.Equal(0, db.Count<Orm.AtividadeExtraPeriodoTipo>(x => x.IdPeriodo == sept.Id));
            }
        }

        [Fact]
        public void SaveExcecao_makes_the_stored_set_match_the_request()
        {
            var idPeriodo = 9;
            // Two saves on period 9: the second turns {3, 5} into {5, 8}, dropping 3, keeping 5
            // and adding 8.
            ConfiguracoesService.SaveExcecao(new AtividadeExtraPeriodoExcecaoModel { IdPeriodo = idPeriodo, IdsAtividades = new List<int> { 3, 5 } }, "u", "ip");
            ConfiguracoesService.SaveExcecao(new AtividadeExtraPeriodoExcecaoModel { IdPeriodo = idPeriodo, IdsAtividades = new List<int> { 5, 8 } }, "u", "ip");
            Assert.Equal(new[] { 5, 8 }, ConfiguracoesService.GetExcecao(idPeriodo).Value.IdsAtividades.OrderBy(x => x));
            // A request with no list clears the stored set.
            ConfiguracoesService.SaveExcecao(new AtividadeExtraPeriodoExcecaoModel { IdPeriodo = idPeriodo }, "u", "ip");
            Assert.Empty(ConfiguracoesService.GetExcecao(idPeriodo).Value.IdsAtividades);
        }

        [Fact]
        public void GetLimitesSumarioFaltas_reads_the_year_and_ignores_year_zero()
        {
            var config = ConfiguracoesService.GetConfig(2024).Value;
            config.SumarioFaltas.NumMinutosMarcacaoFaltas = 45;
            ConfiguracoesService.SaveConfig(config, "u", "ip");
            Assert.Equal(45, ConfiguracoesService.GetLimitesSumarioFaltas(2024).NumMinutosMarcacaoFaltas);
            // Year 0 gives null rather than a limits object.
            Assert.Null(ConfiguracoesService.GetLimitesSumarioFaltas(0));
            // A year with no general row yet has no limits.
            Assert.Equal(0, ConfiguracoesService.GetLimitesSumarioFaltas(2030).NumMinutosMarcacaoFaltas);

            // With no type rows in any year, a new year copies the general row and has no types.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("DELETE FROM AtividadeExtraConfigTipo");
            var next = ConfiguracoesService.GetConfig(2025).Value;
            Assert.Empty(next.Tipos);
            Assert.Equal(45, next.SumarioFaltas.NumMinutosMarcacaoFaltas);
        }

        [Fact]
        public void CheckLimiteTipo_counts_other_open_enrolments_of_the_same_type()
        {
            var config = ConfiguracoesService.GetConfig(2024).Value;
            // Type 1 allows each student at most two open enrolments.
            config.Tipos[0].MaxAtividades = 2;
            ConfiguracoesService.SaveConfig(config, "u", "ip");
            using (var db = DBFactory.OpenDbConnection())
            {
                // Four activities in 2024: the first three of type 1, the last of type 2.
                var ids = Enumerable.Range(0, 4).Select(i =>
                {
                    var a = new Orm.AtividadeExtra { AnoLetivo = 2024, Nome = "A" + i, Tipo = i < 3 ? 1 : 2 };
                    db.Save(a);
                    return a.Id;
                }).ToList();
                db.Save(new Orm.AtividadeExtraAluno { IdAluno = 1, IdAtividade = ids[0], DataInscricao = DateTime.Now });
                db.Save(new Orm.AtividadeExtraAluno { IdAluno = 1, IdAtividade = ids[3], DataInscricao = DateTime.Now });
                // The cancelled enrolment in ids[1] does not count.
                db.Save(new Orm.AtividadeExtraAluno { IdAluno = 1, IdAtividade = ids[1], DataInscricao = DateTime.Now, Cancelada = true });
                // For ids[2] the student holds one open type 1 enrolment (ids[0]), which is under
                // the limit of 2, so the result is false; true means the limit is reached.
                Assert.False(ConfiguracoesService.CheckLimiteTipo(1, ids[2]));
                db.Save(new Orm.AtividadeExtraAluno { IdAluno = 1, IdAtividade = ids[1], DataInscricao = DateTime.Now });
                // With ids[1] open as well the count is 2, at the limit, so the result is true.
                Assert.True(ConfiguracoesService.CheckLimiteTipo(1, ids[2]));
                // ids[3] is of type 2, whose limit was not changed, so the result is false.
                Assert.False(ConfiguracoesService.CheckLimiteTipo(1, ids[3]));
            }
        }

        [Fact]
        public void GetUser_joins_user_and_ip_within_250_characters()
        {
            // User and ip are joined as 'user (ip)'.
            Assert.Equal("ana (10.0.0.1)", ConfiguracoesService.GetUser("ana", "10.0.0.1"));
            // A 300-character user still gives 250 characters in all.
            Assert.Equal(250, ConfiguracoesService.GetUser(new string('x', 300), "ip").Length);
        }
    }

    /// <summary>
    /// Log entries are read by school year through the activity they name.
    /// </summary>
    public class AtividadeExtraLogServiceTests : DbTest
    {
        [Fact]
        public void Registar_then_GetTodos_lists_the_year_newest_first_with_names()
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (4, 104, 'Rita')");
                var a = new Orm.AtividadeExtra { AnoLetivo = 2024, Nome = "Xadrez", Tipo = (int)AtividadeExtraTipo.Extracurricular };
                var old = new Orm.AtividadeExtra { AnoLetivo = 2023, Nome = "Teatro", Tipo = (int)AtividadeExtraTipo.Extracurricular };
                db.Save(a);
                db.Save(old);
                // Four entries: two on the 2024 activity, one of them with no student, one on the
                // 2023 activity and one with no activity.
                AtividadeExtraLogService.Registar(db, "primeiro", "u (ip)", 4, a.Id);
                AtividadeExtraLogService.Registar(db, "segundo", "u (ip)", null, a.Id);
                AtividadeExtraLogService.Registar(db, "outro ano", "u (ip)", 4, old.Id);
                AtividadeExtraLogService.Registar(db, "sem atividade", "u (ip)", 4);
            }
            var logs = AtividadeExtraLogService.GetTodos(2024).Value;
            // Only the two 2024 entries come back, the later one first; the 2023 entry and the one
            // with no activity are left out.
            Assert.Equal(new[] { "segundo", "primeiro" }, logs.Select(l => l.Descricao));
            Assert.Equal("Xadrez", logs[1].NomeAtividade);
            // Names come from the activity and student ids given to Registar; with a null student
            // the name is null.
            Assert.Equal("Rita", logs[1].NomeAluno);
            Assert.Null(logs[0].NomeAluno);
            Assert.Equal("u (ip)", logs[0].CreatedBy);
            // A year with no entries gives an empty list, not a failure.
            Assert.Empty(AtividadeExtraLogService.GetTodos(2020).Value);
        }
    }
}
