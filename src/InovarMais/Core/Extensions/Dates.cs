/*
 * Formats dates for Portuguese-language output: weekday names by table lookup and a fixed
 * day/month/year pattern.
 */
using System;
using System.Globalization;

namespace InovarMais.Core.Extensions
{
    public static class DateExtensions
    {
        /// <summary>
        /// Ordered from Sunday to match DayOfWeek's values 0 to 6, so Monday (1) gives
        /// Segunda-feira.
        /// </summary>
        private static readonly string[] Dias = { "Domingo", "Segunda-feira", "Terça-feira", "Quarta-feira", "Quinta-feira", "Sexta-feira", "Sábado" };

        /// <summary>The weekday's Portuguese name, e.g. "Segunda-feira".</summary>
        public static string WeekDayPortuguese(this DateTime date) => Dias[(int)date.DayOfWeek];

        /// <summary>The date as dd/MM/yyyy.</summary>
        public static string To_ddmmyyyy_ZeroPadded(this DateTime date) => date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
    }
}
