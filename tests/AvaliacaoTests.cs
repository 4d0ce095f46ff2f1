/*
 * Tests the evaluations kept per evaluation period for one activity enrolment, the grading scale
 * offered for them, the analysis listings of enrolments and lesson summaries, and the billing
 * listing, all against a test database. The constructor builds one setup that every test shares: a
 * seeded school, the year's saved configuration, one activity with students 1 to 3 enrolled and
 * started on HorariosTests.Seg, and two evaluation periods for the year. Each test reads enrolment
 * ids through Matricula and changes rows directly with SQL to reach the case it checks.
 */
using System;
using System.Linq;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using ServiceStack.OrmLite;
using Xunit;
using static InovarDal.IdentDataConnection;
using Estado = InovarServices.GLOBAL_.AlunoService.Estado;
using Orm = InovarDal.IdentOrmModel;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>Evaluations and their scale, the analysis listings and the billing link.</summary>
    public class AvaliacaoTests : DbTest
    {
        /// <summary>
        /// Id of the activity created in the constructor; every helper and test in this class works
        /// on it.
        /// </summary>
        private readonly int atividade;

        public AvaliacaoTests()
        {
            SeedEscola();
            // Saving the year's configuration stores its type and general rows, which
            // TipoAvaliacao and the billing test then change with SQL.
            Assert.True(ConfiguracoesService.SaveConfig(ConfiguracoesService.GetConfig(Ano).Value, "u", "ip").Ok);
            atividade = AtividadesTests.NovaAtividade("Teatro", 10, 1, 2);
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = atividade, IdsAlunos = new() { 1, 2, 3 } }, "u", "ip");
            // Matricular starts the enrolments on HorariosTests.Seg; the evaluation, listing and
            // billing tests compare against that start date.
            AlunosService.Matricular(atividade, HorariosTests.Seg, "u", "ip");
            // Two evaluation periods for the year; GetAvaliacaoPorMatricula returns one entry per
            // period in this order, so index 1 is the second period.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO OrganizacaoPeriodo (AnoLetivo, Inicio, Fim) VALUES (@Ano, '2024-09-15', '2024-12-20'), (@Ano, '2025-01-06', '2025-03-31')", new { Ano });
        }

        /// <summary>
        /// Returns the id of the enrolment row of the given student in this activity; Single throws
        /// when there is none or more than one.
        /// </summary>
        private int Matricula(int aluno)
        {
            using (var db = DBFactory.OpenDbConnection())
                return db.Select<Orm.AtividadeExtraAluno>(x => x.IdAtividade == atividade && x.IdAluno == aluno).Single().Id;
        }

        /// <summary>
        /// Sets the evaluation type of activity type 1 in every year, which decides the scale
        /// GetEscalaAvaliacao returns in the scale test; 0 leaves the enrolment with no scale.
        /// </summary>
        private static void TipoAvaliacao(int tipo)
        {
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraConfigTipo SET IdTipoAvaliacao = @tipo WHERE Tipo = 1", new { tipo });
        }

        [Fact]
        public void An_evaluation_is_saved_per_period_and_read_back()
        {
            var m = Matricula(1);
            var aval = AvaliacaoService.GetAvaliacaoPorMatricula(m).Value;
            // The first period ended before the enrolment began.
            Assert.Equal(new[] { false, true }, aval.Select(a => a.IsEnabled));

            // Only the open period, index 1, is filled in.
            aval[1].Nota = "B"; aval[1].NotaDescricao = "Bom"; aval[1].Sintese = "Atento";
            Assert.True(AvaliacaoService.SaveAvaliacao(aval[1], "u", "ip").Ok);
            var gravada = AvaliacaoService.GetAvaliacaoPorMatricula(m).Value[1];
            Assert.Equal(("B", "Bom", "Atento"), (gravada.Nota, gravada.NotaDescricao, gravada.Sintese));

            // Saved again under its key, without a grade: the description goes with it.
            gravada.Nota = ""; gravada.NotaDescricao = "Bom";
            // The grade is blank while a description is still set; the read-back below shows grade
            // and description both cleared while the synthesis stays.
            Assert.True(AvaliacaoService.SaveAvaliacao(gravada, "u", "ip").Ok);
            gravada = AvaliacaoService.GetAvaliacaoPorMatricula(m).Value[1];
            Assert.Equal((null, null, "Atento"), (gravada.Nota, gravada.NotaDescricao, gravada.Sintese));
            // A single row proves the second save updated the first save's row rather than adding
            // another.
            using (var db = DBFactory.OpenDbConnection())
                Assert.Equal(1, db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraAvaliacao"));
        }

        [Fact]
        public void The_scale_follows_the_switch_and_type_and_keeps_grades_given_outside_it()
        {
            var m = Matricula(1);
            // Type 3 gets its scale rows out of order, plus a value that equals 'B' once trimmed,
            // a blank value and an inactive row; the TipoAvaliacao rows hold two of Tipo 2 at
            // level 1, one of Tipo 2 at level 3 and one of Tipo 1 at level 1.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO TabelaAvaliacaoQuantitativaQualitativa (Fk_TipoAvaliacao, Ordem, Valor, Descricao, Activo) VALUES " +
                           "(3, 2, 'B', 'Bom', true), (3, 1, 'A', 'Muito Bom', true), (3, 3, 'B ', 'Bom outra vez', true), (3, 4, ' ', 'vazio', true), (3, 5, 'X', 'inativo', false);" +
                           "INSERT INTO TipoAvaliacao (PK_TipoAvaliacao, Tipo, IdNivel, Valor, Descricao) VALUES (1, 2, 1, 'S', 'Satisfaz'), (2, 2, 1, 'NS', 'Não satisfaz'), (3, 2, 3, 'Bom', 'secundário'), (4, 1, 1, '5', 'quantitativo')");
            TipoAvaliacao(3);
            // Type 3 is set, but the scale stays empty until the ConfigInovarAlunos key below is
            // stored for the application.
            Assert.Empty(AvaliacaoService.GetEscalaAvaliacao(m).Value);

            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO ConfigInovarAlunos (App, Chave, Valor) VALUES (@app, 'NorvoVex31Maio', '1')", new { app = (int)InovarMais.Core.Shared.AppItem.Alunos });
            // Joins the trimmed values of the scale, so 'B ' and 'B' look the same here.
            string Escala() => string.Join(",", AvaliacaoService.GetEscalaAvaliacao(m).Value.Select(e => e.Valor.Trim()));
            // Ordered by Ordem, A (1) comes before B (2); 'B ' at order 3 is not listed again, and
            // the blank value and the inactive X do not appear.
            Assert.Equal("A,B", Escala());

            var aval = AvaliacaoService.GetAvaliacaoPorMatricula(m).Value;
            aval[0].Nota = "C"; aval[0].NotaDescricao = "Suficiente";
            // 'C ' differs from 'C' only by a trailing space; both grades lie outside the scale.
            aval[1].Nota = "C "; aval[1].NotaDescricao = "Suficiente";
            aval.ForEach(a => Assert.True(AvaliacaoService.SaveAvaliacao(a, "u", "ip").Ok));
            // Grades already given to this enrolment are added after the scale's own values, and C
            // appears once although it was saved as both 'C' and 'C '.
            Assert.Equal("A,B,C", Escala());
            // The added grade belongs to this enrolment only: student 3's scale does not list it.
            Assert.DoesNotContain(AvaliacaoService.GetEscalaAvaliacao(Matricula(3)).Value, e => e.Valor == "C");

            // The qualitative type: the types of the teaching level of the student's class.
            TipoAvaliacao(5);
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Matricula (IdAluno, AnoLetivo) VALUES (1, @Ano)", new { Ano });
            // Type 5 lists the TipoAvaliacao rows of Tipo 2 at level 1, S and NS. It leaves out
            // the level 3 row and the Tipo 1 row, and still adds the grade C given earlier.
            Assert.Equal("S,NS,C", Escala());
            TipoAvaliacao(0);
            // With type 0 the scale is empty, and the grades already given are no longer added.
            Assert.Empty(AvaliacaoService.GetEscalaAvaliacao(m).Value);
        }

        [Fact]
        public void GetMatriculas_gives_each_enrolment_its_state_class_teachers_and_slots()
        {
            // Three enrolments are put in three states: student 2 cancelled, student 3 ended
            // yesterday, student 1 with its start date cleared.
            AlunosService.UpdateCancelar(Matricula(2));
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraAluno SET DataFim = @ontem WHERE IdAluno = 3; UPDATE AtividadeExtraAluno SET DataInicio = NULL WHERE IdAluno = 1",
                    new { ontem = DateTime.Today.AddDays(-1) });
            // A second activity with no enrolments adds no rows to the listing.
            AtividadesTests.NovaAtividade("Xadrez", 10, 1);

            // Sorting by student id puts students 1, 2 and 3 in that order for the state check
            // below.
            var linhas = AnaliseService.GetMatriculas(Ano).Value.OrderBy(x => x.IdAluno).ToList();
            // Student 1, whose start date is null, shows as Partilhada; the cancelled enrolment
            // shows as Cancelada; the one whose end date has passed shows as Terminada.
            Assert.Equal(new[] { Estado.Partilhada, Estado.Cancelada, Estado.Terminada }, linhas.Select(x => x.Estado));
            // Every row carries the activity name, the class, the activity's two teachers and its
            // one timetable slot.
            Assert.All(linhas, x => Assert.Equal(("Teatro", "5 A", 2, 1), (x.Nome, x.Turma, x.Tecnicos.Count, x.Horario.Count)));
            // The process number and name come from the seeded student 1.
            Assert.Equal((1001, "Ana"), (linhas[0].Processo, linhas[0].NomeAluno));
        }

        [Fact]
        public void GetAnaliseSumarios_labels_each_lesson_by_its_summary_and_signature()
        {
            // Generates the timetable for the activity's slot; the analysis then lists one row per
            // lesson and teacher in the given date range.
            Assert.True(HorariosTests.Gerar(HorariosTests.Slot(atividade)).Ok);
            // The week before HorariosTests.Seg holds no lesson, so teacher 1 gets an empty list.
            Assert.Empty(AnaliseService.GetAnaliseSumarios(Ano, 1, HorariosTests.Seg.AddDays(-7), HorariosTests.Seg.AddDays(-1)).Value);
            using (var db = DBFactory.OpenDbConnection())
            {
                // The first lesson's summary is signed by teacher 1 as present; teacher 2 has no
                // row for it.
                var s = new Orm.AtividadeExtraSumario { IdAtividade = atividade, Data = new DateTime(2025, 1, 7), HoraInicio = "14:30", HoraFim = "15:30", Texto = "Improvisação" };
                db.Insert(s, "u");
                db.Insert(new Orm.AtividadeExtraSumarioProfessor { IdSumario = s.Id, IdProfessor = 1, Presente = true }, "u");
                // The next lesson: teacher 2 present, teacher 1 absent.
                s = new Orm.AtividadeExtraSumario { IdAtividade = atividade, Data = new DateTime(2025, 1, 14), HoraInicio = "14:30", HoraFim = "15:30", Texto = "Leitura" };
                db.Insert(s, "u");
                db.Insert(new Orm.AtividadeExtraSumarioProfessor { IdSumario = s.Id, IdProfessor = 1, Presente = false }, "u");
                db.Insert(new Orm.AtividadeExtraSumarioProfessor { IdSumario = s.Id, IdProfessor = 2, Presente = true }, "u");
            }

            // Teacher 0 takes every teacher, so the range yields six rows, one per lesson and
            // teacher.
            var linhas = AnaliseService.GetAnaliseSumarios(Ano, 0, HorariosTests.Seg, HorariosTests.Seg.AddDays(20)).Value;
            // In the first lesson teacher 1 is Elaborado and teacher 2, with no signature, Não
            // assinado. In the second, teacher 1 is Falta and teacher 2 Elaborado. The third
            // lesson has no summary, so both teachers are Não elaborado.
            Assert.Equal(new[] { "Elaborado", "Elaborado", "Falta", "Não assinado", "Não elaborado", "Não elaborado" },
                linhas.Select(l => l.Estado).OrderBy(x => x));
            var rui = AnaliseService.GetAnaliseSumarios(Ano, 1, HorariosTests.Seg, HorariosTests.Seg.AddDays(1)).Value.Single();
            // Tempo joins the start and end hours with ' - ', and Sumario carries the summary
            // text.
            Assert.Equal((new DateTime(2025, 1, 7), "14:30 - 15:30", "Improvisação", "Elaborado"), (rui.Data, rui.Tempo, rui.Sumario, rui.Estado));
        }

        [Fact]
        public void The_billing_link_lists_the_plans_and_the_enrolled_students_of_the_year()
        {
            // The year's general configuration starts with billing off.
            Assert.False(FaturacaoService.EstaLigadoFaturacao(Ano));
            // Turns billing on, adds one plan for this year and one for the previous year, and
            // clears student 2's start date.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraConfigGeral SET Faturacao = true WHERE AnoLetivo = @Ano;" +
                           "INSERT INTO PlanoFaturacao (AnoLetivo, Descricao) VALUES (@Ano, 'Mensal'), (@Ano - 1, 'Antigo');" +
                           "UPDATE AtividadeExtraAluno SET DataInicio = NULL WHERE IdAluno = 2", new { Ano });
            Assert.True(FaturacaoService.EstaLigadoFaturacao(Ano));
            // Only the plan of the given year is listed, with its Descricao shown as Nome.
            Assert.Equal(new[] { "Mensal" }, FaturacaoService.GetPlanosFaturacao(Ano).Value.Select(p => p.Nome));

            var alunos = FaturacaoService.ListaAlunosPorAtividade(Ano).OrderBy(f => f.IdAluno).ToList();
            // Student 2 is left out because its enrolment has no start date; students 1 and 3 are
            // listed.
            Assert.Equal(new[] { 1, 3 }, alunos.Select(f => f.IdAluno));
            // The start date is the one Matricular set in the constructor.
            Assert.Equal(("Teatro", 1001, "Ana", HorariosTests.Seg), (alunos[0].NomeAtividade, alunos[0].Processo, alunos[0].NomeAluno, alunos[0].DataInicio));
        }
    }
}
