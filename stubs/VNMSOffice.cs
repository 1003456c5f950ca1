// Stand-in for the platform's Office library VNMSOffice: SMTP sending on .NET's System.Net.Mail, and the MAPI
// mailbox as a plain folder of .eml files (each file's name is its entry ID). Only the members the product calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using MimeKit;
using MqUtilsNET;

namespace VNMSOffice
{
    public class VNEmail
    {
        public string EntryID { get; set; }
        public string MessageID { get; set; }
        public DateTime Date { get; set; }
        public MailAddress From { get; private set; }
        public List<MailAddress> To { get; } = new List<MailAddress>();
        public string Subject { get; set; }
        public string Body { get; set; }

        public void AddTo(string name, string address) => To.Add(new MailAddress(address, name));
        public void SetFrom(string name, string address) => From = new MailAddress(address, name);
    }

    public class VNSmtpSender
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableSsl { get; set; }

        /// <summary>True when the server accepted the mail; a failure is logged.</summary>
        public bool Send(VNEmail email)
        {
            try
            {
                using (MailMessage message = new MailMessage { From = email.From, Subject = email.Subject, Body = email.Body })
                using (SmtpClient client = new SmtpClient(Host, Port) { EnableSsl = EnableSsl })
                {
                    email.To.ForEach(message.To.Add);
                    if (!string.IsNullOrEmpty(Username))
                        client.Credentials = new NetworkCredential(Username, Password, LoginDomain);
                    client.Send(message);
                }
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }
    }

    /// <summary>A MAPI message store folder: here a folder of .eml files.</summary>
    public class VNMapiMailbox
    {
        private readonly string _folder;
        public VNMapiMailbox(string folder) { _folder = folder; }

        public List<VNEmail> GetMessages() => Directory.GetFiles(_folder, "*.eml").OrderBy(f => f).Select(Read).ToList();

        private static VNEmail Read(string file)
        {
            MimeMessage mime = MimeMessage.Load(file);
            VNEmail email = new VNEmail { EntryID = Path.GetFileName(file), MessageID = mime.MessageId, Date = mime.Date.UtcDateTime, Subject = mime.Subject, Body = mime.TextBody ?? mime.HtmlBody };
            foreach (MailboxAddress from in mime.From.Mailboxes)
                email.SetFrom(from.Name, from.Address);
            foreach (MailboxAddress to in mime.To.Mailboxes)
                email.AddTo(to.Name, to.Address);
            return email;
        }
    }
}
