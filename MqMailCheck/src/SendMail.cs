/*
 * Sends the project's queued outgoing mail through Chilkat's MailMan. SMTP settings are loaded
 * from the database once, in the constructor. Each queued MqBaseMail becomes a Chilkat Email built
 * from its ';'-separated address and attachment fields. Its queue entry is deleted only when the
 * server accepts it; failed entries stay queued and their error text is logged.
 */
using Chilkat;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Linq;
using Email = Chilkat.Email;

namespace MqMailCheck
{
    public class SendMail
    {
        public SMTPSettings Settings { get; private set; }
        private readonly MqCensusSessionCore _session;
        public SendMail(MqCensusSessionCore session)
        {
            _session = session;
            Settings = new SMTPSettings();
            Settings.LoadFromDB(_session,true);
        }

        public void SendMails(VNProject project)
        {
            MqEventLog.LogInformation("starting send mail for "+project.Name, MqEventLog.EventLogLevel.Message);
            var mm = GetMailsSettings(Settings);
            // STARTTLS is forced on regardless of EnableTLS, and the log below masks the password
            // and the token.
            mm.StartTLS = true;
            MqEventLog.LogInformation("host:" + mm.SmtpHost + " port:"+ mm.SmtpPort + " tls:"+ mm.StartTLS+ " user:"+ mm.SmtpUsername + " password:"+ (string.IsNullOrEmpty(mm.SmtpPassword) ? "" : "***") +" AccessToken:"+ (string.IsNullOrEmpty(mm.OAuth2AccessToken) ? "" : "***"));
            var queue = new OutgoingMailQueue(project);
            var mails = queue.GetAll();
            MqEventLog.LogInformation("After Getting the list ");
            
            foreach (var mail in mails)
            {
                MqEventLog.LogInformation("Mail id " + mail.ID);
                var newEmail = CreateMail(mail);
                if (mm.SendEmail(newEmail))
                {
                    queue.Delete(mail.ID);
                }
                else
                {
                    MqEventLog.LogError("Mailman eror"+ mm.LastErrorText);

                }
            }
            // One connection is closed after the whole batch, and mails are sent in the order
            // GetAll returns them.
            mm.CloseSmtpConnection();
        }

        /// <summary>
        /// Sets either the OAuth2 token or the password, never both, and a non-empty token wins.
        /// For example, with token 'x' and password 'p', SmtpPassword is never assigned.
        /// </summary>
        private MailMan GetMailsSettings(SMTPSettings settings)
        {

            MqEventLog.LogInformation("Settings oauth2:" + (string.IsNullOrEmpty(settings.Oauth2) ? "" : "***"));
            var mm = new MailMan()
            {
                SmtpHost = settings.Host,
                SmtpUsername = settings.Username,
                SmtpPort = settings.Port,
                StartTLS = settings.EnableTLS,
                SmtpSsl = settings.EnableSsl,
            };

            if (!string.IsNullOrEmpty(settings.Oauth2))
            {
                mm.OAuth2AccessToken = settings.Oauth2;
            }
            else
            {
                mm.SmtpPassword = settings.Password;
            }

            return mm;
        }

        /// <summary>
        /// Mail flagged HTMLBody gets an HTML body, other mail a plain-text body; ReplyTo and the
        /// return-receipt request are copied last.
        /// </summary>
        private Email CreateMail(MqBaseMail mail)
        {
            Email newEmail = new Email
            {
                From = mail.From                
            };

            SetCC(newEmail, mail);

            newEmail.Subject = mail.Subject;
            if (mail.HTMLBody)
                newEmail.SetHtmlBody(mail.BodyText);
            else
                newEmail.Body = mail.BodyText;

            SetAttachments(newEmail, mail);
            
            SetRecipients(newEmail, mail);
            SetBCC(newEmail, mail);

            newEmail.ReplyTo = mail.ReplyTo;
            newEmail.ReturnReceipt = mail.RequireReceipt;
            return newEmail;
        }

        private  void SetBCC(Email newEmail, MqBaseMail mail)
        {
            if (!string.IsNullOrEmpty(mail.BCC))
            {
                // Each ';'-separated piece is parsed into a display name and an address. For
                // example, 'a@x;b@y' adds two BCC entries, and a trailing ';' also passes an empty
                // piece to Parse.
                var listOfBCC = mail.BCC.Split(';');
                foreach (var bcc in listOfBCC)
                {

                    string email = string.Empty;
                    string dispName = string.Empty;
                    MqUtilsNET.Email.Parse(bcc, ref dispName, ref email);
                    newEmail.AddBcc(dispName, email);

                }
            }
        }

        private  void SetRecipients(Email newEmail, MqBaseMail mail)
        {
            if (!string.IsNullOrEmpty(mail.Recipients))
            {
                // Uses the same splitting and parsing as SetBCC, adding To entries.
                var listOfrecipients = mail.Recipients.Split(';');
                foreach (var recipient in listOfrecipients)
                {

                    string email = string.Empty;
                    string dispName = string.Empty;
                    MqUtilsNET.Email.Parse(recipient, ref dispName, ref email);
                    newEmail.AddTo(dispName, email);

                }
            }
        }

        private  void SetCC(Email newEmail, MqBaseMail mail)
        {
            if (!string.IsNullOrEmpty(mail.CC))
            {
                // Uses the same splitting and parsing as SetBCC, adding CC entries.
                var listOfCCs = mail.CC.Split(';');
                foreach (var recipient in listOfCCs)
                {

                    string email = string.Empty;
                    string dispName = string.Empty;
                    MqUtilsNET.Email.Parse(recipient, ref dispName, ref email);
                    newEmail.AddCC(dispName, email);

                }
            }
        }

        private  void SetAttachments(Email newEmail, MqBaseMail mail)
        {
            // Split always yields at least one piece, so the Count check never stops the loop.
            // Empty pieces, such as the one after a trailing ';', are skipped, and every other
            // piece is attached as a file path.
            var attParts = mail.Attachments.Split(';').ToList<string>();
            if (attParts.Count > 0)
            {

                foreach (var attPart in attParts)
                {
                    if (!string.IsNullOrEmpty(attPart))
                    {
                        newEmail.AddFileAttachment(attPart);
                    }
                }
            }
        }
    }
}
