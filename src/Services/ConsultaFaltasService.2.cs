/*
 * Reads a student's absence records for a school year and summarises them. GetTotaisFaltas counts
 * every non-annulled absence and the unjustified ones among them. GetFaltasRelatorio turns each
 * unjustified absence in a date range into one report row.
 */
using galnevex.Services.AtividadesExtra.Models;
using InovarMais.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public class ConsultaFaltasService
    {
        public static TotalFaltas GetTotaisFaltas(int anoLetivo, int idAluno)
        {
            var result = new TotalFaltas();
            var list = FaltasService.GetDetalhesFaltas(idAluno, anoLetivo).Where(x => x.IdTipoFalta != (int)ETipoFalta.Anulada).ToList();
            // If the student has 5 records and 1 is annulled, with 2 unjustified, then Total is 4
            // and TotalFI is 2. With no remaining records, both totals keep the values of a new
            // TotalFaltas.
            if (!list.Any()) return result;

            result.Total = list.Count();
            result.TotalFI = list.Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).Count();
            return result;
        }

        public static List<FaltaAtivExtraRelatorio> GetFaltasRelatorio(int anoLetivo, int idAluno, DateTime inicio, DateTime fim)
        {
            var lst = new List<FaltaAtivExtraRelatorio>();
            var list = FaltasService.GetDetalhesFaltas(idAluno, anoLetivo, inicio:inicio, fim:fim).Where(x => x.IdTipoFalta == (int)ETipoFalta.Injustificada).ToList();
            if (!list.Any()) return lst;

            // Each record counts as a single absence, so Faltas is fixed at 1. The date becomes a
            // zero-padded day-month-year string, and the activity name is looked up per row
            // through AtividadeService.
            lst = list.Select(x => new FaltaAtivExtraRelatorio()
            {
                Data = x.Data.To_ddmmyyyy_ZeroPadded(),
                Disciplina = AtividadeService.GetNomeAtividade(x.IdAtividade),
                Hora = x.Tempo,
                Faltas = 1
            }).ToList();
            return lst;
        }
    }
}
