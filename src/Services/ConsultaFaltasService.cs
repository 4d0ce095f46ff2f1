/*
 * Turns a student's extracurricular absence records for one school year into view models: a flat
 * list with activity names and weekdays, two counts, per-activity sums by absence type, and a
 * report list for a date range. The first three methods drop records whose IdTipoFalta is 99,
 * while the report keeps only type 1. Activity names are fetched in one batched query by id into a
 * dictionary. GetAssiduidade starts from the student's enrollments instead of from absences, and
 * joins summed totals from SumariosService with per-activity detail rows. All methods are static
 * and share no state.
 */
using InovarDal;
using InovarMais.Core.Extensions;
using InovarServices.DTOConsultas;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ConsultaFaltasService
    {
        /// <summary>
        /// Yields one entry per kept detail record, in the order FaltasService returns them, or an
        /// empty list when none remain.
        /// </summary>
        public static List<FaltaAtivExtra> GetFaltas(int anoLetivo, int idAluno)
        {
            var retorno = new List<FaltaAtivExtra>();

            var faltasAluno = FaltasService
                .GetDetalhesFaltas(idAluno, anoLetivo: anoLetivo).Where(x => x.IdTipoFalta != (int)ETipoFalta.Anulada).ToList();

            if (!faltasAluno.Any()) return retorno;

            // Distinct ids let every activity name be loaded with a single query instead of one
            // per absence.
            var idsAtividades = faltasAluno.Select(x => x.IdAtividade).Distinct().ToList();

            var dadosAtividades = InovarDal.IdentDataConnection
                .Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => idsAtividades.Contains(x.Id))
                .ToDictionary(x => x.Id, x => x.Nome);

            foreach (var item in faltasAluno)
            {
                // An id with no matching activity row gives an empty name instead of a
                // KeyNotFoundException.
                var nomeAtv = dadosAtividades.ContainsKey(item.IdAtividade) ? dadosAtividades[item.IdAtividade] : "";

                var falta = new FaltaAtivExtra
                {
                    IdAtividade = item.IdAtividade,
                    Atividade = nomeAtv,
                    Data = item.Data,
                    Hora = item.Tempo,
                    IdTipoFalta = item.IdTipoFalta,
                    Tipo = ((TipoFalta)item.IdTipoFalta).ToString(),
                    DiaSemana = item.Data.WeekDayPortuguese(),
                    IdAtividadeProf = item.IdProfessor
                };

                retorno.Add(falta);
            }

            return retorno;
        }

        /// <summary>
        /// For records of types 1, 1, 2 and 99, Total is 3 and TotalFI is 2; with no kept records
        /// both stay 0.
        /// </summary>
        public static TotalFaltas GetTotaisFaltas(int anoLetivo, int idAluno)
        {
            var retorno = new TotalFaltas();

            var faltasAluno = FaltasService
                .GetDetalhesFaltas(idAluno, anoLetivo: anoLetivo).Where(x => x.IdTipoFalta != (int)ETipoFalta.Anulada).ToList();

            if (!faltasAluno.Any()) return retorno;

            retorno.Total = faltasAluno.Count();
            retorno.TotalFI = faltasAluno.Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).Count();

            return retorno;
        }

        /// <summary>
        /// Builds one row per enrollment record, so an enrolled activity with no absences still
        /// appears, with zero counts and an empty Faltas list.
        /// </summary>
        public static List<AtividadeExtraAssiduidade> GetAssiduidade(int anoLetivo, int idAluno)
        {
            var retorno = new List<AtividadeExtraAssiduidade>();

            using var db = InovarDal.IdentDataConnection.DBFactory.OpenDbConnection();

            var matriculasExtra = AlunosService.GetMatriculasAluno(db, idAluno, anoLetivo);

            if (!matriculasExtra.Any()) return retorno;

            var idsAtividades = matriculasExtra.Select(x => x.IdAtividade).Distinct().ToList();

            var dadosAtividades = InovarDal.IdentDataConnection
                .Select<InovarDal.IdentOrmModel.AtividadeExtra>(x => idsAtividades.Contains(x.Id))
                .ToDictionary(x => x.Id, x => x.Nome);

            var faltasAluno = SumariosService.GetFaltas(anoLetivo, idAluno);

            // Indexing a lookup with a missing key returns an empty sequence, so the Sum calls
            // below give 0 instead of throwing.
            var faltasGroup = faltasAluno.ToLookup(x => x.IdAtividade);

            foreach (var matricula in matriculasExtra)
            {
                var idAtividade = matricula.IdAtividade;
                var nomeAtv = dadosAtividades.ContainsKey(idAtividade) ? dadosAtividades[idAtividade] : "";

                // Runs one detail query per enrollment in the loop, filtered to that activity.
                var detalhesFaltasAluno = FaltasService.GetDetalhesFaltas(idAluno, anoLetivo, idAtividade);

                var faltas = faltasGroup[idAtividade];

                var assiduidade = new AtividadeExtraAssiduidade
                {
                    IdAtividade = idAtividade,
                    NomeAtividade = nomeAtv,
                    FI = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).Sum(x => x.Total),
                    FM = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Material).Sum(x => x.Total),
                    FJ = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Justificada).Sum(x => x.Total),
                    FD = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Disciplinar).Sum(x => x.Total),
                    FP = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.Pontualidade).Sum(x => x.Total),
                    TPC = faltas.Where(x => x.IdTipoFalta == (int)ETipoFalta.TPC).Sum(x => x.Total),
                    Faltas = detalhesFaltasAluno
                                .Where(x => x.IdTipoFalta != (int)ETipoFalta.Anulada)
                                .Select(z => new FaltaAtivExtra { Data = z.Data, Hora = z.Tempo, IdTipoFalta = z.IdTipoFalta }).ToList()
                };

                retorno.Add(assiduidade);
            }

            return retorno;
        }

        /// <summary>
        /// Passes the date range to FaltasService and keeps only type 1 records, so other absence
        /// types in the range are left out of the report.
        /// </summary>
        public static List<FaltaAtivExtraRelatorio> GetFaltasRelatorio(int anoLetivo, int idAluno, DateTime inicio, DateTime fim)
        {
            var retorno = new List<FaltaAtivExtraRelatorio>();

            var faltasAluno = FaltasService
                .GetDetalhesFaltas(idAluno, anoLetivo, inicio: inicio, fim: fim).Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).ToList();

            if (!faltasAluno.Any()) return retorno;

            retorno = faltasAluno.Select(x => new FaltaAtivExtraRelatorio
            {
                Data = x.Data.To_ddmmyyyy_ZeroPadded(),
                Disciplina = AtividadeService.GetNomeAtividade(x.IdAtividade),
                Hora = x.Tempo,
                Faltas = 1 // deve ser no maximo 1 pois representa o total de faltas
            }).ToList();

            return retorno;
        }
    }

    /// <summary>
    /// GetAssiduidade never sets Data, so it keeps DateTime's default value there.
    /// </summary>
    public class AtividadeExtraAssiduidade
    {
        public int IdAtividade { get; set; }
        public DateTime Data { get; set; }
        public string NomeAtividade { get; set; }
        public int FI { get; set; }
        public int FJ { get; set; }
        public int FM { get; set; }
        public int FD { get; set; }
        public int FP { get; set; }
        public int TPC { get; set; }
        public List<FaltaAtivExtra> Faltas { get; set; }
    }

    public class TotalFaltas
    {
        public int Total { get; set; }
        public int TotalFI { get; set; }
    }

    public class FaltaAtivExtra
    {
        public DateTime Data { get; set; }
        public string DiaSemana { get; set; }
        public string Atividade { get; set; }
        public int IdAtividade { get; set; }
        public string Hora { get; set; }
        public int IdTipoFalta { get; set; }
        public string Tipo { get; set; }
        public int IdAtividadeProf { get; set; }
    }

    /// <summary>
    /// Data holds the date as text from To_ddmmyyyy_ZeroPadded, and Hora passes through the
    /// record's Tempo value.
    /// </summary>
    public class FaltaAtivExtraRelatorio
    {
        public string Data { get; set; }
        public string Disciplina { get; set; }
        public int Faltas { get; set; }
        public string Hora { get; set; }
    }
}
