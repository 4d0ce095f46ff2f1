/*
 * Turns activity data into PDF byte arrays. Each public report method loads students, enrolments,
 * schedules or attendance rows and shapes them into the row models of a Telerik report. It adds
 * one report per requested student, class or activity to a single ReportBook and exports that book
 * once at the end. GetLinha builds the per-enrolment timetable rows that the per-student and
 * per-class timetables both reuse, and GetDiaSemana supplies their weekday labels.
 * GetTurmasComAtividades builds on GetAlunosComAtividades, so both apply the same enrolment
 * filter. Where numbers and names come from HashProcessosENomesAlunos, an unknown ID falls back to
 * number 0 and an empty name.
 */
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using System;
using InovarMais.Core.Shared;
using galnevex.Services.AtividadesExtra.Models;
using System.Collections.Generic;
using System.Data;
using Relatorios.Alunos.AtividadesExtra;
using InovarServices;
using InovarServices.GLOBAL_;
using InovarServices.DALDTOs;
using galnevex.Services.Models;
using ServiceStack.OrmLite;
using Newtonsoft.Json;
using Telerik.Reporting;
using InovarServices.ReportsHelpers;
using System.Linq;
using InovarGlobal.GLOBAL_.BOL;
using InovarDal.DALENSINOBASICO;
using static InovarDal.IdentDataConnection;
using InovarServices.EnsinoBasico;
using InovarServices.API.Turmas;
using Dapper;
using SubSonic;
using System.Net.Sockets;
using UtilService = InovarServices.GLOBAL_.UtilService;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>
    /// Every member is static, and each call builds its own ReportBook, connections and helper
    /// objects, so calls share no state.
    /// </summary>
    public class ReportService
    {
      
        /// <summary>
        /// Produces one PorAluno page per ID in idsAluno, in list order, so a repeated ID yields a
        /// repeated page. Numbers and names for all IDs are fetched in one batch up front and
        /// handed to GetLinha, which reads them from that lookup instead of querying again.
        /// </summary>
        public static byte[] GetAlunoRelatorio(List<int> idsAluno, int anoLetivo)
        {
            var book = new ReportBook();
            var alunos = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(idsAluno);
            foreach (var id in idsAluno)
            {
                var linhas = GetLinha(id, anoLetivo, alunos);
                var alunoTuple = alunos.Try(id, Tuple.Create(0, ""));
                // A null class name is replaced by an empty string below, so the report field is
                // never null.
                var turmaAluno = InovarServices.GLOBAL_.AlunoTurmaService.GetTurmaAluno(id, anoLetivo);
                // Rows are sorted as text by GetLinha's first weekday label and then its first
                // start time. So "2.ª" to "6.ª" come before the lettered weekend labels, and times
                // compare correctly because HH:mm is zero-padded.
                var dados = new PorAlunoTurma
                {
                    Aluno = alunoTuple.Item2,
                    Numero = alunoTuple.Item1.ToString(),
                    Turma = turmaAluno.GetNomeTurmaComAno(" ") ?? "",
                    Linhas = linhas.OrderBy(x => x.Dia1).ThenBy(x => x.Hora1).ToList(),
                    AnoLetivo = anoLetivo.ToStringAnoLectivo()
                };
                var report = new PorAluno();
                report.SetToReport(dados);
                book.Reports.Add(report);
            }
            return book.Export(DownloadContentType.PDF);
        }

        /// <summary>
        /// Builds one PorTurma page per class from the GetLinha rows of every student in the class.
        /// Unlike the per-student report, rows are not re-sorted: they stay grouped by student in
        /// Processo order, and within a student they keep the order GetInscricoesAluno returns.
        /// </summary>
        public static byte[] GetTurmaRelatorio(List<TurmaSimplesModel> turmas, int anoLetivo)
        {
            var book = new ReportBook();
            foreach (var t in turmas)
            {
                // GetAlunosTurma sorts by name; this re-sort by Processo sets the student order on
                // the page. The result is a deferred LINQ query, so it is sorted again each time
                // it is enumerated below.
                var alunos = GetAlunosTurma(app: t.App, idTurma: t.IdTurma)
                    .OrderBy(x => x.Processo);
                var linhas = new List<PorAlunoTurma.Linha>();
                var turmaNome = InovarServices.API.Turmas.TurmaRegularService.TryGetNomeTurma(t.App, t.IdTurma);
                var ids = alunos.Select(x => x.IdAluno);
                // One batch lookup per class supplies the number and name that GetLinha copies
                // into every row of each student.
                var alunosNomes = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(ids);
                foreach (var aluno in alunos)
                    foreach (var item in GetLinha(aluno.IdAluno, anoLetivo, alunosNomes))
                        linhas.Add(item);

                var report = new PorTurma();
                report.SetToReport(dataSource: new PorAlunoTurma
                {
                     Turma = turmaNome,
                    Linhas = linhas,
                    AnoLetivo = anoLetivo.ToStringAnoLectivo()
                });

                book.Reports.Add(report);
            }
            return book.Export(DownloadContentType.PDF);
        }

        /// <summary>
        /// Lists, per class, each student's enrolments in activities whose type is flagged
        /// ApenasPercursos in the year's configuration, with one row per schedule slot of each such
        /// activity. Only enrolments with a DataInicio count, and a student without a qualifying
        /// enrolment contributes no row.
        /// </summary>
        public static byte[] GetTurmaACERelatorio(List<TurmaSimplesModel> turmas, int anoLetivo)
        {
            var book = new ReportBook();
            // Computed once for all classes: the type codes whose configuration entry has
            // ApenasPercursos set. Activities of any other type are dropped further down.
            var tiposPercursos = ConfiguracoesService.GetConfig(anoLetivo).Value.Tipos
                .Where(x => x.ApenasPercursos)
                .Select(x => x.Tipo).ToList();

            foreach (var t in turmas)
            {
                var alunos = GetAlunosTurma(app: t.App, idTurma: t.IdTurma)
                    .OrderBy(x => x.Processo);
                var linhas = new List<ACEPorTurma.Dados.Linha>();
                var turmaNome = InovarServices.API.Turmas.TurmaRegularService.TryGetNomeTurma(t.App, t.IdTurma);
                var idAlunos = alunos.Select(x => x.IdAluno).Distinct();
                using (var db = DBFactory.OpenDbConnection())
                {
                    // Loads the enrolments of the whole class in one query and indexes them by
                    // student. A lookup returns an empty sequence for a student with no enrolment,
                    // so the loop below simply skips that student.
                    var inscricoes = AlunosService.GetInscricoesAlunos(db, idAlunos, anoLetivo, x => x.DataInicio != null);
                    var ativGroup = inscricoes.ToLookup(x => x.IdAluno);
                    var idsAtivs = inscricoes.Select(x => x.IdAtividade).Distinct(); 
                    // Activities are fetched for all enrolled IDs and then filtered in memory to
                    // the flagged types. Grouping by Id and keeping the first entry leaves one
                    // activity per key for the dictionary.
                    var ativs = db.Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => Sql.In(x.Id, idsAtivs)).Where(x => tiposPercursos.Contains(x.Tipo)).GroupBy(x => x.Id )
                        .ToDictionary(x => x.Key, z => z.First()); 
                    // Schedule slots are indexed by activity, so an activity with no slot yields
                    // no row even when the student is enrolled in it.
                    var horarios = db.Select<InovarDal.IdentOrmModel.AtividadeExtraConfigHorario>(x => Sql.In(x.IdAtividade, idsAtivs)).ToLookup(x => x.IdAtividade);


                    foreach (var aluno in alunos)
                    {
                        // Number and name are looked up one student at a time here.
                        var alu = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(new List<int> { aluno.IdAluno })
                            .Try(aluno.IdAluno, Tuple.Create(0, ""));
                        foreach (var inscricao in ativGroup[aluno.IdAluno])
                        {

                            // Enrolments in activities removed by the type filter fail this lookup
                            // and are skipped.
                            if (ativs.TryGetValue(inscricao.IdAtividade, out InovarDal.IdentOrmModel.AtividadeExtra atividade))
                            {
                                foreach (var horario in horarios[inscricao.IdAtividade])
                                {

                                    // HoraInicio.Value requires every slot of a listed activity to
                                    // have a start time, which is written as zero-padded 24-hour
                                    // HH:mm.
                                    var linha = new ACEPorTurma.Dados.Linha
                                    {
                                        Numero = alu.Item1.ToString(),
                                        Aluno = alu.Item2,
                                        ACE = atividade.Nome,
                                        Horario = horario.HoraInicio.Value.ToString("HH:mm")
                                    };
                                    linhas.Add(linha);
                                }
                            }
                        }
                    }
                }
                var dados = new ACEPorTurma.Dados
                {
                    Turma = turmaNome,
                    Linhas = linhas,
                    AnoLetivo = anoLetivo.ToStringAnoLectivo()
                };

                var report = new ACEPorTurma();
                report.SetToReport(dados);
                book.Reports.Add(report);
            }
            return book.Export(DownloadContentType.PDF);
        }
        /// <summary>
        /// Builds one monthly attendance sheet per activity ID. Each distinct summary date in the
        /// month becomes a numbered day column, and each student returned by GetMatriculados gets a
        /// row. A cell holds "X" when the joined rows contain that student with IdTipoFalta equal
        /// to idTipoFaltaPresenca on that date.
        /// </summary>
        public static byte[] GetAlunosAtividadeRelatorio(List<int> idAtividade, int anoLetivo, int idMes)
        {
            var book = new ReportBook();
            // The month name follows the current thread culture. The school year anoLetivo runs
            // from September of anoLetivo to August of anoLetivo + 1, which gives the month's
            // calendar year. An idMes outside 1 to 12 makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            var mesNome = new DateTime(anoLetivo, idMes, 1).ToString("MMMM");

            int idTipoFaltaPresenca = (int)ETipoFalta.Anulada;

            var utilService = new UtilService();

            // The window is half-open, so the last day of the month is included at any time of
            // day. For idMes 12, AddMonths rolls fimMes over to January of the next year.
            DateTime inicioMes = new DateTime(idMes < 9 ? anoLetivo + 1 : anoLetivo, idMes, 1);
            DateTime fimMes = inicioMes.AddMonths(1);
            foreach (var idAtiv in idAtividade)
            {
                var linhas = new List<AlunosPorAtividade.Dados.Linha>();
                using (var db = DBFactory.OpenDbConnection())
                {
                    // Joins each activity's summaries with their per-student absence rows and
                    // keeps the date, student and absence type for summaries inside the month
                    // window. The SQL text is built here and run through SqlList into
                    // SumarioFaltaHelper rows.
                    var query = new JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta, InovarDal.IdentOrmModel.AtividadeExtraSumario>()
                            .LeftJoin<InovarDal.IdentOrmModel.AtividadeExtraSumario, InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>(s => s.Id, f => f.IdSumario)
                            .Select<InovarDal.IdentOrmModel.AtividadeExtraSumario>(x => x.Data)
                            .Select<InovarDal.IdentOrmModel.AtividadeExtraAlunoFalta>(x => new
                            {
                                x.IdAluno,
                                x.IdTipoFalta
                            })
                            .Where<InovarDal.IdentOrmModel.AtividadeExtraSumario>(x => x.IdAtividade == idAtiv)
                            .Where<InovarDal.IdentOrmModel.AtividadeExtraSumario>(x => x.Data >= inicioMes && x.Data < fimMes);
                    var sumarios = db.SqlList<SumarioFaltaHelper>(query.ToSql());

                    var atividade = AtividadeService.GetById(idAtiv).Value;

                    // Students are ordered by Processo, which is the row order of the sheet, and
                    // their count fills TotalAlunos.
                    var matriculados = AlunosService.GetMatriculados(atividade.Id, null)
                    .Value.OrderBy(x => x.Processo);

                    var sumariosMes = SumariosService.GetByAtividade(atividade.Id).Value.Where(x => x.Data.Year == inicioMes.Year && x.Data.Month == idMes).ToList();

                    // Rows are grouped by date, so a date with several students forms one group.
                    // The same ascending key order is used for the cells and for the headers
                    // below, which keeps each DiaN aligned with its CabecalhoDiaN.
                    var datasSumarios = sumarios.GroupBy(x => x.Data);

                    var alunosNomes = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(matriculados.Select(x => x.IdAluno));
                    foreach (var aluno in matriculados)
                    {
                        var alu = alunosNomes.Try(aluno.IdAluno, Tuple.Create(0, ""));

                        // Example: with summaries on days 4, 11 and 18 of the month, props gets
                        // Dia1, Dia2 and Dia3 in that order, each "X" or empty. The keys are then
                        // passed by name to SetValuesOfDictionaryTo together with linha.
                        var props = new Dictionary<string, object>();
                        int numeroDia = 1;

                        foreach (var data in datasSumarios.OrderBy(x => x.Key))
                        {
                            props["Dia" + numeroDia] = data.Any(x => x.IdAluno == aluno.IdAluno && x.IdTipoFalta == idTipoFaltaPresenca) ? "X" : "";
                            numeroDia += 1;
                        }

                        var linha = new AlunosPorAtividade.Dados.Linha
                        {
                            Numero = alu.Item1.ToString(),
                            Nome = alu.Item2,
                        };

                        utilService.SetValuesOfDictionaryTo(props, ref linha);

                        linhas.Add(linha);
                    }
                    // Each header is its date formatted as dd/MM, keyed CabecalhoDia1,
                    // CabecalhoDia2 and so on in the same date order as the cells, and copied onto
                    // dados by name.
                    var sumCab = new Dictionary<string, object>();
                    int i = 1;
                    foreach (var dataSumario in datasSumarios.OrderBy(x => x.Key))
                    {
                        sumCab["CabecalhoDia" + i] = dataSumario.Key.ToString("dd/MM");
                        i += 1;
                    }

                    // The schedule box lists every slot of the activity ordered by weekday number,
                    // as start and end times, so HoraInicio and HoraFim must both be set.
                    var horariosConfig = atividade.Horario.OrderBy(x => x.DiaSemana).ToList();

                    var horarios = new List<AlunosPorAtividade.Dados.Horario>();
                    foreach (var h in horariosConfig)
                    {
                        var horario = new AlunosPorAtividade.Dados.Horario
                        {
                            HoraInicio = h.HoraInicio.Value.ToString("HH:mm"),
                            HoraFim = h.HoraFim.Value.ToString("HH:mm")
                        };
                        horarios.Add(horario);
                    }

        
                    var alunosTotal = matriculados.Count();
                    var tecnicos = atividade.Tecnicos.Select(t => t.Nome).ToList();

                    var dados = new AlunosPorAtividade.Dados
                    {
                        Mes = mesNome,
                        TotalAlunos = alunosTotal.ToString(),
                        Tecnicos = tecnicos,
                        Horarios = horarios,
                        Linhas = linhas,
                        AnoLetivo = anoLetivo.ToStringAnoLectivo(),
                        NomeAtividade = atividade.Nome
                        
                    };

                    utilService.SetValuesOfDictionaryTo(sumCab, ref dados);

                    var report = new AlunosPorAtividade();

                    report.SetToReport(dados);
                    book.Reports.Add(report);
                }
            }
            return book.Export(DownloadContentType.PDF);
        }
        /// <summary>
        /// Builds one photo roster per activity, six students per table row, then reports the
        /// listed students through the optional SaveLogRGPD callback.
        /// </summary>
        public static byte[] GetRelacaoAlunosFotosRelatorio(List<int> idAtividade, int anoLetivo, Action<List<int>, List<string>, string> SaveLogRGPD = null)
        {
            var book = new ReportBook();
            // Loads the Configuracao row with Fk_Escola 1 once, before the loop. Only its
            // OrdenarPautasAlfabeticamente flag is used here, to choose between accent-insensitive
            // name order and Processo order in GetAlunosFotos.
            var configuracao = new Configuracao(Configuracao.Columns.Fk_Escola, 1);
            List<int> idsAlunos = new List<int>();

            foreach (var id in idAtividade)
            {
                var atividade = AtividadeService.GetById(id).Value;
                var alunos = AlunosService.GetMatriculados(id, null).Value;
                // The label is the year, a slash, and the two characters from index 2 of the
                // following year's text.
                string anoLetivoText = $"{anoLetivo}/{(anoLetivo + 1).ToString().SafeSubstring(2, 2)}";
                var dados = new AE005.Construtor
                {
                    IDRelatorio = "AE005",
                    Escola = new EscolaService().GetNomeEscolaPeloPK(1),
                    AnoLetivo = anoLetivoText,
                    Turma = atividade.Nome,
                };

                // idsAlunosAtividade holds only the students GetAlunosFotos actually placed on the
                // roster. They are collected across all activities, so a student on two rosters
                // appears twice.
                var tables = GetAlunosFotos(alunos, configuracao.OrdenarPautasAlfabeticamente, out List<int> idsAlunosAtividade);
                idsAlunos.AddRange(idsAlunosAtividade);

                // ToTypedList maps the DataTable columns onto AE005.Formula items. All six
                // situation flags are then set to "X" on every row, including on padded empty
                // positions.
                var source = tables.ToTypedList<AE005.Formula>();
                source.ForEach(x =>
                {
                    x.SituacaoAluno_1 = "X";
                    x.SituacaoAluno_2 = "X";
                    x.SituacaoAluno_3 = "X";
                    x.SituacaoAluno_4 = "X";
                    x.SituacaoAluno_5 = "X";
                    x.SituacaoAluno_6 = "X";
                });

                var report = new AE005(dados, false);
                report.AddSource(source);
                book.Reports.Add(report);

            }
            // Logging runs once, after every roster is built and before export, with the collected
            // IDs. When no callback is given, nothing is logged.
            SaveLogRGPD?.Invoke(idsAlunos, new List<string> { "Foto do aluno" }, "AE005 Relação de Alunos - Fotos (dados pessoais)");
            return book.Export(DownloadContentType.PDF);
        }

        /// <summary>
        /// Returns one AlunoModel per student with a DataInicio-set enrolment in an activity of
        /// anoLetivo, filled in with number, name and class. Students for whom GetTurmasAlunos
        /// returns no class are left out of the result.
        /// </summary>
        public static galnevex.Services.Responses.Result<List<AlunoModel>> GetAlunosComAtividades(int anoLetivo)
        {
            var alunosAtividadesLigadas = new List<AlunoModel>();
            using (var db = DBFactory.OpenDbConnection())
            {
                // SelectDistinct removes repeats, so a student enrolled in several activities of
                // the year is returned once.
                var query = new JoinSqlBuilder<InovarDal.IdentOrmModel.AtividadeExtraAluno, InovarDal.IdentOrmModel.AtividadeExtra>()
                  .Join<InovarDal.IdentOrmModel.AtividadeExtraAluno, InovarDal.IdentOrmModel.AtividadeExtra>(x => x.IdAtividade, y => y.Id)
                  .Select<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.IdAluno)
                  .Where<InovarDal.IdentOrmModel.AtividadeExtra>(y => y.AnoLetivo == anoLetivo)
                  .And<InovarDal.IdentOrmModel.AtividadeExtraAluno>(x => x.DataInicio != null)
                  .SelectDistinct();
                
                var alunosAtividades = db.SqlList<AlunoModel>(query.ToSql());

                // Numbers, names and classes are each fetched in one batch for all student IDs
                // rather than per student.
                var processosENomes = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(alunosAtividades.Select(x => x.IdAluno));

                var turmasAlunos = AlunoTurmaService.GetTurmasAlunos(alunosAtividades.Select(x => x.IdAluno), anoLetivo, false, false, false);

                foreach (var aluno in alunosAtividades)
                {

                    // An ID missing from the name lookup still produces an entry, with Processo 0
                    // and an empty name, as long as the student has a class.
                    var processoENome = processosENomes.Try(aluno.IdAluno, Tuple.Create(0, ""));

                    AlunoTurmaService.TurmaAluno turma = null;
                    if (turmasAlunos.ContainsKey(aluno.IdAluno))
                    {
                        turma = turmasAlunos[aluno.IdAluno];
                        var alunoTurma = new AlunoModel
                        {
                            IdAluno = aluno.IdAluno,
                            Processo = processoENome.Item1,
                            Nome = processoENome.Item2,
                            IdTurma = turma.IdTurma,
                            Ano = turma.AnoAluno,
                            Turma = turma.Turma,
                        };
                        alunosAtividadesLigadas.Add(alunoTurma);
                    }
                }
            }
            return galnevex.Services.Responses.Result<List<AlunoModel>>.FromOk(alunosAtividadesLigadas);
        }

        /// <summary>
        /// Collects the distinct classes of the students returned by GetAlunosComAtividades, each
        /// with its school name. The first TurmaAluno seen for an IdTurma is kept, and later ones
        /// with the same IdTurma are ignored.
        /// </summary>
        public static galnevex.Services.Responses.Result<List<TurmaModel>> GetTurmasComAtividades(int anoLetivo)
        {
            var turmaAtividades = new Dictionary<int, TurmaModel>();

            // Classes are fetched again here with the same flags, because TurmaModel needs
            // IdEscola, IdAno, Ano and Aplicacao from each TurmaAluno.
            var alunos = GetAlunosComAtividades(anoLetivo).Value.Select(x => x.IdAluno);

            var turmasAlunos = AlunoTurmaService.GetTurmasAlunos(alunos, anoLetivo, false, false, false).Values;

            // School names are resolved in one batch. The indexer below throws
            // KeyNotFoundException for a class whose IdEscola is not in this dictionary.
            var escolas = InovarServices.EnsinoBasico.UtilService.HashEscolaAgrupamento(turmasAlunos.Select(x => x.IdEscola)).ToDictionary(e => e.Key, e => e.Value.NomeEscola);

            foreach (var turma in turmasAlunos)
            {
                var turmaAtividade = new TurmaModel
                {
                    IdTurma = turma.IdTurma,
                    Turma = turma.Turma,
                    IdAno = turma.IdAno,
                    Ano = turma.Ano,
                    IdEscola = turma.IdEscola,
                    Escola = escolas[turma.IdEscola],
                    App = turma.Aplicacao,
                };
                if (!turmaAtividades.ContainsKey(turmaAtividade.IdTurma))
                {
                    turmaAtividades.Add(turmaAtividade.IdTurma, turmaAtividade);
                }
            }
            return galnevex.Services.Responses.Result<List<TurmaModel>>.FromOk(turmaAtividades.Values.ToList());
        }

        /// <summary>
        /// Builds one timetable row per DataInicio-set enrolment of the student in anoLetivo. Each
        /// row carries the activity's type name from the year's configuration, its first three
        /// schedule slots and at most five technicians. The method opens its own connection and
        /// makes further service calls for each enrolment.
        /// </summary>
        public static List<PorAlunoTurma.Linha> GetLinha(int idAluno, int anoLetivo, Dictionary<int, Tuple<int, string>> hashProcessoNome)
        {
            var linhas = new List<PorAlunoTurma.Linha>();
            var alunoTuple = hashProcessoNome.Try(idAluno, Tuple.Create(0, ""));
            var utilService = new UtilService();

            using (var db = DBFactory.OpenDbConnection())
            {
                var inscricoes = AlunosService.GetInscricoesAluno(db, idAluno, anoLetivo, x => x.DataInicio != null);
                foreach (var inscricao in inscricoes)
                {
                    var atividade = AtividadeService.GetById(inscricao.IdAtividade).Value;
                    var horarios = atividade.Horario.OrderBy(x => x.DiaSemana).ToList();
                    var tecnicos = atividade.Tecnicos;

                    // The configuration is read again for each enrolment, and a type with no
                    // matching entry gets an empty name instead of null.
                    var tipo = ConfiguracoesService.GetConfig(anoLetivo).Value.Tipos.Where(x => x.Tipo == atividade.Tipo)
                        .Select(x => x.Nome).FirstOrDefault() ?? "";

                    // Null start or end dates become empty strings; dates that are set are written
                    // as dd/MM/yyyy.
                    var linha = new PorAlunoTurma.Linha
                    {
                        Numero = alunoTuple.Item1.ToString(),
                        Nome = alunoTuple.Item2,
                        Atividade = atividade.Nome,
                        Tipo = tipo,
                        DataInicio = (inscricao.DataInicio?.ToString("dd/MM/yyyy") ?? ""),
                        DataTermo = (inscricao.DataFim?.ToString("dd/MM/yyyy") ?? ""),
                    };
                    var props = new Dictionary<string, object>();
                    int numeroDia = 1;
                    // Slots are sorted by DiaSemana, with Sunday numbered 0, and only the first
                    // three are kept. Example: an activity on Monday, Wednesday, Thursday and
                    // Friday fills Dia1 to Dia3 with "2.ª", "4.ª" and "5.ª" and their start times,
                    // and Friday is not shown.
                    foreach (var hora in horarios.Take(3))
                    {
                        props["Dia" + numeroDia] = GetDiaSemana(hora.DiaSemana);
                        props["Hora" + numeroDia] = hora.HoraInicio.Value.ToString("HH:mm");
                        numeroDia += 1;
                    }

                    utilService.SetValuesOfDictionaryTo(props, ref linha);

                    // Technicians fill the five TecnicoProfOrientador fields in list order. A
                    // sixth and any later ones are dropped, and unused fields are left unset.
                    if (tecnicos.Count > 0)
                        linha.TecnicoProfOrientador1 = tecnicos[0].Nome;
                    if (tecnicos.Count > 1)
                        linha.TecnicoProfOrientador2 = tecnicos[1].Nome;
                    if (tecnicos.Count > 2)
                        linha.TecnicoProfOrientador3 = tecnicos[2].Nome;
                    if (tecnicos.Count > 3)
                        linha.TecnicoProfOrientador4 = tecnicos[3].Nome;
                    if (tecnicos.Count > 4)
                        linha.TecnicoProfOrientador5 = tecnicos[4].Nome;

                    linhas.Add(linha);
                }
            }
            return linhas;
        }

        /// <summary>
        /// Maps a DayOfWeek number, 0 for Sunday through 6 for Saturday, to the short timetable
        /// label: Monday is "2.ª", Friday is "6.ª", and the weekend is "Sáb" and "Dom". Any other
        /// number returns an empty string.
        /// </summary>
        static string GetDiaSemana(int dia)
        {
            var nome = "";
            switch (dia)
            {
                case (int)DayOfWeek.Monday:
                    nome = "2.ª";
                    break;
                case (int)DayOfWeek.Tuesday:
                    nome = "3.ª";
                    break;
                case (int)DayOfWeek.Wednesday:
                    nome = "4.ª";
                    break;
                case (int)DayOfWeek.Thursday:
                    nome = "5.ª";
                    break;
                case (int)DayOfWeek.Friday:
                    nome = "6.ª";
                    break;
                case (int)DayOfWeek.Saturday:
                    nome = "Sáb";
                    break;
                case (int)DayOfWeek.Sunday:
                    nome = "Dom";
                    break;
            }
            return nome;
        }

        /// <summary>
        /// Lists the class's students whose enrolment state is among those from
        /// GetSituacoesMatriculado, mapped to DTOAlunoMatriculaSimples and sorted by name.
        /// </summary>
        static List<DTOAlunoMatriculaSimples> GetAlunosTurma(AppItem app, int idTurma)
        {
            var utilService = new UtilService();
            var status = utilService.GetSituacoesMatriculado();
            var alunosTurma = new TurmaServiceNovoLayout()
                .DaListaAlunosTurma(idTurma, status);
            return alunosTurma
                .OrderBy(x => x.NomeAluno)
                .Select(aluno => new DTOAlunoMatriculaSimples
                {
                    IdAluno = aluno.PK_Aluno,
                    Nome = aluno.NomeAluno,
                    NumeroOrdem = aluno.Ordem,
                    Processo = aluno.Processo,
                    IdMatricula = aluno.FK_Matricula
                })
                .ToList();
        }

        /// <summary>
        /// Lays out a roster as a DataTable with six students per row, holding number, photo and
        /// name columns for positions 1 to 6, and returns the IDs of the students placed in
        /// idsAlunos. A null or empty list returns a table with no columns and no rows.
        /// </summary>
        static DataTable GetAlunosFotos(List<AtividadeExtraAluno> alunos, bool ordemAlfabetica ,out List<int> idsAlunos)
        {
            idsAlunos = new List<int> {  };
            DataTable dtResult = new DataTable();
            if (alunos == null || !alunos.Any())
            {
                return dtResult;
            }
            var listAlunos = new List<DTOAlunoRelacaoTurma>();

            // Columns go in NumAluno, Foto, NomeAluno order for each position, and the object
            // arrays added further down must follow this same order.
            for (int i = 1; i <= 6; i++)
            {
                dtResult.Columns.Add($"NumAluno_{i}", typeof(int));
                dtResult.Columns.Add($"Foto_{i}", typeof(System.Drawing.Image));
                dtResult.Columns.Add($"NomeAluno_{i}", typeof(string));
            }

            dtResult.AcceptChanges();

            // Photos for all students are read in one SubSonic query filtered by Fk_Aluno.
            var dt = InovarDal.DALIMAGENS.DB.Select(InovarDal.DALIMAGENS.Imagem.Columns.Fk_Aluno, InovarDal.DALIMAGENS.Imagem.Columns.ImagemX)
                .From(InovarDal.DALIMAGENS.Imagem.Schema)
                .Where(InovarDal.DALIMAGENS.Imagem.Columns.Fk_Aluno)
                .In(alunos.Select(x => x.IdAluno))
                .ExecuteDataSet().Tables[0];

            // When a student has several image rows, each later row overwrites the earlier one, so
            // one photo per student remains. A null ImagemX gives a null photo.
            var dict = new Dictionary<int, byte[]>();
            foreach (DataRow item in dt.Rows)
            {
                dict[item.Try(InovarDal.DALIMAGENS.Imagem.Columns.Fk_Aluno, 0)]  = item.Try<byte[]>(InovarDal.DALIMAGENS.Imagem.Columns.ImagemX, null);
            }
            foreach (var x in alunos)
            {
                // Only enrolments without a DataFim appear on the roster and in idsAlunos.
                if (x.DataFim == null)
                {
                    var alunoRelacao = new DTOAlunoRelacaoTurma
                    {
                        Processo = x.Processo,
                        Foto = dict.ContainsKey(x.IdAluno) ? dict[x.IdAluno] : null,
                        Nome = x.Nome
                    };

                    listAlunos.Add(alunoRelacao);
                    idsAlunos.Add(x.IdAluno);
                }

            }

            if (ordemAlfabetica)
            {
                var utils = new UtilService();
                listAlunos =
                    listAlunos.OrderBy(x => utils.StripAccents(x.Nome)).ToList();
            }
            else
            {
                listAlunos = listAlunos.OrderBy(x => x.Processo).ToList();
            }

            // Walks the sorted list in blocks of six. For example, 8 students give two rows: the
            // second holds students 7 and 8 plus four padding slots with number 0, no photo and an
            // empty name.
            for (int inicio = 0; inicio <= listAlunos.Count - 1; inicio = inicio + 6)
            {
                var processos = new List<int>();
                var fotos = new List<System.Drawing.Image>();
                var nomes = new List<string>();

                for (int i = inicio; i <= inicio + 5; i++)
                {
                    if (i <= listAlunos.Count - 1)
                    {
                        var aluno = listAlunos[i];

                        // The entry's Nome is overwritten with the
                        // ReduzNomeEColocaPriLetraMaiuscula result, so the roster shows that
                        // output rather than the stored name.
                        var nomeArranjado = new UtilService()
                        .ReduzNomeEColocaPriLetraMaiuscula(aluno.Nome);

                        aluno.Nome = nomeArranjado;
                        processos.Add(aluno.Processo);

                        if (aluno.Foto == null)
                            fotos.Add(null);
                        else
                        {
                            // Photo bytes that ToImage throws on leave the slot without a picture
                            // instead of failing the whole report.
                            try
                            {
                                fotos.Add(aluno.Foto.ToImage());
                            }
                            catch 
                            {
                                fotos.Add(null);
                            }

                            
                        }

                        nomes.Add(aluno.Nome);
                    }
                    else
                    {
                        processos.Add(0);
                        fotos.Add(null);
                        nomes.Add("");
                    }
                }

                dtResult.Rows.Add(new object[] { processos[0], fotos[0], nomes[0], processos[1], fotos[1], nomes[1],
                processos[2], fotos[2], nomes[2],processos[3], fotos[3], nomes[3],
                processos[4], fotos[4], nomes[4],processos[5], fotos[5], nomes[5]});

            }
            // AcceptChanges marks the added rows as unchanged before the table is returned.
            dtResult.AcceptChanges();

            return dtResult;
        }

    }
}
