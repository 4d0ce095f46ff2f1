/*
 * Builds extracurricular-activity reports as exported Telerik report books, and lists the students
 * and classes that have activity enrollments in a school year. Each report method loops over its
 * input ids, fills one data object per item, adds one report per item to a single ReportBook and
 * exports it once at the end, so every call yields one file. GetLinha is shared by the per-student
 * and per-class reports and turns each started enrollment into one row. GetAlunosFotos packs
 * students six to a DataTable row for the photo roster. Student number and name lookups come from
 * a hash built once per batch and passed down.
 */
using InovarDal.DALENSINOBASICO;
using InovarDal.DALIMAGENS;
using InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarMais.Core.Common;
using InovarServices;
using InovarServices.API.Global;
using InovarServices.API.Turmas;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using Relatorios.Alunos.AtividadesExtra.AE005;
using ServiceStack.OrmLite;
using Telerik.Documents.Primitives;
using Telerik.Reporting;
using InovarMais.Core.Extensions.Data;
using galnevex.Services.Models;
using Formula = Relatorios.Alunos.AtividadesExtra.AE005.Formula;
using Signature = galnevex.Services.Models.Signature;
using UtilService = InovarServices.GLOBAL_.UtilService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using galnevex.Services.API.Signatures;
using galnevex.Services.Responses;
using Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade;
using Relatorios.Alunos.AtividadesExtra.PorAlunoTurma;
using Relatorios.Alunos.AtividadesExtra.PorTurma;
using Linha = Relatorios.Alunos.AtividadesExtra.PorAlunoTurma.Linha;

namespace galnevex.Services.AtividadesExtra.Services
{
  public class ReportService
  {
    /// <summary>
    /// Produces one PorAluno report per id in idsAluno, in input order, so a repeated id gives a
    /// repeated report. The number/name hash is built once for the whole list and shared with
    /// GetLinha rather than looked up per student.
    /// </summary>
    public static byte[] GetAlunoRelatorio(List<int> idsAluno, int anoLetivo)
    {
      var reportBook = new ReportBook();

      var hashProcessoNome = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(idsAluno);
      foreach (var idAluno in idsAluno)
      {
        var linha = GetLinha(idAluno, anoLetivo, hashProcessoNome);
        // A student missing from the hash falls back to number 0 and an empty name instead of
        // throwing.
        var alunoNome = hashProcessoNome.Try(idAluno, Tuple.Create<int, string>(0, ""));
        var turma = AlunoTurmaService.GetTurmaAluno(idAluno, anoLetivo);

        var dados = new PorAlunoTurma
        {
          Aluno = alunoNome.Item2,
          Numero = alunoNome.Item1.ToString(),
          Turma = turma.GetNomeTurmaComAno() ?? "",
          Linhas = linha.OrderBy(x => x.Dia1).ThenBy(x => x.Hora1).ToList(),
          AnoLetivo = anoLetivo.ToStringAnoLectivo()
        };
        var relAluno = new Relatorios.Alunos.AtividadesExtra.PorAlunoTurma.PorAluno();
        relAluno.SetToReport(dados);
        reportBook.Reports.Add(relAluno);
      }

      // Exporting after the loop merges all students' reports into one document.
      return reportBook.Export();
    }
    

    /// <summary>
    /// Produces one PorTurma report per class; the rows of all students are concatenated in
    /// process-number order. Each student's rows keep the order GetLinha returns and are not
    /// re-sorted by day here.
    /// </summary>
    public static byte[] GetTurmaRelatorio(List<TurmaSimplesModel> turmas, int anoLetivo)
    {
      var reportBook = new ReportBook();

      foreach (var turma in turmas)
      {
        var alunosTurma = GetAlunosTurma(turma.App, turma.IdTurma).OrderBy(x => x.Processo);
        var linhas = new List<Linha>();

        var turmaNome = TurmaRegularService.TryGetNomeTurma(turma.App, turma.IdTurma);
        // The hash is rebuilt per class from that class's students only.
        var hashProcessoNome = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(alunosTurma.Select(x => x.IdAluno));
        foreach (var aluno in alunosTurma)
        {
          var linha = GetLinha(aluno.IdAluno, anoLetivo, hashProcessoNome);
          foreach (var linhaAluno in linha)
          {
            linhas.Add(linhaAluno);
          }
        }

        // Only the class name is set at report level, because each row already carries the
        // student's number and name.
        var dados = new PorAlunoTurma
        {
          Turma = turmaNome,
          Linhas = linhas,
          AnoLetivo = anoLetivo.ToStringAnoLectivo()
        };
        var relTurma = new PorTurma();
        relTurma.SetToReport(dados);
        reportBook.Reports.Add(relTurma);
      }

      return reportBook.Export();
    }

