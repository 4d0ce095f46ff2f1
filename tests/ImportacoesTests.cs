/*
 * Tests importing the previous year's activities and pathways into the year after Ano. The
 * constructor creates Música and Xadrez with two pathways in Ano. It also writes raw rows for a
 * DESPORTO pathway already in the new year and an empty Livre pathway in Ano. Importar renders the
 * pathways offered for import as one string, so each test can compare the whole offer in a single
 * assertion.
 */
using System.Linq;
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using Xunit;
using static InovarDal.IdentDataConnection;

namespace galnevex.Services.AtividadesExtra.Tests
{
    /// <summary>Copying last year's activities and pathways into the next school year.</summary>
    public class ImportacoesTests : DbTest
    {
        private const int Novo = Ano + 1;
        private readonly int musica, xadrez;

        public ImportacoesTests()
        {
            SeedEscola();
            musica = AtividadesTests.NovaAtividade("Música", 10, 1);
            xadrez = AtividadesTests.NovaAtividade("Xadrez", 10, 1);
            // Artes has Música mandatory and Xadrez optional; Desporto has Xadrez only.
            Percurso("Artes", musica, xadrez);
            Percurso("Desporto", xadrez);
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO AtividadeExtraPercurso (AnoLetivo, Nome, IdAno) VALUES (@Novo, 'DESPORTO', 5), (@Ano, 'Livre', 5)", new { Novo, Ano });
        }

        /// <summary>
        /// The first activity listed is made mandatory and the rest optional.
        /// </summary>
        private static void Percurso(string nome, params int[] atividades)
            => Assert.True(PercursosService.Save(new AtividadeExtraPercurso
            {
                AnoLetivo = Ano, Nome = nome, IdAno = 5, MaxInscricoes = 5,
                Atividades = atividades.Select((a, i) => new AtividadesPercurso { Id = a, Obrigatoria = i == 0 }).ToList()
            }, "u", "ip").Ok);

        private static string Importar() => string.Join("; ", ImportacoesService.GetPercursosImportar(Novo).Value
            .OrderBy(p => p.Nome).Select(p => $"{p.Nome} {p.Valido} [{string.Join(",", p.AtividadesemFalta)}]"));

        [Fact]
        public void An_imported_activity_keeps_its_slots_and_years_and_takes_the_chosen_teachers()
        {
            // Desporto is left out of the offer while DESPORTO exists in the new year; Artes is
            // invalid while its activities are missing there, and Livre, with none, is valid.
            Assert.Equal("Artes False [Música,Xadrez]; Livre True []", Importar());
            // An empty activity list is refused, unlike the empty pathway list in the next test.
            Assert.False(ImportacoesService.ImportarAtividadesAnoAnterior(new(), "u", "ip").Ok);

            var pedido = new AtividadeToImport { AnoLetivo = Novo, IdAtividade = musica, Tecnicos = new() { new AtividadeExtraTecnico { IdProfessor = 2 } } };
            Assert.True(ImportacoesService.ImportarAtividadesAnoAnterior(new() { pedido }, "u", "ip").Ok);

            var nova = AtividadeService.GetById(AtividadeService.GetAtividades(Novo, false).Value.Single().Id).Value;
            // The copy keeps the name, 10 places, slot weekday 3 and year 5, but takes teacher 2
            // from the request while the source keeps teacher 1.
            Assert.Equal(("Música", 10, 3), (nova.Nome, nova.MaxInscricoes, nova.Horario.Single().DiaSemana));
            Assert.Equal(5, nova.Anos.Single().IdAno);
            Assert.Equal(2, nova.Tecnicos.Single().IdProfessor);
            Assert.Equal(1, AtividadeService.GetById(musica).Value.Tecnicos.Single().IdProfessor);
            // Música now exists in the new year, so only Xadrez is still missing for Artes.
            Assert.Equal("Artes False [Xadrez]; Livre True []", Importar());
        }

        [Fact]
        public void An_imported_pathway_links_only_the_activities_already_in_the_new_year()
        {
            Assert.True(ImportacoesService.ImportarPercursosAnoAnterior(new(), "u", "ip").Ok);
            Assert.True(ImportacoesService.ImportarAtividadesAnoAnterior(new() { new AtividadeToImport { AnoLetivo = Novo, IdAtividade = musica } }, "u", "ip").Ok);

            var pedido = ImportacoesService.GetPercursosImportar(Novo).Value;
            // Each offered pathway is given the target year before it is sent.
            pedido.ForEach(p => p.AnoLetivo = Novo);
            Assert.True(ImportacoesService.ImportarPercursosAnoAnterior(pedido, "u", "ip").Ok);

            var novos = PercursosService.GetPercursos(Novo).Value;
            Assert.Equal(new[] { "Artes", "DESPORTO", "Livre" }, novos.Select(p => p.Nome).OrderBy(x => x));
            var artes = PercursosService.GetById(novos.Single(p => p.Nome == "Artes").IdPercurso).Value;
            // Xadrez was never imported, so Artes links only Música, still mandatory.
            Assert.Equal((5, "Música", true), (artes.IdAno, artes.Atividades.Single().Nome, artes.Atividades.Single().Obrigatoria));
            // Nothing is left to import, so the rendered offer is empty.
            Assert.Equal("", Importar());
        }
    }
}
