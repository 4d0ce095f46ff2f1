/*
 * Helpers for emailing a student's guardian and building the message text. GetEmailEE looks up the
 * guardian's address for a school year, and Enviar sends HTML mail using the app's SMTP
 * configuration. The two are independent, so a caller looks up the address first and then passes
 * it to Enviar. FormatHorario renders a schedule slot with Portuguese weekday names, and Html
 * escapes text before it goes into a message body.
 */
using InovarDal;
using InovarServices.AppServices.InovarApp;
using InovarServices.DALDTOs;
using InovarServices.DALFactory;
using InovarServices.Documentos;
using InovarServices.EMAIL;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using ServiceStack.Text.Json;
using galnevex.Services.AtividadesExtra.Models;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices.Besesa;
using System;
using System.Net;
using System.Net.Mail;

namespace galnevex.Services.AtividadesExtra.Services
{
    static class ConsultaEmailService
    {
        /// <summary>
        /// Returns null when no enrollment key is found for that year (zero or negative) or when no
        /// guardian record exists, so callers must check the result before sending.
        /// </summary>
        static string GetEmailEE(int idAluno, int anoLetivo)
        {
            var idMatricula = new InovarServices.EnsinoBasico.MatriculaService().GetPKMatricula(idAluno, anoLetivo);
            if (idMatricula <= 0)
                return null;

            var ee = new MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula, AppItem.InovarMaisEB);
            if (ee == null)
                return null;

            // Prefers the personal address and falls back to the institutional one only when the
            // personal one is empty or whitespace.
            return string.IsNullOrWhiteSpace(ee.Email) ? ee.EmailInstitucional : ee.Email;
        }

        /// <summary>
        /// The SMTP host, login, password, SSL flag and port all come from the app's mail
        /// configuration, and the port is converted to text for SendEmail.
        /// </summary>
        static void Enviar(string emailPara, string assunto, string mensagemHtml)
        {
            var configuracao = InovarAppHelper.GetConfigEmail(AppItem.InovarMaisEB);
            var emailEscola = InovarAppHelper.GetEmailEscola();

            var (emailFrom, emailResponder) = new EmailService().Get_EmailNomeAmigavel_EmailRespondPara();
            new EmailService().SendEmail(
                configuracao.SMTP,
                configuracao.LoginSMTP,
                configuracao.PasswSMTP,
                assunto,
                emailEscola,
                emailPara,
                mensagemHtml,
                configuracao.EnableSSL,
                configuracao.PortaSMTP.ToString(),
                emailFrom,
                emailResponder
            );
        }

        /// <summary>
        /// Example: DiaSemana 1 with 09:00 and 10:30 gives "Segunda-feira 09:00-10:30", since HH
        /// formats hours on a 24-hour clock.
        /// </summary>
        internal static string FormatHorario(AtividadeExtraConfigHorario h)
        {
            return string.Format("{0} {1:HH:mm}-{2:HH:mm}", GetDiaSemana(h.DiaSemana), h.HoraInicio, h.HoraFim);
        }

        /// <summary>
        /// Follows .NET's DayOfWeek numbering, where 0 is Sunday and 1 is Monday.
        /// </summary>
        static string GetDiaSemana(int diaSemana)
        {
            switch ((DayOfWeek)diaSemana)
            {
                case DayOfWeek.Monday: return "Segunda-feira";
                case DayOfWeek.Tuesday: return "Terça-feira";
                case DayOfWeek.Wednesday: return "Quarta-feira";
                case DayOfWeek.Thursday: return "Quinta-feira";
                case DayOfWeek.Friday: return "Sexta-feira";
                case DayOfWeek.Saturday: return "Sábado";
                case DayOfWeek.Sunday: return "Domingo";
                // Any value outside 0 to 6 yields an empty string, which leaves FormatHorario's
                // output starting with a space.
                default: return "";
            }
        }

        /// <summary>
        /// Null becomes an empty string, so the result is never null, and characters such as &lt;
        /// and &amp; are escaped.
        /// </summary>
        static string Html(string texto)
        {
            return WebUtility.HtmlEncode(texto ?? "");
        }
    }
}