    /// <summary>
    /// Builds a monthly grid per activity: one row per matriculated student, one column per date
    /// that has a summary in the month, marked "X" where that student has an absence of the chosen
    /// type.
    /// </summary>
    public static byte[] GetAlunosAtividadeRelatorio(List<int> idAtividade, int anoLetivo, int idMes)
    {
      var reportBook = new ReportBook();

      // The month name is formatted in the current culture; anoLetivo only supplies a valid year
      // for formatting.
      var mesNome = new DateTime(anoLetivo, idMes, 1).ToString("MMMM");
      var idTipoFaltaPresenca = (int)ETipoFalta.Anulada;
      var utilService = new UtilService();

      // The school year starts in September, so months 1–8 fall in the following calendar year:
      // anoLetivo 2023 with idMes 3 gives 1 March 2024, with idMes 10 gives 1 October 2023. fimMes
      // is the exclusive upper bound.
      var inicioMes = new DateTime(idMes < 9 ? anoLetivo + 1 : anoLetivo, idMes, 1);
      var fimMes = inicioMes.AddMonths(1);

      foreach (var idAtiv in idAtividade)
      {
        var linhas = new List<Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade.Dados.Linha>();

        using (var db = DBFactory.OpenDbConnection())
        {
          // Fetches, for this activity and month, each summary date together with the student and
          // absence type recorded on it.
          var que = new JoinSqlBuilder<AtividadeExtraAlunoFalta, AtividadeExtraSumario>();
          que = que
            .LeftJoin<AtividadeExtraSumario, AtividadeExtraAlunoFalta>(s => s.Id, f => f.IdSumario)
            .Select<AtividadeExtraSumario>(x => x.Data)
            .Select<AtividadeExtraAlunoFalta>(x => new { x.IdAluno, x.IdTipoFalta })
            .Where<AtividadeExtraSumario>(x => x.IdAtividade == idAtiv)
            .Where<AtividadeExtraSumario>(x => x.Data >= inicioMes && x.Data < fimMes);

          var faltasSumario = db.SqlList<SumarioFaltaHelper>(que.ToSql());

          var atividade = AtividadeService.GetById(idAtiv).Value;
          var alunos =
            AlunosService.GetMatriculados(atividade.Id).Value.OrderBy(x => x.Processo).ToList();
          var sumarios = SumariosService.GetByAtividade(atividade.Id).Value.Where(x => x.Data.Year == inicioMes.Year && x.Data.Month == idMes).ToList();
          // Each distinct summary date becomes one group; both the row cells and the header cells
          // below iterate these groups in ascending date order, so Dia{i} and CabecalhoDia{i}
          // refer to the same date.
          var faltasPorDia = faltasSumario.GroupBy(x => x.Data);

          var hashProcessoNome = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(alunos.Select(x => x.IdAluno));
          foreach (var aluno in alunos)
          {
            var alunoNome = hashProcessoNome.Try(aluno.IdAluno, Tuple.Create<int, string>(0, ""));

            var dicionarioValores = new Dictionary<string, object>();
            var i = 1;
            foreach (var dia in faltasPorDia.OrderBy(x => x.Key))
            {
              // A date is marked only if some record on it matches both this student and the
              // absence type from idTipoFaltaPresenca; every other date gets an empty string.
              dicionarioValores[$"Dia{i}"] = dia.Any(x => x.IdAluno == aluno.IdAluno && x.IdTipoFalta == idTipoFaltaPresenca) ? "X" : "";
              i++;
            }

            var linha = new Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade.Dados.Linha
            {
              Numero = alunoNome.Item1.ToString(),
              Nome = alunoNome.Item2
            };
            // Keys are Dia1, Dia2, … one per date, passed by ref together with the row object.
            utilService.SetValuesOfDictionaryTo(dicionarioValores, ref linha);

            linhas.Add(linha);
          }

          // HoraInicio and HoraFim are read with .Value, so every schedule entry must have both
          // hours; a null one throws.
          var bolHorarios = atividade.Horario.OrderBy(x => x.DiaSemana).ToList();

          var horarios = new List<Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade.Dados.Horario>();
          foreach (var horario in bolHorarios)
          {
            var horas = new Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade.Dados.Horario
            {
              HoraInicio = horario.HoraInicio.Value.ToString("HH:mm"),
              HoraFim = horario.HoraFim.Value.ToString("HH:mm")
            };
            horarios.Add(horas);
          }

          // The total counts every matriculated student, whether or not any date is marked.
          var totalAlunos = alunos.Count();
          var tecnicos = atividade.Tecnicos.Select(x => x.Nome).ToList();
          var dados = new Relatorios.Alunos.AtividadesExtra.AlunosPorAtividade.Dados
          {
            Mes = mesNome,
            TotalAlunos = totalAlunos.ToString(),
            Tecnicos = tecnicos,
            Horarios = horarios,
            Linhas = linhas,
            AnoLetivo = anoLetivo.ToStringAnoLectivo(),
            NomeAtividade = atividade.Nome
          };
          var dicionarioCabecalho = new Dictionary<string, object>();
          var numeroDia = 1;
          foreach (var dia in faltasPorDia.OrderBy(x => x.Key))
          {
            // Headers show day and month only, e.g. 5 March 2024 becomes "05/03".
            dicionarioCabecalho[$"CabecalhoDia{numeroDia}"] = dia.Key.ToString("dd/MM");
            numeroDia++;
          }
          utilService.SetValuesOfDictionaryTo(dicionarioCabecalho, ref dados);

          var relPorAtividade = new AlunosPorAtividade();
          relPorAtividade.SetToReport(dados);
          reportBook.Reports.Add(relPorAtividade);
        }
      }
      return reportBook.Export();
    }

