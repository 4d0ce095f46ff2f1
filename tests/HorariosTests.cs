/*
 * Tests the schedule service: generating lessons from weekly slots, copying a week, saving and
 * deleting single events, and the teacher, student and room views. Before each test the
 * constructor creates the Teatro activity and rooms S1 and S2. Slot and Gerar are shared with
 * FaltasTests, which builds its lessons from them. Gerar always covers Monday 6 to Sunday 26
 * January 2025. With no holiday, one Slot yields lessons on Tuesdays 7, 14 and 21, one row per
 * teacher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Responses;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>Schedules: generation, copies, single events and the views of teachers, students and rooms.</summary>
    public class HorariosTests : DbTest
    {
        // Monday 6 January 2025; Tuesdays 7, 14 and 21.
        internal static readonly DateTime Seg = new DateTime(2025, 1, 6);
        /// <summary>
        /// Id of the activity created for each test; generation, copy and delete calls all target
        /// it.
        /// </summary>
        internal readonly int Atividade;

        public HorariosTests()
        {
            SeedEscola();
            Atividade = AtividadesTests.NovaAtividade("Teatro", 10, 1, 2);
            // Slot books room 1 and events read "Teatro - S1", so S1 is expected to get id 1.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Sala (Abreviatura) VALUES ('S1'), ('S2')");
        }

        /// <summary>A Tuesday 14:30-15:30 slot of the activity, for both teachers, in room 1.</summary>
        internal static ConfigAtividadeExtraHorario Slot(int atividade, int? horaInicio = 14) => new ConfigAtividadeExtraHorario
        {
            IdAtividade = atividade, IdSala = 1, IdsProfessores = new() { 1, 2 },
            Horario = new AtividadeExtraConfigHorario { DiaSemana = (int)DayOfWeek.Tuesday, HoraInicio = horaInicio.HasValue ? DateTime.Today.AddHours(horaInicio.Value + 0.5) : null, HoraFim = DateTime.Today.AddHours(15.5) }
        };

        /// <summary>
        /// Fim is Seg plus 20 days, Sunday 26 January, so three Tuesdays fall in the range.
        /// </summary>
        internal static Result Gerar(params ConfigAtividadeExtraHorario[] dados)
            => HorarioService.GerarHorario(new AtividadeExtraGerarHorario { AnoLetivo = Ano, Inicio = Seg, Fim = Seg.AddDays(20), Dados = dados.ToList(), EliminaHorarios = true }, "u", "ip");

        [Fact]
        public void GerarHorario_makes_one_row_per_teacher_on_teaching_days_and_skips_holidays()
        {
            // The holiday on the 14th goes in before generation, leaving Tuesdays 7 and 21.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Feriado (AnoLetivo, Data) VALUES (@Ano, '2025-01-14')", new { Ano });
            var cfg = HorarioService.GetConfigAtividades(Ano).Value.Single();
            // Teachers 1 and 2 come back under Professores while IdsProfessores is left empty on
            // read.
            Assert.Equal(new[] { 1, 2 }, cfg.Professores.Select(p => p.IdProfessor).OrderBy(x => x));
            Assert.Empty(cfg.IdsProfessores);

            Assert.True(Gerar(Slot(Atividade)).Ok);
            // Generating again up to a date-only last day (Tuesday 21) replaces that day's lessons too.
            Assert.True(HorarioService.GerarHorario(new AtividadeExtraGerarHorario { AnoLetivo = Ano, Inicio = Seg, Fim = Seg.AddDays(15), Dados = new() { Slot(Atividade) }, EliminaHorarios = true }, "u", "ip").Ok);

            // Two Tuesdays with two teachers each give 4 rows; if the second generation had added
            // another copy of the 21st's rows the count would be 6.
            Assert.Equal(4, HorarioService.GetHorarioCountByAtividade(Atividade, Seg, Seg.AddDays(21)));
            // The two teacher rows of one lesson come back as one event with both in
            // IdProfessores, described as activity and room name.
            var eventos = HorarioService.GetHorarioAtividade(Ano, Atividade, Seg, Seg.AddDays(20)).Value;
            Assert.Equal(new[] { new DateTime(2025, 1, 7, 14, 30, 0), new DateTime(2025, 1, 21, 14, 30, 0) }, eventos.Select(e => e.Inicio));
            Assert.All(eventos, e => Assert.Equal(2, e.IdProfessores.Count));
            Assert.Equal("Teatro - S1", eventos[0].Descricao);
            // Teacher 1's own view shows both lessons.
            Assert.Equal(2, HorarioService.GetHorarioTecnico(Ano, 1, Seg, Seg.AddDays(20), false).Value.Count);

            // Writing limit 60 minutes, edit limit unrestricted: a later lesson without a summary
            // is still refused after one with a summary.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraConfigGeral SET NumMinutosEscritaSumario = 60, NumMinutosEditaSumario = 0;" +
                           "INSERT INTO AtividadeExtraSumario (IdAtividade, Data, HoraInicio, HoraFim) VALUES (@Atividade, '2025-01-07', '14:30', '15:30')", new { Atividade });
            var tecnico = HorarioService.GetHorarioTecnico(Ano, 1, Seg, Seg.AddDays(20), false).Value.OrderBy(e => e.Inicio).ToList();
            // The 7th already has a summary, and with editing unrestricted it can still be
            // written.
            Assert.True(tecnico[0].PodeEscreverSumario.Ok);
            Assert.False(tecnico[1].PodeEscreverSumario.Ok);
            // Only this fragment of the refusal message is fixed by the test.
            Assert.Contains("terminou em", tecnico[1].PodeEscreverSumario.Message);
        }

        [Fact]
        public void A_failing_slot_rolls_back_the_bulk_inserts_and_the_delete_before_it()
        {
            // With no holiday in this test, this yields 3 Tuesdays x 2 teachers = 6 rows.
            Assert.True(Gerar(Slot(Atividade)).Ok);
            var outra = AtividadesTests.NovaAtividade("Dança", 10, 1);

            // The second slot has no start time, so the whole call fails.
            Assert.False(Gerar(Slot(outra), Slot(Atividade, horaInicio: null)).Ok);

            // Nothing of the valid first slot remains and Atividade keeps its 6 rows, so both the
            // inserts and the delete done before the failure were undone.
            Assert.Equal(0, HorarioService.GetHorarioCountByAtividade(outra, Seg, Seg.AddDays(21)));
            Assert.Equal(6, HorarioService.GetHorarioCountByAtividade(Atividade, Seg, Seg.AddDays(21)));
        }

        [Fact]
        public void Save_keeps_one_row_per_chosen_teacher_and_DeleteEvento_removes_it()
        {
            // Friday 10 January at 10:00, a time the generated schedule leaves free.
            var dia = Seg.AddDays(4).AddHours(10);
            // Teacher 2 is listed twice; the save must still keep one row per distinct teacher.
            var h = new AtividadeExtraHorario { AnoLetivo = Ano, IdAtividade = Atividade, Inicio = dia, Fim = dia.AddHours(1), IdProfessores = new() { 1, 2, 2 } };
            // An event with no teacher is refused.
            Assert.False(HorarioService.Save(new AtividadeExtraHorario { IdProfessores = new() }, "u", "ip").Ok);
            Assert.True(HorarioService.Save(h, "u", "ip").Ok);
            // Querying from dia to dia returns the rows that start at that moment.
            var rows = HorarioService.GetHorario(Ano, Atividade, null, dia, dia).Value;
            Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.IdProfessor).OrderBy(x => x));

            var edit = rows.Single(r => r.IdProfessor == 1);
            edit.IdProfessores = new() { 2 };
            // Saving teacher 1's row with only teacher 2 chosen removes teacher 1 without leaving
            // two rows for teacher 2, and keeps the start time.
            Assert.True(HorarioService.Save(edit, "u", "ip").Ok);
            var left = HorarioService.GetHorario(Ano, Atividade, null, dia, dia).Value.Single();
            Assert.Equal(2, left.IdProfessor);
            Assert.Equal(dia, HorarioService.GetById(left.Id).Value.Inicio);

            left.IdProfessores = new() { 2 };
            Assert.Equal("Evento eliminado.", HorarioService.DeleteEvento(left, "u", "ip").Message);
            // With no rows left, GetHorario reports failure rather than an empty success.
            Assert.False(HorarioService.GetHorario(Ano, Atividade, null, dia, dia).Ok);
        }

        [Fact]
        public void CopiarHorario_repeats_a_week_on_teaching_days_and_DeleteHorarioEntreDatas_takes_one_weekday()
        {
            Assert.True(Gerar(Slot(Atividade)).Ok);
            // An extra Friday lesson on 10 January for teacher 1 only, so the source week has
            // Tuesday and Friday lessons.
            var sexta = Seg.AddDays(4).AddHours(10);
            HorarioService.Save(new AtividadeExtraHorario { AnoLetivo = Ano, IdAtividade = Atividade, Inicio = sexta, Fim = sexta.AddHours(1), IdProfessores = new() { 1 } }, "u", "ip");
            // Monday 3 February; the holiday at alvo plus 8 is Tuesday 11 February, and the target
            // range ends on Monday 17 February.
            var alvo = Seg.AddDays(28);
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO Feriado (AnoLetivo, Data) VALUES (@Ano, @d)", new { Ano, d = alvo.AddDays(8) });

            // The source week ends on its Friday, whose lesson is copied too; the target ends on a
            // Monday and the Tuesday after it gets nothing.
            Assert.True(HorarioService.CopiarHorario(new EventosToCopy { AnoLetivo = Ano, IdAtividade = Atividade, InicioSemana = Seg, FimSemana = Seg.AddDays(4), Inicio = alvo, Fim = alvo.AddDays(14) }, "u", "ip").Ok);
            // Two Tuesdays (one a holiday) and two Fridays: 2 teachers x 1 + 1 x 2.
            Assert.Equal(4, HorarioService.GetHorarioCountByAtividade(Atividade, alvo, alvo.AddDays(14)));
            // Widening to 24 February, past Tuesday 18, still counts 4.
            Assert.Equal(4, HorarioService.GetHorarioCountByAtividade(Atividade, alvo, alvo.AddDays(21)));

            // Removes Fridays 7 and 14 February from 3 to 16 February, leaving the two teacher
            // rows of Tuesday 4 February.
            var r = HorarioService.DeleteHorarioEntreDatas(new EventoToDelete { AnoLetivo = Ano, IdAtividade = Atividade, Inicio = alvo, Fim = alvo.AddDays(13), DiaSemana = (int)DayOfWeek.Friday }, "u", "ip");
            Assert.True(r.Ok);
            var left = HorarioService.GetHorario(Ano, Atividade, null, alvo, alvo.AddDays(13)).Value;
            Assert.All(left, e => Assert.Equal(DayOfWeek.Tuesday, e.Inicio.DayOfWeek));
            Assert.Equal(2, left.Count);

            // With the summaries: those in the range go, the one of the day after it stays.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO AtividadeExtraSumario (IdAtividade, Data, HoraInicio, HoraFim) VALUES (@Atividade, @a, '14:30', '15:30'), (@Atividade, @b, '14:30', '15:30')", new { Atividade, a = alvo.AddDays(1), b = alvo.AddDays(14) });
            // No DiaSemana is set here; EliminaSumario extends the delete to summaries, as the
            // message and the remaining data show.
            r = HorarioService.DeleteHorarioEntreDatas(new EventoToDelete { AnoLetivo = Ano, IdAtividade = Atividade, Inicio = alvo, Fim = alvo.AddDays(13), EliminaSumario = true }, "u", "ip");
            Assert.Equal("Eventos e sumários eliminados.", r.Message);
            Assert.Equal(new[] { alvo.AddDays(14) }, SumariosService.GetByAtividade(Atividade).Value.Select(s => s.Data));
        }

        [Fact]
        public void Students_see_their_enrolled_weeks_and_rooms_show_when_busy()
        {
            Assert.True(Gerar(Slot(Atividade)).Ok);
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = Atividade, IdsAlunos = new() { 1 } }, "u", "ip");
            // Enrolment from Thursday 16 January, after the lessons of the 7th and 14th.
            AlunosService.Matricular(Atividade, Seg.AddDays(10), "u", "ip");

            // The first week's only lesson, the 7th, comes before the enrolment, so the view is
            // empty.
            Assert.Empty(HorarioService.GetHorarioAluno(Ano, 1, Seg, Seg.AddDays(6)).Value);
            // The week of 20 to 26 January holds just the 21st, with its hours as the event text
            // and the activity as title.
            var semana = HorarioService.GetHorarioAlunoConsulta(Ano, 1, Seg.AddDays(14), Seg.AddDays(20)).Value.Single();
            Assert.Equal("14:30-15:30", semana.Acontecimento);
            Assert.Equal("Teatro", semana.Titulo);

            // Shifted by half an hour, 15:00 to 16:00 on the 21st overlaps the 14:30-15:30 lesson
            // in S1, while S2 stays free.
            var salas = HorarioService.GetSalasDisponiveis(semana.Inicio.AddMinutes(30), semana.Fim.AddMinutes(30), true).Value;
            Assert.False(salas.Single(s => s.Nome == "S1").Disponivel);
            Assert.True(salas.Single(s => s.Nome == "S2").Disponivel);
            // A DateTime.MinValue start is rejected rather than read as an open range.
            Assert.False(HorarioService.GetSalasDisponiveis(DateTime.MinValue, semana.Fim, true).Ok);
            // Both rooms from the constructor count as active.
            Assert.Equal(2, HorarioService.GetSalasAtivas().Value.Count);
        }
    }
}
