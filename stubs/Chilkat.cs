// Stand-in for Chilkat's mail classes (MailMan, Email, Imap), which are not served: the SMTP, POP3 and IMAP
// work is handed on to the served MailKit and MimeKit. Like Chilkat by default, server certificates are
// not verified. Only the members the product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Chilkat
{
    public class Email
    {
        private readonly BodyBuilder _body = new BodyBuilder();

        public Email() { Mime = new MimeMessage(); }
        internal Email(MimeMessage mime) { Mime = mime; }

        internal MimeMessage Mime { get; }
        public string LastErrorText { get; private set; }

        public string From
        {
            get => Mime.From.ToString();
            set { Mime.From.Clear(); if (MailboxAddress.TryParse(value ?? "", out MailboxAddress from)) Mime.From.Add(from); }
        }

        public string ReplyTo
        {
            get => Mime.ReplyTo.ToString();
            set { Mime.ReplyTo.Clear(); if (MailboxAddress.TryParse(value ?? "", out MailboxAddress replyTo)) Mime.ReplyTo.Add(replyTo); }
        }

        public string Subject { get => Mime.Subject; set => Mime.Subject = value; }
        public string Body { get => _body.TextBody; set => _body.TextBody = value; }
        /// <summary>Asks the recipient for a read receipt (Disposition-Notification-To: the From address).</summary>
        public bool ReturnReceipt { get; set; }

        public void SetHtmlBody(string html) => _body.HtmlBody = html;
        public void AddTo(string name, string address) => Mime.To.Add(new MailboxAddress(name, address));
        public void AddCC(string name, string address) => Mime.Cc.Add(new MailboxAddress(name, address));
        public void AddBcc(string name, string address) => Mime.Bcc.Add(new MailboxAddress(name, address));

        /// <summary>Returns the attachment's content type, or null (with LastErrorText) when the file can't be read.</summary>
        public string AddFileAttachment(string path)
        {
            try
            {
                return _body.Attachments.Add(path).ContentType.MimeType;
            }
            catch (Exception e)
            {
                LastErrorText = e.Message;
                return null;
            }
        }

        internal MimeMessage ToMime()
        {
            if (_body.TextBody != null || _body.HtmlBody != null || _body.Attachments.Count > 0)
                Mime.Body = _body.ToMessageBody();
            if (ReturnReceipt)
                Mime.Headers[HeaderId.DispositionNotificationTo] = Mime.From.ToString();
            return Mime;
        }
    }

    /// <summary>SMTP sending, and a POP3 session that stays open until Pop3EndSession.</summary>
    public class MailMan
    {
        private Pop3Client _pop;
        private SmtpClient _smtp;
        private IList<string> _uidls;

        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; } = 25;
        public string SmtpUsername { get; set; }
        public string SmtpPassword { get; set; }
        public bool StartTLS { get; set; }
        public bool SmtpSsl { get; set; }
        public string OAuth2AccessToken { get; set; }
        public string MailHost { get; set; }
        public int MailPort { get; set; } = 110;
        public string PopUsername { get; set; }
        public string PopPassword { get; set; }
        public bool PopSsl { get; set; }
        public string LastErrorText { get; private set; }

        /// <summary>
        /// True when the server accepted the mail; otherwise LastErrorText tells why. The SMTP connection stays
        /// open for the next mail until CloseSmtpConnection.
        /// </summary>
        public bool SendEmail(Email email)
        {
            try
            {
                if (_smtp == null || !_smtp.IsConnected)
                {
                    _smtp = new SmtpClient();
                    _smtp.ServerCertificateValidationCallback = (s, c, h, e) => true;
                    _smtp.Connect(SmtpHost, SmtpPort, SmtpSsl ? SecureSocketOptions.SslOnConnect : StartTLS ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
                    if (!string.IsNullOrEmpty(SmtpUsername) && _smtp.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                    {
                        if (!string.IsNullOrEmpty(OAuth2AccessToken))
                            _smtp.Authenticate(new SaslMechanismOAuth2(SmtpUsername, OAuth2AccessToken));
                        else
                            _smtp.Authenticate(new NetworkCredential(SmtpUsername, SmtpPassword));
                    }
                }
                _smtp.Send(email.ToMime());
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.Message;
                return false;
            }
        }

        public bool CloseSmtpConnection()
        {
            if (_smtp != null && _smtp.IsConnected)
                _smtp.Disconnect(true);
            return true;
        }

        private Pop3Client Pop
        {
            get
            {
                if (_pop == null)
                {
                    _pop = new Pop3Client { ServerCertificateValidationCallback = (s, c, h, e) => true };
                    _pop.Connect(MailHost, MailPort, PopSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
                    _pop.Authenticate(PopUsername, PopPassword);
                }
                return _pop;
            }
        }

        /// <summary>The session's UIDLs, listed once per session.</summary>
        private IList<string> Uidls => _uidls ?? (_uidls = Pop.GetMessageUids());

        public List<string> GetUidls() => Uidls.ToList();
        /// <summary>The message with that UIDL, or null (with LastErrorText) when the mailbox does not hold it.</summary>
        public Email FetchEmail(string uidl)
        {
            int index = Uidls.IndexOf(uidl);
            if (index < 0)
            {
                LastErrorText = "No message with UIDL " + uidl + " in the mailbox.";
                return null;
            }
            return new Email(Pop.GetMessage(index));
        }

        public void Pop3EndSession()
        {
            _pop?.Disconnect(true);
            _pop = null;
            _uidls = null;
        }
    }

    /// <summary>One IMAP session on one mailbox, opened read-only; messages are read without setting \Seen.</summary>
    public class Imap
    {
        private readonly ImapClient _client = new ImapClient { ServerCertificateValidationCallback = (s, c, h, e) => true };
        private IMailFolder _folder;

        public int Port { get; set; } = 143;
        public bool Ssl { get; set; }
        public string LastErrorText { get; private set; }

        public bool Connect(string host) => Try(() => _client.Connect(host, Port, Ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None));
        public bool Login(string user, string password) => Try(() => _client.Authenticate(user, password));
        public bool SelectMailbox(string name) => Try(() => (_folder = _client.GetFolder(name)).Open(FolderAccess.ReadOnly));

        /// <summary>The UIDs in a range such as "1:*".</summary>
        public List<string> Search(string uidRange)
        {
            UniqueIdRange.TryParse(uidRange, out UniqueIdRange range);
            return _folder.Search(range, MailKit.Search.SearchQuery.All).Select(u => u.Id.ToString()).ToList();
        }

        /// <summary>The message with that UID, or null (with LastErrorText) when the mailbox does not hold it.</summary>
        public Email FetchSingle(string uid)
        {
            try
            {
                return new Email(_folder.GetMessage(UniqueId.Parse(uid)));
            }
            catch (MessageNotFoundException e)
            {
                LastErrorText = e.Message;
                return null;
            }
        }
        public void Disconnect() => _client.Disconnect(true);

        private bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                LastErrorText = e.Message;
                return false;
            }
        }
    }
}