    /// <summary>
    /// Builds one AE005 photo roster per activity using the configuration of school 1, collects the
    /// ids of all students actually listed across all activities, and after the loop passes them
    /// once to SaveLogRGPD, which may be null.
    /// </summary>
    public static byte[] GetRelacaoAlunosFotosRelatorio(List<int> idAtividade, int anoLetivo, Action<List<int>, List<string>, string> SaveLogRGPD)
    {
      var reportBook = new ReportBook();

      var configuracao = new Configuracao(Configuracao.Columns.Fk_Escola, 1);
      var idsAluno = new List<int>();

      foreach (var id in idAtividade)
      {
        var atividade = AtividadeService.GetById(id).Value;
        var alunos = AlunosService.GetMatriculados(id).Value;
        // Formats the school year as start year plus the last two digits of the next year, e.g.
        // 2023 gives "2023/24".
        var ano = $"{anoLetivo}/{(anoLetivo + 1).ToString().SafeSubstring(2, 2)}";
        var construtor = new Construtor
        {
          IDRelatorio = "AE005",
          Escola = new EscolaService().GetNomeEscolaPeloPK(1),
          AnoLetivo = ano,
          Turma = atividade.Nome
        };

        // Students with an end date are left out of both the table and idsAlunoAtividade, so only
        // listed students reach the log.
        var ds = GetAlunosFotos(alunos, configuracao.OrdenarPautasAlfabeticamente, out var idsAlunoAtividade);
        idsAluno.AddRange(idsAlunoAtividade);
        var dados = ds.ToTypedList<Formula>();

        // All six situation columns are set to "X" on every row, for filled and blank slots alike.
        dados.ForEach(x => {
          x.SituacaoAluno_1 = "X";
          x.SituacaoAluno_2 = "X";
          x.SituacaoAluno_3 = "X";
          x.SituacaoAluno_4 = "X";
          x.SituacaoAluno_5 = "X";
          x.SituacaoAluno_6 = "X";
        });

        var relAlunos = new AE005(construtor, false);
        relAlunos.AddSource(dados);
        reportBook.Reports.Add(relAlunos);
      }

      //Salvar log RGPD
      SaveLogRGPD?.Invoke(idsAluno, new List<string>() {"Foto do aluno"}, "AE005 Relação de Alunos - Fotos (dados pessoais)");
     
      return reportBook.Export();
    }

