/*
 * Unit tests for the activity models that need no database. They check how a batch of
 * matriculation results folds into one result and message. They check how an enrolment history
 * entry picks its state from its dates and cancellation flag. They check which absences carry the
 * justification motive.
 */
using System;
using System.Collections.Generic;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using Xunit;

namespace galnevex.Services.AtividadesExtra.Tests
{
    public class ModelsTests
    {
        [Fact]
        public void BuildResult_counts_successes_and_failure_reasons()
        {
            // Each of the three results gives one sentence. The sentences are joined with no
            // separator, in the order success, no enrolment, limit reached, and only the limit
            // sentence has no count.
            var res = AtividadeExtraMatricularResult.BuildResult(new List<AtividadeExtraMatricularResult>
            {
                new AtividadeExtraMatricularResult { Ok = true },
                new AtividadeExtraMatricularResult { SemInscricao = true },
                new AtividadeExtraMatricularResult { LimiteInscricao = true }
            });
            // One success among the three is enough for the combined result to be Ok.
            Assert.True(res.Ok);
            Assert.Equal("1 aluno(s) matriculado(s) com sucesso.1 aluno(s) sem inscrição associada.Limite de inscrições atingido.", res.Message);
            // A null list yields a result that is not Ok.
            Assert.False(AtividadeExtraMatricularResult.BuildResult(null).Ok);
        }

        [Fact]
        public void Historico_state_follows_dates_then_cancellation()
        {
            var insc = new InovarDal.IdentOrmModel.AtividadeExtraAluno { IdAluno = 7, Cancelada = true, DataInscricao = new DateTime(2024, 9, 1) };
            // With neither date set, the cancelled flag gives Cancelada.
            Assert.Equal("Cancelada", new AtividadeExtraHistoricoInscricoes(insc, 2024, "A", null).Estado);
            insc.DataInicio = DateTime.Today;
            // Once a start date is set, Matriculado wins even though Cancelada is still true, and
            // an end date then gives Terminado, so the dates take precedence over cancellation.
            Assert.Equal("Matriculado", new AtividadeExtraHistoricoInscricoes(insc, 2024, "A", null).Estado);
            insc.DataFim = DateTime.Today;
            Assert.Equal("Terminado", new AtividadeExtraHistoricoInscricoes(insc, 2024, "A", null).Estado);
        }

        [Fact]
        public void Motive_is_read_and_written_on_justified_absences_only()
        {
            // Only the second absence is Justificada. The getter reads its unset motive and
            // returns 0, ignoring the 7 on the Material absence, and the setter leaves that 7
            // untouched.
            var j = new AtividadeExtraFaltaJustificar { Faltas = new List<Falta> { new Falta { IdTipoFalta = (int)ETipoFalta.Material, IdMotivoJustificacao = 7 }, new Falta { IdTipoFalta = (int)ETipoFalta.Justificada } } };
            Assert.Equal(0, j.GetMotiveId());
            j.SetMotiveID(3);
            Assert.Equal(3, j.GetMotiveId());
            Assert.Equal(7, j.Faltas[0].IdMotivoJustificacao);
        }
    }
}
