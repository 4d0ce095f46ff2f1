/*
 * Integration tests for the report service. The shared setup seeds a school, enrols three students
 * in one activity and matriculates them. Each test then checks the text of an exported document or
 * the rows the service returns. Documents are decoded as UTF-8 and checked by substring, so the
 * assertions pin the field order and separators of each line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Models;
using InovarMais.Core.Shared;
using ServiceStack.OrmLite;
using Xunit;
using static InovarDal.IdentDataConnection;
using Orm = InovarDal.IdentOrmModel;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>The reports: each exported document holds the rows computed from the database.</summary>
    public class ReportTests : DbTest
    {
        /// <summary>
        /// Ids of the activity created in the constructor and of the one seeded class, read by
        /// every test.
        /// </summary>
        private readonly int teatro, turma;

        public ReportTests()
        {
            SeedEscola();
            teatro = AtividadesTests.NovaAtividade("Teatro", 10, 1, 2);
            // Students are enrolled in the order 3, 1, 2, yet the reports below list Ana before
            // Carla.
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = teatro, IdsAlunos = new() { 3, 1, 2 } }, "u", "ip");
            AlunosService.Matricular(teatro, HorariosTests.Seg, "u", "ip");
            using (var db = DBFactory.OpenDbConnection())
            {
                // Clearing the start date for student 2 leaves Bruno enrolled but not
                // matriculated, which keeps him out of the rows and counts below. The school row
                // supplies the name used in report headers.
                db.Execute("UPDATE AtividadeExtraAluno SET DataInicio = NULL WHERE IdAluno = 2; INSERT INTO Escola VALUES (1, 'EB do Vale')");
                // SeedEscola creates exactly one class, so the scalar query picks it.
                turma = db.ExecuteScalar<int>("SELECT Id FROM Turma");
            }
        }

        private static string Texto(byte[] documento) => Encoding.UTF8.GetString(documento);

        /// <summary>
        /// The seeded class wrapped as the list the class reports take, tagged with the
        /// basic-education app.
        /// </summary>
        private List<TurmaSimplesModel> Turma => new() { new TurmaSimplesModel { App = AppItem.INOVAR_EB, IdTurma = turma } };

        [Fact]
        public void The_student_and_class_timetables_list_each_matriculated_enrolment()
        {
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Aluno (Id, Processo, Nome) VALUES (4, 1004, 'Duarte')");
            // Duarte has no class that year and 99 is no student: both still get a page, with an empty class.
            var aluno = Texto(ReportService.GetAlunoRelatorio(new() { 1, 2, 4, 99 }, Ano));
            // Each student page starts with "== ", so splitting gives one chunk per requested id,
            // in the order 1, 2, 4, 99.
            var paginas = aluno.Split("== ", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(4, paginas.Length);
            Assert.Contains("Aluno: Duarte\n", paginas[2]);
            Assert.Contains("Turma: \n", paginas[2]);
            // The unknown id 99 still gets a page, with number 0.
            Assert.Contains("Numero: 0\n", paginas[3]);
            Assert.Contains("Aluno: Ana\n", paginas[0]);
            Assert.Contains("Turma: 5 A\n", paginas[0]);
            // School year 2025 is printed as 2025/2026 here, while the photo roster prints
            // 2025/26.
            Assert.Contains("AnoLetivo: 2025/2026", paginas[0]);
            Assert.Contains("- Numero=1001; Nome=Ana; Atividade=Teatro; Tipo=Extracurricular; DataInicio=06/01/2025; DataTermo=; Dia1=4.ª; Hora1=17:00; TecnicoProfOrientador1=Rui; TecnicoProfOrientador2=Marta", paginas[0]);
            // Bruno is enrolled but not matriculated: his page has no rows.
            Assert.Contains("Aluno: Bruno", paginas[1]);
            Assert.DoesNotContain("- ", paginas[1]);

            // Only student row lines are kept. Bruno has none, leaving two rows ordered Ana then
            // Carla.
            var linhasTurma = Texto(ReportService.GetTurmaRelatorio(Turma, Ano)).Split('\n').Where(l => l.Contains("- Numero=")).ToList();
            Assert.Equal(2, linhasTurma.Count);
            Assert.StartsWith("  - Numero=1001; Nome=Ana", linhasTurma[0]);
            Assert.StartsWith("  - Numero=1003; Nome=Carla", linhasTurma[1]);
        }

        [Fact]
        public void Day_names_go_by_weekday_number_and_only_the_first_three_slots_are_shown()
        {
            var a = AtividadeService.GetById(teatro).Value;
            // Four slots on weekdays 6, 0, 5 and 1, each starting at 9 plus its weekday number in
            // hours.
            a.Horario = new[] { 6, 0, 5, 1 }.Select(d => new AtividadeExtraConfigHorario { DiaSemana = d, HoraInicio = DateTime.Today.AddHours(9 + d), HoraFim = DateTime.Today.AddHours(10 + d) }).ToList();
            Assert.True(AtividadeService.Save(a, "u", "ip").Ok);

            var linha = ReportService.GetLinha(1, Ano, InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(new[] { 1 })).Single();
            // Only three slots are shown, by weekday number: 0 gives Dom at 09:00, 1 gives 2.ª at
            // 10:00 and 5 gives 6.ª at 14:00, while weekday 6 is dropped.
            Assert.Equal(("Dom", "09:00", "2.ª", "10:00", "6.ª", "14:00"), (linha.Dia1, linha.Hora1, linha.Dia2, linha.Hora2, linha.Dia3, linha.Hora3));
            // Bruno has no matriculated row, so no line comes back for him.
            Assert.Empty(ReportService.GetLinha(2, Ano, new()));
        }

        [Fact]
        public void The_pathway_activities_report_lists_each_slot_of_the_pathway_only_types()
        {
            // Before any type is pathway-only, the report has no rows.
            Assert.DoesNotContain("- ", Texto(ReportService.GetTurmaACERelatorio(Turma, Ano)));
            var config = ConfiguracoesService.GetConfig(Ano).Value;
            // Teatro appears in the next report only after the first type is marked pathway-only.
            config.Tipos[0].ApenasPercursos = true;
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);
            var ace = Texto(ReportService.GetTurmaACERelatorio(Turma, Ano));
            Assert.Contains("- Numero=1001; Aluno=Ana; ACE=Teatro; Horario=17:00\n  - Numero=1003; Aluno=Carla; ACE=Teatro; Horario=17:00", ace);
        }

        [Fact]
        public void The_monthly_sheet_has_a_column_per_lesson_day_marking_who_was_present()
        {
            // Three lessons, two in January 2025 and one in February. Each stores an annulled
            // absence for one student, and the sheet marks that student with X for the day.
            using (var db = DBFactory.OpenDbConnection())
                foreach (var (dia, presente) in new[] { (new DateTime(2025, 1, 8), 1), (new DateTime(2025, 1, 22), 3), (new DateTime(2025, 2, 5), 1) })
                {
                    var s = new Orm.AtividadeExtraSumario { IdAtividade = teatro, Data = dia, HoraInicio = "17:00", HoraFim = "18:00" };
                    db.Insert(s, "u");
                    SumariosService.SaveSumarioFaltas(db, s.Id, new() { new AlunoFaltas { IdAluno = presente, Faltas = new() { new Falta { IdTipoFalta = (int)ETipoFalta.Anulada } } } }, "u");
                }
            // January of school year 2024/25.
            var folha = Texto(ReportService.GetAlunosAtividadeRelatorio(new() { teatro }, 2024, 1));
            Assert.Contains("TotalAlunos: 2", folha);
            Assert.Contains("CabecalhoDia1: 08/01\nCabecalhoDia2: 22/01\nLinhas:", folha);
            Assert.Contains("- Numero=1001; Nome=Ana; Dia1=X; Dia2=\n  - Numero=1003; Nome=Carla; Dia1=; Dia2=X", folha);
            Assert.Contains("- HoraInicio=17:00; HoraFim=18:00", folha);
            // Teachers are listed by their short names.
            Assert.Contains("- Rui\n  - Marta", folha);
        }

        [Fact]
        public void The_photo_roster_shows_real_photos_leaves_bad_ones_empty_and_logs_who_was_listed()
        {
            using var foto = new Bitmap(5, 4);
            using var png = new MemoryStream();
            foto.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            // A valid 5x4 PNG goes to Carla and three junk bytes to Ana, whose photo field is then
            // omitted. Bruno is given start and end dates.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Imagem (Fk_Aluno, ImagemX) VALUES (3, @foto), (1, @mal); UPDATE AtividadeExtraAluno SET DataInicio = '2025-01-06', DataFim = '2025-02-01' WHERE IdAluno = 2",
                    new { foto = png.ToArray(), mal = new byte[] { 1, 2, 3 } });
            // The callback receives the ids shown, and it is collected to check who was logged.
            var listados = new List<int>();
            var rol = Texto(ReportService.GetRelacaoAlunosFotosRelatorio(new() { teatro }, Ano, (ids, dados, motivo) => listados.AddRange(ids)));
            Assert.Contains("Escola: EB do Vale\n  AnoLetivo: 2025/26\n  Turma: Teatro", rol);
            // Three students per row fill slots _1 to _3. Bruno is not listed, so the third slot
            // is padded with number 0 and an empty name.
            Assert.Contains("- NumAluno_1=1001; NomeAluno_1=Ana; SituacaoAluno_1=X; NumAluno_2=1003; Foto_2=[image 5x4]; NomeAluno_2=Carla; SituacaoAluno_2=X; NumAluno_3=0; NomeAluno_3=; SituacaoAluno_3=X", rol);
            Assert.Equal(new[] { 1, 3 }, listados.OrderBy(x => x));

            // With alphabetical order set for the school, Ana comes first whatever her number.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE Aluno SET Processo = 2000 WHERE Id = 1; INSERT INTO Configuracao VALUES (1, true)");
            // After Ana's number becomes 2000 and the configuration row is inserted, she still
            // takes slot 1.
            Assert.Contains("- NumAluno_1=2000; NomeAluno_1=Ana", Texto(ReportService.GetRelacaoAlunosFotosRelatorio(new() { teatro }, Ano)));
        }

        [Fact]
        public void Students_and_classes_with_activities_count_only_matriculated_students()
        {
            // Only Ana and Carla appear, as matriculated students.
            Assert.Equal(new[] { "1001 Ana 5 A", "1003 Carla 5 A" },
                ReportService.GetAlunosComAtividades(Ano).Value.Select(a => $"{a.Processo} {a.Nome} {a.Ano} {a.Turma}").OrderBy(x => x));
            var t = ReportService.GetTurmasComAtividades(Ano).Value.Single();
            Assert.Equal((turma, "A", "5.º ano", "EB do Vale", AppItem.INOVAR_EB), (t.IdTurma, t.Turma, t.Ano, t.Escola, t.App));
            // Another school year has no classes with activities.
            Assert.Empty(ReportService.GetTurmasComAtividades(Ano + 1).Value);
        }
    }
}