    /// <summary>
    /// Returns the distinct students enrolled, with a start date, in any activity of the given
    /// year. The SQL supplies only IdAluno; number and name come from the hash and the class data
    /// from the per-student class map.
    /// </summary>
    public static Result<List<AlunoModel>> GetAlunosComAtividades(int anoLetivo)
    {
      var listaAlunos = new List<AlunoModel>();
      using (var db = DBFactory.OpenDbConnection())
      {
        var que = new JoinSqlBuilder<AtividadeExtraAluno, AtividadeExtra>();
        que = que.Join<AtividadeExtraAluno, AtividadeExtra>(x => x.IdAtividade, y => y.Id);
        que = que.Select<AtividadeExtraAluno>(x => x.IdAluno);
        que = que.Where<AtividadeExtra>(y => y.AnoLetivo == anoLetivo);
        que = que.And<AtividadeExtraAluno>(x => x.DataInicio != null);
        que = que.SelectDistinct();

        var alunos = db.SqlList<AlunoModel>(que.ToSql());

        var hashProcessoNome = InovarServices.EnsinoBasico.UtilService.HashProcessosENomesAlunos(alunos.Select(x => x.IdAluno));
        var turmasAlunos = AlunoTurmaService.GetTurmasAlunos(alunos.Select(x => x.IdAluno), anoLetivo);

        foreach (var aluno in alunos)
        {
          var alunoNome = hashProcessoNome.Try(aluno.IdAluno, Tuple.Create<int, string>(0, ""));
          AlunoTurmaService.TurmaAluno turmaAluno = null;
          // Students with no class for that year are skipped, so the result can be shorter than
          // the query result.
          if (!turmasAlunos.ContainsKey(aluno.IdAluno)) continue;
          turmaAluno = turmasAlunos[aluno.IdAluno];

          var alunoModel = new AlunoModel
          {
            IdAluno = aluno.IdAluno,
            Processo = alunoNome.Item1,
            Nome = alunoNome.Item2,
            IdTurma = turmaAluno.IdTurma,
            Ano = turmaAluno.AnoAluno,
            Turma = turmaAluno.Turma
          };

          listaAlunos.Add(alunoModel);
        }
      }

      return Result<List<AlunoModel>>.FromOk(listaAlunos);
    }

    /// <summary>
    /// Derives the distinct classes of the students returned by GetAlunosComAtividades, keyed by
    /// IdTurma; the first student seen for a class supplies its data.
    /// </summary>
    public static Result<List<TurmaModel>> GetTurmasComAtividades(int anoLetivo)
    {
      var hashTurmasCompletas = new Dictionary<int, TurmaModel>();

      var alunos = GetAlunosComAtividades(anoLetivo).Value;
      var idsAlunos = alunos.Select(x => x.IdAluno);
      var alunosTurmas = AlunoTurmaService.GetTurmasAlunos(idsAlunos, anoLetivo).Values;

      var hashEscolas = InovarServices.EnsinoBasico.UtilService.HashEscolaAgrupamento(alunosTurmas.Select(x => x.IdEscola));
      var hashIdEscolaNome = hashEscolas.ToDictionary(e => e.Key, e => e.Value.NomeEscola);

      foreach (var alunoTurma in alunosTurmas)
      {
        var turma = new TurmaModel
        {
          IdTurma = alunoTurma.IdTurma,
          Turma = alunoTurma.Turma,
          IdAno = alunoTurma.IdAno,
          Ano = alunoTurma.Ano,
          IdEscola = alunoTurma.IdEscola,
          Escola = hashIdEscolaNome[alunoTurma.IdEscola],
          App = alunoTurma.Aplicacao
        };

        var idTurma = alunoTurma.IdTurma;
        if (!hashTurmasCompletas.ContainsKey(idTurma))
        {
          hashTurmasCompletas.Add(idTurma, turma);
        }
      }

      return Result<List<TurmaModel>>.FromOk(hashTurmasCompletas.Values.ToList());
    }

