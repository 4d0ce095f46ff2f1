using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    /// <summary>Outcome of a date check, with the reason when it fails.</summary>
    public class ValidacaoData
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }

    public static class SumariosService
    {
        /// <summary>Absences of a lesson may be edited until minutos after it starts; 0 is no limit.</summary>
        public static ValidacaoData VerificaPodeEditar(DateTime inicioAula, int anoLetivo, int minutos)
        {
            bool ok = minutos <= 0 || DateTime.Now <= inicioAula.AddMinutes(minutos);
            return new ValidacaoData { IsValid = ok, Message = ok ? "" : "O prazo para marcar faltas terminou." };
        }

        /// <summary>A summary may be written (or, with edicao, edited) from dataMin to dataMax.</summary>
        public static ValidacaoData VerificaDataValidadeSumarioSimples(DateTime inicioAula, DateTime dataMin, DateTime dataMax, bool edicao)
        {
            var agora = DateTime.Now;
            var acao = edicao ? "editar" : "escrever";
            if (agora < dataMin)
                return new ValidacaoData { Message = $"Só pode {acao} o sumário a partir de {dataMin:dd-MM-yyyy HH:mm}." };
            if (agora > dataMax)
                return new ValidacaoData { Message = $"O prazo para {acao} o sumário terminou em {dataMax:dd-MM-yyyy HH:mm}." };
            return new ValidacaoData { IsValid = true, Message = "" };
        }
    }

    public class HorariosService
    {
        /// <summary>
        /// The window for the summary of a lesson: from minutosAntes (negative: before) and diasAntes
        /// school days around the lesson start, to minutosDepois and diasDepois after it. With the
        /// "dias letivos" flags, weekends and the given holidays are not counted as days.
        /// </summary>
        public void UpdateDatasMinMaxParaFazerSumario(ref DateTime dataMin, ref DateTime dataMax, DateTime inicioAula, int anoLetivo,
            int minutosAntes, int diasAntes, bool diasLetivosAntes, int minutosDepois, int diasDepois, bool diasLetivosDepois,
            Dictionary<DateTime, string> feriados)
        {
            dataMin = MoverDias(inicioAula.AddMinutes(minutosAntes), -Math.Abs(diasAntes), diasLetivosAntes, feriados);
            dataMax = MoverDias(inicioAula.AddMinutes(minutosDepois), Math.Abs(diasDepois), diasLetivosDepois, feriados);
        }

        private static DateTime MoverDias(DateTime data, int dias, bool soLetivos, Dictionary<DateTime, string> feriados)
        {
            int passo = Math.Sign(dias);
            for (int i = 0; i != dias;)
            {
                data = data.AddDays(passo);
                bool letivo = data.DayOfWeek != DayOfWeek.Saturday && data.DayOfWeek != DayOfWeek.Sunday
                    && (feriados == null || !feriados.ContainsKey(data.Date));
                if (!soLetivos || letivo) i += passo;
            }
            return data;
        }
    }
}

namespace InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias
{
    /// <summary>The teaching days of a school year: weekdays that are not stored holidays.</summary>
    public class Service
    {
        private readonly Dictionary<DateTime, string> feriados;

        public Service(int anoLetivo)
        {
            feriados = GLOBAL_.FeriadosService.DaFeriadosAnoLetivoGuardadosAsDictionary(anoLetivo);
        }

        public bool ListarSeEDataLectiva(DateTime data)
            => data.DayOfWeek != DayOfWeek.Saturday && data.DayOfWeek != DayOfWeek.Sunday && !feriados.ContainsKey(data.Date);
    }
}
