/*
 * Two public entry points each find the guardian's address through GetEmailEE, look up activity
 * and time-slot names, build an HTML list with every name encoded by Html, and pass it to Enviar.
 * Enviar reads the school's SMTP settings, sends, turns a send exception into the result text and
 * passes that result to RegistarEnvio. Both entry points swallow every exception, so a failure
 * never reaches the caller. They also return silently when there is nothing to report or no usable
 * address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Linq;
using galnevex.Services.AtividadesExtra.Models;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.AppServices.InovarApp;
using InovarServices.EMAIL;
using InovarServices.GLOBAL_;
using ServiceStack.OrmLite;

using static ServiceStack.OrmLite.Sql;
using System.Net.Mail;
using AtividadeExtraConfigHorario = InovarDal.IdentOrmModel.AtividadeExtraConfigHorario;
using AtividadeExtraPercurso = InovarDal.IdentOrmModel.AtividadeExtraPercurso;

namespace galnevex.Services.AtividadesExtra.Services
{
    internal static class ConsultaEmailService
    {
        /// <summary>
        /// Tag stored with each log entry to identify where the e-mail came from.
        /// </summary>
        const string EnviadoDe = "AtividadesExtraConsulta";

        /// <summary>
        /// Sends one e-mail covering additions and removals. The idsInscritos are treated as
        /// activity ids, while idsInscricoesRemovidas are enrolment ids that are converted to
        /// activity ids before they are named.
        /// </summary>
        public static void EnviarConfirmacaoAtividades(int idAluno, int anoLetivo, List<int> idsInscritos, List<int> idsInscricoesRemovidas, List<AtividadeExtraHorarioEscolha> horariosEscolhidos)
        {
            try
            {
                // When both lists are null or empty, no database or mail work is done.
                if ((idsInscritos == null || !idsInscritos.Any()) && (idsInscricoesRemovidas == null || !idsInscricoesRemovidas.Any()))
                    return;

                var email = GetEmailEE(idAluno, anoLetivo);

                if (string.IsNullOrWhiteSpace(email))
                    return;

                // Removed enrolments must become activity ids so that both lists can share one
                // name lookup.
                var idsRemovidosAtiv = AlunosService.GetIdsAtividades(idsInscricoesRemovidas);

                // A single lookup covers added and removed activities, and Distinct drops an id
                // that appears in both.
                var hashAtivs = AtividadeService.HashNomeAtividades(
                    (idsInscritos ?? new List<int>()).Concat(idsRemovidosAtiv).Distinct().ToList());

                // Distinct slot ids, so the query fetches each slot once.
                var idsHorarios = (horariosEscolhidos ?? new List<AtividadeExtraHorarioEscolha>())
                    .Select(x => x.IdHorario).Distinct().ToList();

                var hashHorarios = new Dictionary<int, string>();

                using (var dbRO = DBFactory.OpenDbConnection())
                {
                    // No slots chosen means no query, and the map stays empty.
                    if (idsHorarios.Any())
                    {
                        // Maps each slot id to text such as "Segunda-feira 14:30-16:00".
                        hashHorarios = dbRO.Select<AtividadeExtraConfigHorario>(x => In(x.Id, idsHorarios))
                            .ToDictionary(x => x.Id, x => FormatHorario(x));
                    }
                }

                var sb = new StringBuilder();

                sb.Append("<p>Foram registadas as seguintes alterações às inscrições em Atividades Extra:</p>");

                if (idsInscritos != null && idsInscritos.Any())
                {
                    sb.Append("<p><strong>Inscrições efetuadas:</strong></p><ul>");

                    foreach (var idAtiv in idsInscritos)
                    {
                        // An id missing from the lookup gives an empty list item rather than an
                        // exception.
                        var nomeAtiv = Html(hashAtivs.Try(idAtiv, ""));

                        // Only the first chosen slot for an activity is shown. An activity with no
                        // chosen slot gets no time suffix.
                        var idHorario = horariosEscolhidos?.FirstOrDefault(x => x.IdAtividade == idAtiv)?.IdHorario;

                        var descHorario = idHorario.HasValue ? hashHorarios.Try(idHorario.Value, "") : "";

                        sb.Append("<li>").Append(nomeAtiv);

                        if (!string.IsNullOrWhiteSpace(descHorario))
                            sb.Append(" - ").Append(descHorario);

                        sb.Append("</li>");
                    }

                    sb.Append("</ul>");
                }

                if (idsRemovidosAtiv != null && idsRemovidosAtiv.Any())
                {
                    sb.Append("<p><strong>Inscrições removidas:</strong></p><ul>");

                    foreach (var idAtiv in idsRemovidosAtiv)
                    {
                        sb.Append("<li>").Append(Html(hashAtivs.Try(idAtiv, ""))).Append("</li>");
                    }

                    sb.Append("</ul>");
                }

                Enviar(email, "Confirmação de inscrição em Atividades Extra", sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// The ids are track-activity row ids, not activity ids. The track, and so the school year
        /// used to find the guardian, is taken from the first row returned.
        /// </summary>
        public static void EnviarConfirmacaoPercurso(int idAluno, List<int> idsAtividadesPercurso)
        {
            try
            {
                if (idsAtividadesPercurso == null || !idsAtividadesPercurso.Any())
                    return;

                List<AtividadeExtraPercursoAtividade> ativsPercurso;
                AtividadeExtraPercurso percurso;

                using (var dbRO = DBFactory.OpenDbConnection())
                {
                    ativsPercurso = dbRO.Select<AtividadeExtraPercursoAtividade>(x => In(x.Id, idsAtividadesPercurso));

                    // None of the ids exist, so there is nothing to confirm.
                    if (!ativsPercurso.Any())
                        return;

                    var idPercurso = ativsPercurso.First().IdPercurso;

                    percurso = dbRO.GetByIdParam<AtividadeExtraPercurso>(idPercurso);
                }

                if (percurso == null)
                    return;

                var email = GetEmailEE(idAluno, percurso.AnoLetivo);

                if (string.IsNullOrWhiteSpace(email))
                    return;

                var idPerc = percurso.Id;
                var hashPercursos = PercursosService.HashNomePercursos(new List<int>() { idPerc });
                var nomePerc = hashPercursos.Try(idPerc, "");

                // An activity linked by several rows is listed once.
                var idsAtiv = ativsPercurso.Select(x => x.IdAtividade).Distinct().ToList();
                var hashAtivs = AtividadeService.HashNomeAtividades(idsAtiv);

                var sb = new StringBuilder();

                sb.Append("<p>Foi confirmada a inscrição no percurso <strong>").Append(Html(nomePerc)).Append("</strong>, nas seguintes atividades:</p><ul>");

                foreach (var idAtiv in idsAtiv)
                {
                    sb.Append("<li>").Append(Html(hashAtivs.Try(idAtiv, ""))).Append("</li>");
                }

                sb.Append("</ul>");

                Enviar(email, "Confirmação de inscrição em Percurso de Atividades Extra", sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null when the student has no enrolment for that year or no guardian record.
        /// Otherwise it prefers the personal address and falls back to the institutional one when
        /// the personal one is blank. That fallback may itself be blank, which is why callers check
        /// again.
        /// </summary>
        static string GetEmailEE(int idAluno, int anoLetivo)
        {
            var idMatricula = new InovarServices.EnsinoBasico.MatriculaService().GetPKMatricula(idAluno, anoLetivo);

            if (idMatricula <= 0)
                return null;

            var ee = new InovarServices.GLOBAL_.MatriculaService().DaDadosEncarregadoEducacaoPelaMatricula(idMatricula, AppItem.INOVAR_EB);

            if (ee == null)
                return null;

            return string.IsNullOrWhiteSpace(ee.Email) ? ee.EmailInstitucional : ee.Email;
        }

        /// <summary>
        /// A SendEmail exception becomes the result text, so that attempt is still logged.
        /// Exceptions while reading the configuration happen before the try, reach the caller's
        /// catch, and are not logged.
        /// </summary>
        static void Enviar(string emailPara, string assunto, string mensagemHtml)
        {
            var configEmail = InovarAppHelper.GetConfigEmail(AppItem.INOVAR_EB);

            var emailEscola = InovarAppHelper.GetEmailEscola();

            var remetente = new EmailService().Get_EmailNomeAmigavel_EmailRespondPara();

            string resultado;

            try
            {
                resultado = new EmailService().SendEmail(configEmail.SMTP, configEmail.LoginSMTP, configEmail.PasswSMTP, assunto, emailEscola, emailPara, mensagemHtml, configEmail.EnableSSL, configEmail.PortaSMTP.ToString(), remetente.Item1, remetente.Item2, null);
            }
            catch (Exception ex)
            {
                // An empty exception message is replaced by a generic text, so a failed attempt is
                // not logged with a blank result.
                resultado = string.IsNullOrWhiteSpace(ex.Message) ? "Erro ao enviar o email." : ex.Message;
            }

            RegistarEnvio(emailEscola, emailPara, assunto, mensagemHtml, resultado);
        }

        /// <summary>
        /// Failures of the logging call itself are swallowed, so logging cannot undo a send that
        /// already happened.
        /// </summary>
        static void RegistarEnvio(string emailDe, string emailPara, string assunto, string mensagemHtml, string resultado)
        {
            try
            {
                new EmailLogService().saveEmailLog(
                    emailDe,
                    "",
                    new List<MailAddress>(),
                    new List<string>() { emailPara },
                    new List<string>(),
                    new List<string>(),
                    assunto,
                    mensagemHtml,
                    resultado ?? "",
                    EnviadoDe,
                    0,
                    "",
                    "Consulta",
                    "");
            }
            catch { }
        }

        /// <summary>
        /// Example: DiaSemana 1 with 09:00 to 10:30 gives "Segunda-feira 09:00-10:30".
        /// </summary>
        internal static string FormatHorario(AtividadeExtraConfigHorario h)
        {
            return string.Format("{0} {1:HH:mm}-{2:HH:mm}",
                GetDiaSemana(h.DiaSemana),
                h.HoraInicio,
                h.HoraFim);
        }

        /// <summary>
        /// Numbering follows System.DayOfWeek, so 0 is Sunday and 1 is Monday. A value outside 0 to
        /// 6 gives an empty string, which leaves the formatted slot starting with a space before
        /// the times.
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
            }
            return "";
        }

        /// <summary>
        /// Null becomes empty, and encoding stops names that contain &lt; or &amp; from breaking
        /// the HTML body.
        /// </summary>
        static string Html(string texto)
        {
            return WebUtility.HtmlEncode(texto ?? "");
        }
    }
}