    /// <summary>
    /// Returns one row per enrollment of the student in the year that has a start date. Each row
    /// carries the activity, its type label, start and end dates, up to three schedule slots and up
    /// to five technicians.
    /// </summary>
    public static List<Relatorios.Alunos.AtividadesExtra.PorAlunoTurma.Linha> GetLinha(int idAluno, int anoLetivo, Dictionary<int, Tuple<int, string>> hashProcessoNome)
    {
      var linhas = new List<Relatorios.Alunos.AtividadesExtra.PorAlunoTurma.Linha>();
      var alunoNome = hashProcessoNome.Try(idAluno, Tuple.Create<int, string>(0, ""));
      var utilService = new UtilService();

      using (var db = DBFactory.OpenDbConnection())
      {
        var atividadesFiltradas = AlunosService.GetInscricoesAluno(db, idAluno, anoLetivo, x => x.DataInicio != null);
        foreach (var idAtiv in atividadesFiltradas)
        {
          var atividade = AtividadeService.GetById(idAtiv.IdAtividade).Value;
          var horario = atividade.Horario.OrderBy(x => x.DiaSemana).ToList();
          var tecnico = atividade.Tecnicos;
          // The year's configuration is loaded again for every enrollment, inside the loop.
          var configAE = ConfiguracoesService.GetConfig(anoLetivo).Value;
          var tipoAE = configAE.Tipos.Where(x => x.Tipo == atividade.Tipo).Select(x => x.Tipo).FirstOrDefault();

          var linha = new Relatorios.Alunos.AtividadesExtra.PorAlunoTurma.Linha()
          {
            Numero = alunoNome.Item1.ToString(),
            Nome = alunoNome.Item2,
            Atividade = atividade.Nome,
            Tipo = tipoAE == (int)AtividadeExtraTipo.Extracurricular ? "AEC" : "ACE",
            DataInicio = idAtiv.DataInicio?.ToString("dd/MM/yyyy") ?? "",
            DataTermo = idAtiv.DataFim?.ToString("dd/MM/yyyy") ?? ""
          };

          var valores = new Dictionary<string, object>();
          var i = 1;
          // Only the first three schedule entries by weekday are used; e.g. Monday at 10:00 gives
          // Dia1 "2.ª" and Hora1 "10:00", and a missing start hour gives a null Hora.
          foreach (var dia in horario.Take(3))
          {
            valores[$"Dia{i}"] = GetDiaSemana(dia.DiaSemana);
            valores[$"Hora{i}"] = dia.HoraInicio?.ToString("HH:mm");
            i++;
          }
          utilService.SetValuesOfDictionaryTo(valores, ref linha);

          // Technicians beyond the fifth do not appear on the row.
          if (tecnico.Count > 0) linha.TecnicoProfOrientador1 = tecnico[0].Nome;
          if (tecnico.Count > 1) linha.TecnicoProfOrientador2 = tecnico[1].Nome;
          if (tecnico.Count > 2) linha.TecnicoProfOrientador3 = tecnico[2].Nome;
          if (tecnico.Count > 3) linha.TecnicoProfOrientador4 = tecnico[3].Nome;
          if (tecnico.Count > 4) linha.TecnicoProfOrientador5 = tecnico[4].Nome;

          linhas.Add(linha);
        }
      }

      return linhas;
    }

    /// <summary>
    /// Maps .NET DayOfWeek numbers (Sunday 0 to Saturday 6) to Portuguese labels: weekdays as
    /// ordinals counted from Sunday, e.g. 1 (Monday) gives "2.ª". Values outside 0–6 give an empty
    /// string.
    /// </summary>
    private static string GetDiaSemana(int dia)
    {
      string diaNome = "";
      switch (dia)
      {
        case (int)DayOfWeek.Monday:
          diaNome = "2.ª";
          break;
        case (int)DayOfWeek.Tuesday:
          diaNome = "3.ª";
          break;
        case (int)DayOfWeek.Wednesday:
          diaNome = "4.ª";
          break;
        case (int)DayOfWeek.Thursday:
          diaNome = "5.ª";
          break;
        case (int)DayOfWeek.Friday:
          diaNome = "6.ª";
          break;
        case (int)DayOfWeek.Saturday:
          diaNome = "Sáb";
          break;
        case (int)DayOfWeek.Sunday:
          diaNome = "Dom";
          break;
      }
      return diaNome;
    }
    
    /// <summary>
    /// Lists the students of a class whose situation counts as matriculated, ordered by name and
    /// mapped to simple DTOs.
    /// </summary>
    private static List<DTOAlunoMatriculaSimples> GetAlunosTurma(AppItem app, int idTurma)
    {
      var situacoesMatriculados = new UtilService().GetSituacoesMatriculado();
      var service = new TurmaServiceNovoLayout();
      var alunos = service.DaListaAlunosTurma(idTurma, situacoesMatriculados).OrderBy(x => x.NomeAluno);
      return alunos.Select(a => new DTOAlunoMatriculaSimples
      {
        IdAluno = a.PK_Aluno,
        Nome = a.NomeAluno,
        NumeroOrdem = a.Ordem,
        Processo = a.Processo,
        IdMatricula = a.FK_Matricula
      }).ToList();
    }

