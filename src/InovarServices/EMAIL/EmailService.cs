/*
 * Sends the school's HTML mail over SMTP and records messages in table EmailLog. The sender name
 * and reply-to address come from the INOVAR_EB ConfigEmail row through InovarAppHelper. SendEmail
 * takes every server setting as an argument and writes no log itself. saveEmailLog writes one row
 * per call on its own connection.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using Dapper;
using InovarMais.Core.Shared;
using InovarServices.AppServices.InovarApp;
using static InovarDal.IdentDataConnection;

namespace InovarServices.EMAIL
{
    public class EmailService
    {
        /// <summary>The sender's display name and the reply-to address of the school's mail.</summary>
        public Tuple<string, string> Get_EmailNomeAmigavel_EmailRespondPara()
        {
            // With no INOVAR_EB row, both values of the tuple are null.
            var config = InovarAppHelper.GetConfigEmail(AppItem.INOVAR_EB);
            return Tuple.Create(config.NomeAmigavel, config.EmailRespondPara);
        }

        /// <summary>Sends an HTML message through the given SMTP server; returns the result text.</summary>
        public string SendEmail(string smtp, string login, string password, string assunto, string de, string para, string mensagemHtml,
            bool enableSsl, string porta, string nomeAmigavel, string respondPara, List<Attachment> anexos)
        {
            // Message and client are disposed when the using ends, and disposing the message also
            // disposes the attachments added to it; int.Parse throws on a port that is not a
            // number, e.g. "", before anything is sent.
            using (var message = new MailMessage(new MailAddress(de, nomeAmigavel), new MailAddress(para)))
            using (var client = new SmtpClient(smtp, int.Parse(porta)))
            {
                message.Subject = assunto;
                message.Body = mensagemHtml;
                message.IsBodyHtml = true;
                if (!string.IsNullOrWhiteSpace(respondPara)) message.ReplyToList.Add(respondPara);
                // A null attachment list is treated as no attachments.
                foreach (var anexo in anexos ?? new List<Attachment>()) message.Attachments.Add(anexo);
                client.EnableSsl = enableSsl;
                // Without a login, no credentials are set on the client.
                if (!string.IsNullOrEmpty(login)) client.Credentials = new NetworkCredential(login, password);
                // Send throws on failure, so "Enviado" is returned only when this call completes
                // without an exception.
                client.Send(message);
            }
            return "Enviado";
        }
    }

    public class EmailLogService
    {
        /// <summary>Records a sent (or failed) message in table EmailLog.</summary>
        public void saveEmailLog(string emailDe, string nomeDe, List<MailAddress> cc, List<string> para, List<string> bcc, List<string> anexos,
            string assunto, string mensagem, string resultado, string enviadoDe, int idRegisto, string tipoRegisto, string aplicacao, string utilizador)
        {
            // Stores sender, recipients, subject, body, result, origin and application; para is
            // joined with semicolons, e.g. [a, b] gives "a;b", a null para makes string.Join
            // throw, and Data is the local time of the machine running the code.
            using (var db = DBFactory.OpenDbConnection())
                db.Execute("INSERT INTO EmailLog (EmailDe, Para, Assunto, Mensagem, Resultado, EnviadoDe, Aplicacao, Data) VALUES (@emailDe, @para, @assunto, @mensagem, @resultado, @enviadoDe, @aplicacao, @data)",
                    new { emailDe, para = string.Join(";", para), assunto, mensagem, resultado, enviadoDe, aplicacao, data = DateTime.Now });
        }
    }
}
