/*
 * Integration tests for the extra-activity services. Each test creates activities through
 * AtividadeService, registers and enrols students through AlunosService, switches the waiting list
 * through ConfiguracoesService or builds a pathway through PercursosService. It then checks the
 * outcome through the services' own reads or, where no read fits, through SQL on a connection from
 * DBFactory. Outcomes are judged by the result's Ok flag, its Message text or flags such as
 * LimiteInscricoes and ListaEspera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using InovarMais.Core.Common;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>Activities, enrolments and pathways.</summary>
    public class AtividadesTests : DbTest
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the school is seeded again before every
        /// test.
        /// </summary>
        public AtividadesTests() => SeedEscola();

        /// <summary>Saves an activity of type 1 for <see cref="Ano"/> through the service and returns its id.</summary>
        internal static int NovaAtividade(string nome, int max, params int[] professores)
        {
            // One Wednesday slot from 17:00 to 18:00 today, open to school year 5; a max of 0
            // means no limit, as the enrolment test shows.
            var model = new AtividadeExtra
            {
                AnoLetivo = Ano, Nome = nome, Tipo = (int)AtividadeExtraTipo.Extracurricular, MaxInscricoes = max,
                Horario = new() { new AtividadeExtraConfigHorario { DiaSemana = (int)DayOfWeek.Wednesday, HoraInicio = DateTime.Today.AddHours(17), HoraFim = DateTime.Today.AddHours(18) } },
                Anos = new() { new AtividadeExtraAnoEscolar { IdAno = 5 } },
                Tecnicos = professores.Select(p => new AtividadeExtraTecnico { IdProfessor = p }).ToList()
            };
            Assert.True(AtividadeService.Save(model, "u", "ip").Ok);
            // The id is read back by name among the year's activities, so Single fails if two
            // activities of the year share the name.
            return AtividadeService.GetAtividades(Ano, false).Value.Single(a => a.Nome == nome).Id;
        }

        private static void ListaEspera(bool on)
        {
            var config = ConfiguracoesService.GetConfig(Ano).Value;
            // Only Tipos[0] is switched, and the waiting-list test relies on that entry governing
            // the activities NovaAtividade creates.
            config.Tipos[0].ListaEspera = on;
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);
        }

        [Fact]
        public void Save_then_read_an_activity_with_its_teachers_years_and_slots()
        {
            var id = NovaAtividade("Xadrez", 10, 1);
            var a = AtividadeService.GetById(id).Value;
            a.Descricao = "Sala 3";
            a.Tecnicos.Add(new AtividadeExtraTecnico { IdProfessor = 2 });
            // Teacher 2 is added to a model that already holds teacher 1, so the save must keep
            // the existing link and store the new one, which is what the asserts below check.
            Assert.True(AtividadeService.Save(a, "u", "ip").Ok);

            a = AtividadeService.GetById(id).Value;
            Assert.Equal("Sala 3", a.Descricao);
            Assert.Equal(new[] { 1, 2 }, a.Tecnicos.Select(t => t.IdProfessor).OrderBy(x => x));
            Assert.Equal(5, a.Anos.Single().IdAno);
            Assert.Single(a.Horario);
            // Teacher 2's own list shows the activity, which proves the added link was stored and
            // not just kept in memory.
            Assert.Equal(new[] { "Xadrez" }, AtividadeService.GetAtividadesProfessor(2, Ano).Value.Select(x => x.Nome));
            Assert.Equal(2, AtividadeService.GetProfessoresAtividade(id).Value.Count);
            Assert.Equal("Xadrez", AtividadeService.GetNomeAtividade(id));
            Assert.Equal(10, AtividadeService.GetMaxInscricoes(id));
            Assert.Equal(Ano, AtividadeService.GetAnoLetivo(id));
            Assert.Equal(new[] { "Xadrez" }, AtividadeService.GetByIds(new() { id }).Value.Select(x => x.Nome));
            Assert.Equal(2, AtividadeService.GetProfessores().Value.Count);

            // Three registrations are written straight to the table: student 1 active, student 2
            // cancelled and student 3 on the waiting list, so each of GetAll's three totals must
            // come out as exactly 1.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO AtividadeExtraAluno (IdAtividade, IdAluno, DataInscricao, Cancelada, ListaEspera) VALUES (@id, 1, now(), false, false), (@id, 2, now(), true, false), (@id, 3, now(), false, true)", new { id });
            var item = AtividadeService.GetAll(Ano).Value.Single();
            Assert.Equal((1, 1, 1), (item.TotalInscricoes, item.TotalCanceladas, item.TotalListaEspera));
        }

        [Fact]
        public void A_full_activity_refuses_without_a_waiting_list_and_queues_with_one()
        {
            // With a limit of 1, student 1 fills the activity, so student 2 is refused while the
            // waiting list is still off.
            var id = NovaAtividade("Natação", 1);
            Assert.True(AlunosService.Inscrever(id, 1, "u", "ip").Ok);

            var refused = AlunosService.Inscrever(id, 2, "u", "ip");
            Assert.False(refused.Ok);
            Assert.True(refused.LimiteInscricoes);

            // Once the waiting list is on, the same student 2 is queued instead; it counts as
            // waiting and is not among the registered ids.
            ListaEspera(true);
            var queued = AlunosService.Inscrever(id, 2, "u", "ip");
            Assert.True(queued.Ok);
            Assert.True(queued.ListaEspera);
            Assert.Equal(1, AlunosService.GetTotalListaEsperaAtividades(new() { id })[id]);
            Assert.Equal(new[] { 1 }, AlunosService.GetIdsAlunosInscritos(id));

            // Student 1 is enrolled through the registration made above.
            var m = AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = id, IdAluno = 1, DataInicio = DateTime.Today }, "u", "ip");
            Assert.True(m.Ok);
            Assert.Equal(1, AlunosService.GetTotalAlunosAtividade(id));
            // The queued registration is promoted; a student with no registration is refused.
            Assert.True(AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = id, IdAluno = 2, DataInicio = DateTime.Today }, "u", "ip").Ok);
            // GetValueOrDefault is used because the activity may be left out of the dictionary
            // once nobody waits, and either way the count must be 0.
            Assert.Equal(0, AlunosService.GetTotalListaEsperaAtividades(new() { id }).GetValueOrDefault(id));
            Assert.True(AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = id, IdAluno = 3, DataInicio = DateTime.Today }, "u", "ip").LimiteInscricao);
        }

        [Fact]
        public void Enrolments_are_registered_enrolled_ended_cancelled_and_removed()
        {
            // A limit of 0, so the three students registered at once all fit.
            var id = NovaAtividade("Robótica", 0);
            Assert.True(AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = id, IdsAlunos = new() { 1, 2, 3 } }, "u", "ip").Ok);
            var inscritos = AlunosService.GetInscritos(id).Value;
            Assert.Equal(new[] { "Ana", "Bruno", "Carla" }, inscritos.Select(i => i.Nome).OrderBy(x => x));
            // Reg maps a student to their registration id from this single read, and every later
            // step addresses the registrations through it.
            int Reg(int aluno) => inscritos.Single(i => i.IdAluno == aluno).Id;

            // The note is set on the registration before enrolment and must then appear on the
            // enrolled row.
            Assert.True(AlunosService.AtualizarObservacoes(Reg(1), "Traz portátil", "u", "ip").Ok);
            // Matricular enrols the activity's registered students from today, so the total
            // becomes 3.
            Assert.True(AlunosService.Matricular(id, DateTime.Today, "u", "ip").Ok);
            Assert.Equal("Traz portátil", AlunosService.GetMatriculados(id).Value.Single(x => x.IdAluno == 1).Observacoes);
            Assert.Equal(3, AlunosService.GetTotalAlunosAtividades(new() { id })[id]);

            // Ending student 1's enrolment yesterday drops the current enrolment count from 3 to
            // 2.
            Assert.True(AlunosService.UpdateDataTermo(new AtividadeExtraMatriculaUpdateObj { IdMatricula = Reg(1), Data = DateTime.Today.AddDays(-1) }, "u", "ip").Ok);
            Assert.Equal(2, AlunosService.GetTotalAlunosAtividade(id));
            using (var db = DBFactory.OpenDbConnection())
            {
                // These two calls work on the connection opened here, not on one of their own.
                Assert.Equal(DateTime.Today.AddDays(-1), AlunosService.GetMatriculasAluno(db, 1, Ano).Single().DataFim);
                Assert.True(AlunosService.CancelarInscricoes(db, new() { Reg(3) }, "u", "ip").Ok);
            }
            Assert.Equal(1, AlunosService.GetTotalInscricoesAtivasAtividades(new() { id })[id]);
            // Student 2's enrolment and then registration are removed, leaving student 1's ended
            // row and student 3's cancelled one.
            Assert.True(AlunosService.RemoverMatricula(Reg(2), "u", "ip").Ok);
            Assert.True(AlunosService.RemoverInscricao(Reg(2), "u", "ip").Ok);
            Assert.Equal(1, AlunosService.GetTotalInscricoes(id)); // the ended row counts, the cancelled one not
            // GetIdsAtividades maps registration ids back to their activity ids.
            Assert.Equal(new[] { id }, AlunosService.GetIdsAtividades(new() { Reg(1) }));
            // A limit of 0 is no limit: a student without a registration is enrolled.
            Assert.True(AlunosService.MatricularAluno(new AtividadeExtraMatricularObj { IdAtividade = id, IdAluno = 2, DataInicio = DateTime.Today }, "u", "ip").Ok);
        }

        [Fact]
        public void An_activity_with_enrolments_cannot_be_deleted_and_Delete_removes_its_children()
        {
            var id = NovaAtividade("Teatro", 5, 1);
            Assert.True(AtividadeService.PodeApagarAtividade(id).Ok);
            Assert.True(AlunosService.Inscrever(id, 1, "u", "ip").Ok);
            // A single registration is enough to block deletion, and the check reports why through
            // Message.
            Assert.Equal("Não pode apagar uma atividade enquanto existirem alunos inscritos.", AtividadeService.PodeApagarAtividade(id).Message);

            // Delete is still expected to succeed with the registration present and to remove the
            // activity's registration, teacher and slot rows.
            Assert.True(AtividadeService.Delete(id).Ok);
            Assert.False(AtividadeService.GetById(id).Ok);
            using (var db = DBFactory.OpenDbConnection())
                Assert.Equal(0, db.ExecuteScalar<int>("SELECT (SELECT COUNT(*) FROM AtividadeExtraAluno) + (SELECT COUNT(*) FROM AtividadeExtraTecnico) + (SELECT COUNT(*) FROM AtividadeExtraConfigHorario)"));
        }

        [Fact]
        public void A_pathway_takes_enrolments_up_to_its_limit()
        {
            var natacao = NovaAtividade("Natação", 10);
            var xadrez = NovaAtividade("Xadrez", 10);
            // The pathway takes one sign-up and makes Natação mandatory; sign-ups below go to the
            // mandatory activity.
            var percurso = new AtividadeExtraPercurso
            {
                AnoLetivo = Ano, Nome = "Artes", IdAno = 5, MaxInscricoes = 1,
                Atividades = new() { new AtividadesPercurso { Id = natacao, Obrigatoria = true }, new AtividadesPercurso { Id = xadrez } }
            };
            Assert.True(PercursosService.Save(percurso, "u", "ip").Ok);
            var idPercurso = PercursosService.GetPercursos(Ano).Value.Single().IdPercurso;
            var p = PercursosService.GetById(idPercurso).Value;
            // Sign-ups refer to the pathway-activity link id rather than the activity id, so it is
            // read back from the saved pathway.
            var obrig = p.Atividades.Single(a => a.Obrigatoria).IdAtividadePercurso;

            Assert.True(PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 1, IdAtividadePercurso = obrig } }, "u", "ip").Ok);
            // Signing the same student up again keeps the one sign-up.
            Assert.True(PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 1, IdAtividadePercurso = obrig } }, "u", "ip").Ok);
            // Student 2 is refused because student 1 already holds the one place; the repeated
            // sign-up did not take a second one, as the total of 1 shows.
            var second = PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 2, IdAtividadePercurso = obrig } }, "u", "ip");
            Assert.False(second.Ok);
            Assert.Equal("O percurso Artes atingiu o limite de inscrições.", second.Message);
            Assert.Equal(1, PercursosService.GetPercursoAtividadeTotal(obrig));
            Assert.True(PercursosService.VerificarAlunoPercurso(1, idPercurso));
            // Natação is now in a pathway, so its deletion is refused with the pathway message.
            Assert.Equal("Não pode apagar uma atividade enquanto estiver associada a um percurso.", AtividadeService.PodeApagarAtividade(natacao).Message);

            // The sign-up is removed by student and pathway, after which the pathway itself can be
            // deleted.
            Assert.True(PercursosService.DeleteInscricao(new() { IdAluno = 1, IdPercurso = idPercurso }, "u", "ip").Ok);
            Assert.Empty(PercursosService.GetInscricoes(obrig).Value);
            Assert.True(PercursosService.Delete(idPercurso, "u", "ip").Ok);
            Assert.Empty(PercursosService.GetPercursos(Ano).Value);
        }
    }
}