    /// <summary>
    /// Builds the roster table with six student slots per row, each slot holding number, photo and
    /// name columns. Null or empty input returns a table with no columns; students with an end date
    /// are skipped, and idsAlunos receives exactly the students that are placed in the table.
    /// </summary>
    private static DataTable GetAlunosFotos(List<galnevex.Services.AtividadesExtra.Models.AtividadeExtraAluno> alunos, bool ordemAlfabetica, out List<int> idsAlunos)
    {
      idsAlunos = new List<int>();

      var tabela = new DataTable();

      if (alunos == null || !alunos.Any()) return tabela;

      var listaAlunos = new List<DTOAlunoRelacaoTurma>();

      for (var i = 1; i <= 6; i++)
      {
        tabela.Columns.Add("NumAluno_" + i, typeof(int));
        tabela.Columns.Add("Foto_" + i, typeof(Image));
        tabela.Columns.Add("NomeAluno_" + i, typeof(string));
      }

      tabela.AcceptChanges();

      var alunosAux = new DataTable();

      // All photos for the given students are read in one query.
      alunosAux = (InovarDal.DALIMAGENS.DB.Select(Imagem.Columns.Fk_Aluno, Imagem.Columns.ImagemX)
        .From(Imagem.Schema)
        .Where(Imagem.Columns.Fk_Aluno)
        .In(alunos.Select(x => x.IdAluno)))
        .ExecuteDataSet().Tables[0];


      var hashAlunosFotos = new Dictionary<int, byte[]>();
      foreach (DataRow item in alunosAux.Rows)
      {
        // If a student has several image rows, the last one read wins; a missing id reads as 0.
        hashAlunosFotos[item.Try(Imagem.Columns.Fk_Aluno, 0)] = item.Try(Imagem.Columns.ImagemX, (byte[])null);
      }

      foreach (var item in alunos)
      {
        if (item.DataFim != null) continue; //Verificar se aluno tem data fim preenchida e nao incluir nos dados do relatorio

        var dadosAlunoRelTurma = new DTOAlunoRelacaoTurma();

        dadosAlunoRelTurma.Processo = item.Processo;
        if (hashAlunosFotos.ContainsKey(item.IdAluno))
          dadosAlunoRelTurma.Foto = hashAlunosFotos[item.IdAluno];
        else
          dadosAlunoRelTurma.Foto = null;
        dadosAlunoRelTurma.Nome = item.Nome;
        listaAlunos.Add(dadosAlunoRelTurma);
        idsAlunos.Add(item.IdAluno);
      }

      //Ordenação dos alunos de forma alfabética
      if (ordemAlfabetica)
      {
        var utilService = new UtilService();
        // Accents are stripped only for the comparison, so accented names sort next to their
        // unaccented letters while the stored names keep their accents.
        listaAlunos = listaAlunos.OrderBy(x => utilService.StripAccents(x.Nome)).ToList();
      }
      else
        listaAlunos = listaAlunos.OrderBy(x => x.Processo).ToList();


      // Takes students in blocks of six: 14 students give skip 0, 6 and 12, so three rows, the
      // last with two students and four blank slots.
      for (int skip = 0; skip <= listaAlunos.Count - 1; skip += 6)
      {
        var processos = new List<int>();
        var fotos = new List<Image>();
        var nomes = new List<string>();

        for (int i = skip; i <= skip + 5; i++)
        {
          if (i <= listaAlunos.Count - 1)
          {
            var row = listaAlunos[i];

            //Verifica se o aluno tem mais que dois nomes e reduz mantendo a primeira letra do nome do meio
            var nome = new UtilService().ReduzNomeEColocaPriLetraMaiuscula(row.Nome);
            row.Nome = nome;

            processos.Add(row.Processo);

            if (row.Foto == null)
              fotos.Add(null);
            else
            {
              // Bytes that cannot be turned into an image leave that slot's photo blank instead of
              // failing the whole report.
              try
              {
                fotos.Add(row.Foto.ToImage());
              }
              catch
              {
                fotos.Add(null);
              }
            }

            nomes.Add(row.Nome);
          }
          else
          {
            // Blank slots get number 0, no photo and an empty name so every row has all eighteen
            // values.
            processos.Add(0);
            fotos.Add(null);
            nomes.Add("");
          }
        }

        // Values must follow the column creation order, slot by slot: number, photo, name.
        tabela.Rows.Add(processos[0], fotos[0], nomes[0], processos[1], fotos[1], nomes[1], processos[2], fotos[2], nomes[2], processos[3], fotos[3], nomes[3], processos[4], fotos[4],
          nomes[4], processos[5], fotos[5], nomes[5]);
      }

      tabela.AcceptChanges();

      return tabela;
    }

  }
}
