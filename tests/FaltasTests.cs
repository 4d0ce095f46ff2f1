/*
 * Tests the absence services against seeded data. Before each test the constructor enrols students
 * 1 and 3 in one activity, generates its Tuesday schedule around a holiday, and records two lesson
 * summaries with absences. Each test then reads or changes that data through the menu,
 * justification, deletion, query and PDA services, and checks the result through the others. Type
 * 1 is an unjustified absence, 2 a material one and 3 a disciplinary one, so the FI, FM, FD and FJ
 * counters carry most assertions.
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
    /// <summary>Absences: menus, details, justification, deletion, the student's views and the PDAs counts.</summary>
    public class FaltasTests : DbTest
    {
        /// <summary>
        /// Id of the activity created in the constructor; every summary, absence and PDA query here
        /// is scoped by it.
        /// </summary>
        private readonly int atividade;
        // Tuesdays 7 and 21 January 2025, 14:30-15:30 (teachers 1 and 2); the 14th is a holiday.
        private readonly List<int> sumarios = new List<int>();

        /// <summary>
        /// Order matters: the holiday row goes in before the schedule is generated so the 14th gets
        /// no lesson, and the absences are saved last because SaveSumarioFaltas takes the summary
        /// ids.
        /// </summary>
        public FaltasTests()
        {
            SeedEscola();
            atividade = AtividadesTests.NovaAtividade("Teatro", 10, 1);
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = atividade, IdsAlunos = new() { 1, 3 } }, "u", "ip");
            AlunosService.Matricular(atividade, HorariosTests.Seg, "u", "ip");
            using (var db = DBFactory.OpenDbConnection())
            {
                db.Execute("INSERT INTO Feriado (AnoLetivo, Data) VALUES (@Ano, '2025-01-14')", new { Ano });
                // Uses the shared Tuesday slot (teachers 1 and 2, room 1) over 6 to 26 January;
                // with the 14th a holiday, lessons fall only on the 7th and 21st.
                Assert.True(HorariosTests.Gerar(HorariosTests.Slot(atividade)).Ok);
                foreach (var d in new[] { 7, 21 })
                {
                    // Teacher 1 owns the summary of the 7th and teacher 2 the one of the 21st;
                    // GetFaltas later reports these as IdAtividadeProf 1 and 2.
                    var s = new Orm.AtividadeExtraSumario { IdAtividade = atividade, IdProfessor = d == 7 ? 1 : 2, Data = new DateTime(2025, 1, d), HoraInicio = "14:30", HoraFim = "15:30" };
                    db.Insert(s, "u");
                    // s.Id is read right after the insert, so sumarios[0] is the 7th and
                    // sumarios[1] the 21st.
                    sumarios.Add(s.Id);
                }
                // Ana: unjustified on the 7th and the 21st; Carla: material on the 7th, disciplinary on the 21st.
                SumariosService.SaveSumarioFaltas(db, sumarios[0], Faltas((1, 1), (3, 2)), "u");
                SumariosService.SaveSumarioFaltas(db, sumarios[1], Faltas((1, 1), (3, 3)), "u");
            }
        }

        /// <summary>
        /// Builds one AlunoFaltas per (student, type) pair, each with a single Falta; Faltas((1,
        /// 1), (3, 2)) gives student 1 a type-1 absence and student 3 a type-2 one.
        /// </summary>
        private static List<AlunoFaltas> Faltas(params (int aluno, int tipo)[] faltas)
            => faltas.Select(f => new AlunoFaltas { IdAluno = f.aluno, Faltas = new() { new Falta { IdTipoFalta = f.tipo } } }).ToList();

        private AtividadeExtraFaltas Menu(int aluno) => FaltasService.GetFaltasMenuInicial(Ano, aluno).Single();

        [Fact]
        public void Justified_and_unjustified_absences_are_counted_apart()
        {
            // Ana's two type-1 absences give FI 2; Carla's types 2 and 3 land in FM and FD,
            // leaving her FI at 0.
            Assert.Equal((2, 0), (Menu(1).FI, Menu(1).FJ));
            Assert.Equal((1, 1, 0), (Menu(3).FM, Menu(3).FD, Menu(3).FI));

            // Only a type-1 absence at that date and time is justified.
            Assert.True(FaltasService.JustificaFalta(1, atividade, new DateTime(2025, 1, 7), "14:30", "16:00", 2, "u", "ip").Ok);
            // The 16:00 end does not match the lesson's 15:30, so the call reports Ok yet nothing
            // is justified.
            Assert.Equal(0, Menu(1).FJ);
            Assert.True(FaltasService.JustificaFalta(1, atividade, new DateTime(2025, 1, 7), "14:30", "15:30", 2, "u", "ip").Ok);
            // Now the 7th matches and one absence moves from FI to FJ: 2/0 becomes 1/1.
            Assert.Equal((1, 1), (Menu(1).FI, Menu(1).FJ));

            var totais = ConsultaFaltasService.GetTotaisFaltas(Ano, 1);
            // Total still counts both absences while TotalFI counts only the one left unjustified.
            Assert.Equal((2, 1), (totais.Total, totais.TotalFI));
            // Ordered by date, the 7th comes back justified under teacher 1 and the 21st
            // unjustified under teacher 2.
            Assert.Equal(new[] { ("Justificada", 1), ("Injustificada", 2) }, ConsultaFaltasService.GetFaltas(Ano, 1).OrderBy(f => f.Data).Select(f => (f.Tipo, f.IdAtividadeProf)));
            // The January report holds a single row, the 21st, because the 7th is now justified;
            // the date is dd/MM/yyyy and the hour is start - end.
            var relatorio = ConsultaFaltasService.GetFaltasRelatorio(Ano, 1, new DateTime(2025, 1, 1), new DateTime(2025, 1, 31)).Single();
            Assert.Equal(("21/01/2025", "Teatro", "14:30 - 15:30"), (relatorio.Data, relatorio.Disciplina, relatorio.Hora));
            // Ending the range on the 20th leaves out the 21st, the only row January gave.
            Assert.Empty(ConsultaFaltasService.GetFaltasRelatorio(Ano, 1, new DateTime(2025, 1, 1), new DateTime(2025, 1, 20)));

            // The PDA counters agree with the menu after the justification: one FI, one FJ, no FD
            // for Ana.
            var pda = PDAsService.GetFaltasAlunoAtividade(DBFactory.OpenDbConnection(), 1, atividade, new DateTime(2025, 1, 1), new DateTime(2025, 1, 31));
            Assert.Equal((1, 1, 0), (pda.FI, pda.FJ, pda.FD));
        }

        [Fact]
        public void SaveFaltasJustificar_writes_the_types_and_reasons_and_drops_the_ones_marked_to_delete()
        {
            // Carla's entries to justify, sorted by date: the 7th with type 2 and the 21st with
            // type 3.
            var porJustificar = FaltasService.GetFaltasJustificar(3, Ano).OrderBy(j => j.Data).ToList();
            Assert.Equal(new[] { 2, 3 }, porJustificar.Select(j => j.Faltas.Single().IdTipoFalta));
            var j1 = porJustificar[0];
            j1.Faltas.Single().IdTipoFalta = (int)ETipoFalta.Justificada;
            // Motive 5 is saved with the type change and read back below through a fresh query.
            j1.SetMotiveID(5);
            Assert.True(FaltasService.SaveFaltasJustificar(j1, "u").Ok);
            Assert.Equal(5, FaltasService.GetFaltasJustificar(3, Ano).Single(j => j.IdSumario == j1.IdSumario).GetMotiveId());
            Assert.Equal(1, Menu(3).FJ);

            var j2 = porJustificar[1];
            // MarcadaApagar makes the save remove the absence: FD drops to 0 and only the 7th's
            // entry is left to justify.
            j2.Faltas.Single().MarcadaApagar = true;
            Assert.True(FaltasService.SaveFaltasJustificar(j2, "u").Ok);
            Assert.Equal(0, Menu(3).FD);
            Assert.Single(FaltasService.GetFaltasJustificar(3, Ano));

            // Another activity's lesson on the same date keeps its own absence apart.
            using (var db = DBFactory.OpenDbConnection())
            {
                var coro = new Orm.AtividadeExtra { AnoLetivo = Ano, Nome = "Coro", Tipo = (int)AtividadeExtraTipo.Extracurricular };
                db.Save(coro);
                var s = new Orm.AtividadeExtraSumario { IdAtividade = coro.Id, Data = new DateTime(2025, 1, 7), HoraInicio = "16:00", HoraFim = "17:00" };
                db.Insert(s, "u");
                SumariosService.SaveSumarioFaltas(db, s.Id, Faltas((3, 1)), "u");
            }
            var sessoes = FaltasService.GetFaltasJustificar(3, Ano);
            // The Teatro and Coro lessons of the 7th stay separate entries with one absence each,
            // so entries are not merged by date.
            Assert.Equal(2, sessoes.Count);
            Assert.All(sessoes, j => Assert.Single(j.Faltas));
        }

        [Fact]
        public void Deleted_absences_leave_the_lists_and_the_totals()
        {
            // An empty list is accepted and changes nothing: Ana still has both absences
            // afterwards.
            FaltasService.DeleteFaltas(new List<Falta>(), DateTime.Today, "u", "ip");
            var faltas = FaltasService.GetFaltasJustificar(1, Ano).SelectMany(j => j.Faltas).ToList();
            Assert.Equal(2, faltas.Count);

            // Deletes only the first of Ana's two absences; each read below must see one.
            FaltasService.DeleteFaltas(faltas.Take(1).ToList(), DateTime.Today, "u", "ip");

            Assert.Single(FaltasService.GetFaltasJustificar(1, Ano));
            Assert.Equal(1, ConsultaFaltasService.GetTotaisFaltas(Ano, 1).Total);
            Assert.Single(ConsultaFaltasService.GetFaltas(Ano, 1));
            // The detail list is expected to hold exactly the type ids 1 and 99, sorted so the
            // service's order does not matter.
            Assert.Equal(new[] { 1, 99 }, FaltasService.GetDetalhesFaltas(1, atividade).Select(f => f.IdTipoFalta).OrderBy(x => x));
            var assiduidade = ConsultaFaltasService.GetAssiduidade(Ano, 1).Single();
            Assert.Equal(("Teatro", 1), (assiduidade.NomeAtividade, assiduidade.FI));
            Assert.Single(assiduidade.Faltas);
        }

        [Fact]
        public void The_student_views_give_their_connections_back()
        {
            // Counts client backends on the current PostgreSQL database via pg_stat_activity; the
            // counting connection is itself included each time, so both readings are taken alike.
            static int Ligacoes()
            {
                using (var db = DBFactory.OpenDbConnection())
                    return db.ExecuteScalar<int>("SELECT COUNT(*) FROM pg_stat_activity WHERE datname = current_database() AND backend_type = 'client backend'");
            }
            void Vistas()
            {
                FaltasService.GetFaltasMenuInicial(Ano, 1);
                ConsultaFaltasService.GetAssiduidade(Ano, 1);
                ConsultaFaltasService.GetAssiduidade(Ano, 2);
                ConsultaService.GetTodasInscricoesAluno(1, Ano);
            }
            // A first round lets any pooled connections open before the baseline, so three further
            // rounds must not push the count above it.
            Vistas();
            var antes = Ligacoes();
            for (var i = 0; i < 3; i++) Vistas();
            Assert.InRange(Ligacoes(), 0, antes);
        }

        [Fact]
        public void PDAs_count_classes_and_absences_only_while_the_student_is_enrolled()
        {
            using (var db = DBFactory.OpenDbConnection())
            {
                // September to December 2024 has no lessons; 6 January to 31 March covers the 7th
                // and 21st.
                db.Execute("INSERT INTO OrganizacaoPeriodo (AnoLetivo, Inicio, Fim) VALUES (@Ano, '2024-09-15', '2024-12-20'), (@Ano, '2025-01-06', '2025-03-31')", new { Ano });
                // Single() relies on Carla being enrolled in this one activity only.
                var registo = db.Select<Orm.AtividadeExtraAluno>(x => x.IdAluno == 3).Single();

                var anos = PDAsService.GetByAluno(db, Ano, registo, atividade);
                Assert.Equal(2, anos.Count);
                Assert.Equal((0, 0), (anos[0].Previstas, anos[0].Dadas));
                var p2 = anos[1];
                // Two teachers share each lesson: two planned, two given, two absences (FD counts, FM not).
                Assert.Equal((2, 2, 1, 1, 0), (p2.Previstas, p2.Dadas, p2.Assistidas, p2.FD, p2.FI));

                // Changed only in memory and passed explicitly below; starting on the 15th leaves
                // just the 21st, where Carla was absent, so Assistidas is 0.
                registo.DataInicio = new DateTime(2025, 1, 15);
                var desde = PDAsService.GetByAluno(db, Ano, 2, new DateTime(2025, 1, 6), new DateTime(2025, 3, 31), 3, atividade, registo.Id, registo.DataInicio, null);
                Assert.Equal((1, 1, 0), (desde.Previstas, desde.Dadas, desde.Assistidas));

                // The window ends at the earlier of period end and enrolment end, the day after it left out.
                var ate = PDAsService.GetByAluno(db, Ano, 2, new DateTime(2025, 1, 6), new DateTime(2025, 1, 10), 3, atividade, registo.Id, null, new DateTime(2025, 3, 31));
                // The period end on the 10th comes before the March enrolment end, leaving only
                // the 7th.
                Assert.Equal((1, 1), (ate.Previstas, ate.Dadas));
                var saiu = PDAsService.GetByAluno(db, Ano, 2, new DateTime(2025, 1, 6), new DateTime(2025, 3, 31), 3, atividade, registo.Id, null, new DateTime(2025, 1, 20));
                // Leaving on the 20th keeps only the 7th, so the disciplinary absence of the 21st
                // drops out of FD.
                Assert.Equal((1, 1, 0), (saiu.Previstas, saiu.Dadas, saiu.FD));
            }
        }
    }
}
