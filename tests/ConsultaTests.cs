/*
 * Tests the student's side of the activities against a test database and a local SMTP server. It
 * covers the activities and pathways offered in an open enrolment period, the saving of choices
 * within its limits, the confirmation mail sent to the guardian, the history, next year's offer
 * and the evaluations used in term reports. SmtpSink runs the SMTP server as a separate process
 * that all tests of the class share; each test drains the mailbox first and then reads only the
 * mail its own calls sent. The ConsultaTests constructor seeds three activities, an open period
 * and mail settings that point at the sink.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Responses;
using InovarMais.Core.Shared;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>A local SMTP sink (Debian's python3-aiosmtpd) that keeps each message in a Maildir.</summary>
    public sealed class SmtpSink : IDisposable
    {
        /// <summary>
        /// The port the SMTP server listens on; the constructor picks it and the tests store it in
        /// the mail settings.
        /// </summary>
        public readonly int Porta;
        /// <summary>
        /// The Maildir folder into which the Mailbox handler writes each received message.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid());
        private readonly Process processo;

        public SmtpSink()
        {
            // Binding port 0 lets the system pick a free loopback port, which is then released so
            // the server can take it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // -n runs aiosmtpd without setuid, -l sets the listen address and -c sets the handler
            // class, with the folder as its argument.
            processo = Process.Start("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{Porta} -c aiosmtpd.handlers.Mailbox {pasta}");
            // Waits up to 100 tries, 100 ms apart, until a connection succeeds; if none does, the
            // constructor returns anyway.
            for (var i = 0; i < 100; i++, Thread.Sleep(100))
                try { using (new TcpClient("127.0.0.1", Porta)) return; } catch (SocketException) { }
        }

        /// <summary>Each message received since the last call: its recipient and its body as text.</summary>
        public List<(string Para, string Texto)> Recebidas()
        {
            // Maildir puts newly delivered messages in its new subfolder, which may not exist
            // before the first mail.
            var novas = Path.Combine(pasta, "new");
            // File names are sorted so that messages come back in a stable order.
            var res = Directory.Exists(novas) ? Directory.GetFiles(novas).OrderBy(f => f).Select(f =>
            {
                var m = File.ReadAllText(f);
                // The body starts after the first blank line and is read as base64 over UTF-8,
                // with line breaks removed before decoding.
                var corpo = Encoding.UTF8.GetString(Convert.FromBase64String(m.Substring(m.IndexOf("\n\n", StringComparison.Ordinal) + 2).Replace("\n", "")));
                // Deleting each message is what limits the next call to later mail.
                File.Delete(f);
                // The recipient comes from the To header; the body is HTML-decoded so tests can
                // match plain characters such as ç.
                return (m.Split('\n').First(x => x.StartsWith("To: ")).Substring(4).Trim(), WebUtility.HtmlDecode(corpo));
            }).ToList() : new();
            return res;
        }

        /// <summary>
        /// Ends the server process when xUnit disposes of the class fixture.
        /// </summary>
        public void Dispose() => processo.Kill();
    }

    /// <summary>The student's side: what may be chosen, the choices saved and confirmed by e-mail, the history and the evaluations.</summary>
    public class ConsultaTests : DbTest, IClassFixture<SmtpSink>
    {
        /// <summary>
        /// One sink serves the whole class, given by xUnit through IClassFixture.
        /// </summary>
        private readonly SmtpSink sink;
        private readonly int teatro, xadrez, danca;

        public ConsultaTests(SmtpSink sink)
        {
            this.sink = sink;
            // Drops mail left by earlier tests of the class.
            sink.Recebidas();
            SeedEscola();
            teatro = AtividadesTests.NovaAtividade("Teatro", 10, 1);
            xadrez = AtividadesTests.NovaAtividade("Xadrez", 10, 1);
            danca = AtividadesTests.NovaAtividade("Dança", 10, 2);
            // Opens an enrolment period from yesterday to five days ahead that allows two
            // activities.
            Periodo(2);
            // The mail settings point at the sink. Guardian 1 has a blank Email and an
            // institutional address; student 1 is linked to that guardian, student 3 to none, and
            // student 2 has no Matricula row.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO ConfigEmail (App, SMTP, PortaSMTP, EmailEscola) VALUES (@app, '127.0.0.1', @Porta, 'escola@example.org');" +
                           "INSERT INTO EncarregadoEducacao (Id, Email, EmailInstitucional) VALUES (1, ' ', 'ee@example.org');" +
                           "INSERT INTO Matricula (IdAluno, AnoLetivo, IdEncarregadoEducacao) VALUES (1, @Ano, 1), (3, @Ano, NULL)",
                    new { app = (int)AppItem.INOVAR_EB, sink.Porta, Ano });
        }

        /// <summary>
        /// Adds a period around today for type 1, with the most activities a student may hold in it
        /// and whether pathways may be chosen.
        /// </summary>
        private static void Periodo(int max, bool percursos = false)
        {
            var config = ConfiguracoesService.GetConfig(Ano).Value;
            config.Periodos.Add(new AtividadeExtraConfigPeriodo { Inicio = DateTime.Today.AddDays(-1), Fim = DateTime.Today.AddDays(5), Tipos = { 1 }, MaxAtividades = max, DisponivelPercursos = percursos });
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);
        }

        /// <summary>
        /// Saves one request of a student: activities to enrol in and enrolment ids to remove.
        /// </summary>
        private static Result Escolher(int aluno, List<int> inscrever, List<int> remover = null)
            => ConsultaService.SaveInscricoes(new AtividadeExtraInscreverAlunoObj { AnoLetivo = Ano, IdAluno = aluno, IdsAtividadesInscrever = inscrever, IdsInscricoesRemover = remover }, "u", "ip");

        /// <summary>
        /// Names of the activities the student is enrolled in, asked with year 5 as the other calls
        /// are.
        /// </summary>
        private static string Inscritas(int aluno)
            => string.Join(",", ConsultaService.GetAtividadesParaInscrever(Ano, aluno, 5).Value.Where(a => a.Inscrito).Select(a => a.Nome));

        [Fact]
        public void Saved_choices_are_listed_and_confirmed_to_the_guardian_by_mail()
        {
            Assert.Equal(new[] { "Dança", "Teatro", "Xadrez" }, ConsultaService.GetAtividadesParaInscrever(Ano, 1, 5).Value.Select(a => a.Nome).OrderBy(x => x));
            Assert.True(Escolher(1, new() { teatro, danca }).Ok);
            Assert.Equal("Dança,Teatro", string.Join(",", Inscritas(1).Split(',').OrderBy(x => x)));
            // The mail goes to the institutional address because the guardian's Email is blank,
            // and it lists each chosen activity as an HTML list item.
            var mail = sink.Recebidas().Single();
            Assert.Equal("ee@example.org", mail.Para);
            Assert.Contains("<li>Teatro</li>", mail.Texto);
            Assert.Contains("<li>Dança</li>", mail.Texto);

            // The Teatro enrolment id, needed to remove it in the next request.
            var inscricao = ConsultaService.GetAtividadesParaInscrever(Ano, 1, 5).Value.Single(a => a.Nome == "Teatro").IdInscricao.Value;
            Assert.Equal(new[] { "Dança", "Teatro" }, ConsultaService.GetTodasInscricoesAluno(1, Ano).Value.Select(a => a.Nome).OrderBy(x => x));
            // One request adds Xadrez and removes Teatro; the mail lists both parts.
            Assert.True(Escolher(1, new() { xadrez }, new() { inscricao }).Ok);
            Assert.Equal("Dança,Xadrez", string.Join(",", Inscritas(1).Split(',').OrderBy(x => x)));
            Assert.Matches("efetuadas:.*<li>Xadrez</li>.*removidas:.*<li>Teatro</li>", sink.Recebidas().Single().Texto);
            // Teatro is kept as cancelled, and the two other enrolments await validation.
            Assert.Equal(new[] { "Cancelada", "A aguardar validação", "A aguardar validação" },
                ConsultaService.GetHistoricoInscricoes(1, Ano).Value.OrderBy(h => h.Atividade == "Teatro" ? 0 : 1).Select(h => h.Estado));
            // For student 2 the call fails.
            Assert.False(ConsultaService.GetHistoricoInscricoes(2, Ano).Ok);
        }

        [Fact]
        public void Choices_beyond_the_limits_or_outside_a_period_are_refused()
        {
            Assert.True(Escolher(1, new() { teatro }).Ok);
            // Teatro plus two more would make 3, over the maximum of 2; the whole request is
            // refused, so Teatro stays alone.
            var r = Escolher(1, new() { xadrez, danca });
            Assert.Contains("Pode escolher no máximo 2 atividade(s)", r.Message);
            Assert.Equal("Teatro", Inscritas(1));

            // Giving one up makes room for another.
            var inscricao = ConsultaService.GetAtividadesParaInscrever(Ano, 1, 5).Value.Single(a => a.Inscrito).IdInscricao.Value;
            // Removing Teatro in the same request leaves 0 + 2 = 2, within the limit.
            Assert.True(Escolher(1, new() { xadrez, danca }, new() { inscricao }).Ok);

            // With no period, choosing and listing both fail and the next year is not offered.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("DELETE FROM AtividadeExtraConfigPeriodo");
            Assert.Contains("Fora do período de inscrição", Escolher(2, new() { teatro }).Message);
            Assert.False(ConsultaService.GetAtividadesParaInscrever(Ano, 2, 5).Ok);
            Assert.False(ConsultaService.MostraProximoAnoLetivo(Ano));
        }

        [Fact]
        public void Without_an_address_no_mail_goes_and_a_failed_send_is_logged()
        {
            // Student 3 has no guardian and student 2 has no Matricula row; both saves succeed
            // without any mail.
            Assert.True(Escolher(3, new() { teatro }).Ok);
            Assert.True(Escolher(2, new() { teatro }).Ok);
            Assert.Empty(sink.Recebidas());

            using (var db = DBFactory.OpenDbConnection())
            {
                // Takes a free port and releases it, so the mail settings point at a port where
                // nothing listens.
                var porta = new TcpListener(IPAddress.Loopback, 0);
                porta.Start();
                db.Execute("UPDATE ConfigEmail SET PortaSMTP = @p", new { p = ((IPEndPoint)porta.LocalEndpoint).Port });
                porta.Stop();
                // The send fails, yet the save reports Ok and the failure text is stored in
                // EmailLog.
                Assert.True(Escolher(1, new() { teatro }).Ok);
                Assert.Equal("Failure sending mail.", db.ExecuteScalar<string>("SELECT Resultado FROM EmailLog"));
            }
            Assert.Equal("Teatro", Inscritas(1));
        }

        [Fact]
        public void Pathways_are_offered_with_their_pathway_only_activities_and_confirmed_by_mail()
        {
            // Type 2 becomes pathway-only and Xadrez moves to type 2.
            var config = ConfiguracoesService.GetConfig(Ano).Value;
            config.Tipos[1].ApenasPercursos = true;
            Assert.True(ConfiguracoesService.SaveConfig(config, "u", "ip").Ok);
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtra SET Tipo = 2 WHERE Id = @xadrez", new { xadrez });
            // No pathway is stored yet.
            Assert.False(ConsultaService.ExistemPercursos(Ano));
            // Pathway Jogos for year 5, with Xadrez mandatory and Teatro optional.
            Assert.True(PercursosService.Save(new AtividadeExtraPercurso { AnoLetivo = Ano, Nome = "Jogos", IdAno = 5, MaxInscricoes = 5, Atividades = new() { new AtividadesPercurso { Id = xadrez, Obrigatoria = true }, new AtividadesPercurso { Id = teatro } } }, "u", "ip").Ok);
            Assert.True(ConsultaService.ExistemPercursos(Ano));
            // The open period does not yet allow pathways, so the listing fails.
            Assert.False(ConsultaService.GetPercursosParaInscrever(Ano, 1, 5).Ok);
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraConfigPeriodo SET DisponivelPercursos = true");

            // The offered pathway lists only Xadrez.
            var percurso = ConsultaService.GetPercursosParaInscrever(Ano, 1, 5).Value.Single();
            Assert.Equal(("Jogos", "Xadrez"), (percurso.Nome, percurso.Atividades.Single().Nome));
            Assert.Empty(ConsultaService.GetPercursosParaInscreverProximoAno(Ano, 1, 5).Value);
            // A pathway-only activity no longer appears among the plain choices.
            Assert.DoesNotContain(ConsultaService.GetAtividadesParaInscrever(Ano, 1, 5).Value, a => a.Nome == "Xadrez");

            // Enrols student 1 in the pathway's Xadrez entry; the mail names the pathway in bold
            // and lists the activity.
            Assert.True(PercursosService.SavePercursoInscricao(new() { new() { IdAluno = 1, IdAtividadePercurso = percurso.Atividades.Single().IdAtividadePercurso.Value } }, "u", "ip").Ok);
            Assert.Matches("percurso <strong>Jogos</strong>.*<li>Xadrez</li>", sink.Recebidas().Single().Texto);
            using (var db = DBFactory.OpenDbConnection())
                Assert.Equal(xadrez, ConsultaService.GetInfoPercursosInscrito(db, 1, Ano).Single().IdAtividade);
            percurso = ConsultaService.GetPercursosParaInscrever(Ano, 1, 5).Value.Single();
            // Once the student is enrolled, the pathway is read-only and its activity is marked as
            // enrolled.
            Assert.True(percurso.ReadOnly && percurso.Atividades.Single().Inscrito);
        }

        [Fact]
        public void The_next_school_year_is_offered_for_the_next_grade_while_a_period_is_open()
        {
            // Dança moves from year 5 to year 6.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO AtividadeExtraAnoEscolar (IdAtividade, IdAno) VALUES (@danca, 6); DELETE FROM AtividadeExtraAnoEscolar WHERE IdAtividade = @danca AND IdAno = 5", new { danca });
            // True for the year with the open period, false when asked for the following year.
            Assert.True(ConsultaService.MostraProximoAnoLetivo(Ano));
            Assert.False(ConsultaService.MostraProximoAnoLetivo(Ano + 1));
            // For a year 5 student, the next-year list holds the year 6 activity, Dança, which
            // drops out of this year's list.
            Assert.Equal("Dança", ConsultaService.GetAtividadesParaInscreverProximoAno(Ano, 1, 5).Value.Single().Nome);
            Assert.DoesNotContain(ConsultaService.GetAtividadesParaInscrever(Ano, 1, 5).Value, a => a.Nome == "Dança");
            // Year 16 gets no activities for the following year.
            Assert.Empty(ConsultaService.GetAtividadesParaInscreverProximoAno(Ano, 1, 16).Value);
        }

        [Fact]
        public void The_term_report_rows_take_the_evaluations_of_enrolments_active_at_the_period_end()
        {
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = teatro, IdsAlunos = new() { 1 } }, "u", "ip");
            AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = xadrez, IdsAlunos = new() { 1 } }, "u", "ip");
            // Teatro starts on HorariosTests.Seg and Xadrez 100 days later.
            AlunosService.Matricular(teatro, HorariosTests.Seg, "u", "ip");
            AlunosService.Matricular(xadrez, HorariosTests.Seg.AddDays(100), "u", "ip");
            int momento;
            using (var db = DBFactory.OpenDbConnection())
            {
                // An evaluation period, with grades stored only for the Teatro enrolment.
                momento = db.ExecuteScalar<int>("INSERT INTO OrganizacaoPeriodo (AnoLetivo, Inicio, Fim) VALUES (@Ano, '2025-01-06', '2025-03-31') RETURNING Id", new { Ano });
                db.Execute("INSERT INTO AtividadeExtraAvaliacao (IdMomento, IdAtividadeAluno, IdAtividade, Nota, NotaDescricao, Sintese) SELECT @momento, Id, IdAtividade, 'B', 'Bom', 'Atento' FROM AtividadeExtraAluno WHERE IdAtividade = @teatro", new { momento, teatro });
            }
            var fim = new DateTime(2025, 3, 31);
            // With no period or date both enrolments come back; with the period only the graded
            // Teatro; with the period's end date only Teatro, since Xadrez starts after it.
            Assert.Equal(2, ConsultaService.GetAvaliacaoAluno(1, Ano).Value.Count);
            Assert.Equal("Teatro", ConsultaService.GetAvaliacaoAluno(1, Ano, momento).Value.Single().Nome);
            Assert.Equal("Teatro", ConsultaService.GetAvaliacaoAluno(1, Ano, null, fim).Value.Single().Nome);

            // The report stays empty until the UsaAtividadesExtra setting is stored and the types
            // have RegistoAvaliacao set.
            Assert.Empty(ConsultaService.GetAtividadesParaRelatorioPeriodo(1, Ano, momento, "2.º P"));
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO ConfigInovarAlunos (App, Chave, Valor) VALUES (@app, 'UsaAtividadesExtra', 'true')", new { app = (int)AppItem.Inovar_Alunos });
            // With the setting stored but no RegistoAvaliacao on the types, there is still
            // nothing.
            Assert.Empty(ConsultaService.GetAvaliacaoAlunoComRegistoAvaliacao(1, Ano, fim));
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("UPDATE AtividadeExtraConfigTipo SET RegistoAvaliacao = true");
            var linha = ConsultaService.GetAtividadesParaRelatorioPeriodo(1, Ano, momento, "2.º P").Single();
            // The report row shows the description 'Bom' as the grade, labelled with the given
            // period name.
            Assert.Equal(("Teatro", "2.º P", "Bom"), (linha.Nome, linha.Periodo, linha.Nota));

            // The columns the report fills by name.
            var tabela = new DataTable();
            foreach (var c in new[] { "Disciplina", "SinteseDescritiva", "Avaliacao_Qualitativa", "F_Justificadas", "F_InJustificadas", "F_Total" })
                tabela.Columns.Add(c);
            // tabela is passed by ref, and GetAvaliacaoParaReports adds the Teatro row to it.
            ConsultaService.GetAvaliacaoParaReports(ref tabela, 1, Ano, momento, new DateTime(2025, 1, 6), fim, false);
            // The row holds the activity name, an empty synthesis, '--' for the grade and zero for
            // each absence count.
            Assert.Equal("Teatro||--|0|0|0", string.Join("|", tabela.Rows.Cast<DataRow>().Single().ItemArray));
        }
    }
}
