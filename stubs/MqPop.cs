// Stand-in for the platform's mail reading library MqPop: the e-mail as the service screens it, and the POP
// (and IMAP) fetching on the Chilkat stand-in. Only the members the product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Chilkat;
using MimeKit;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqPop
{
    public class MqEMail
    {
        public string UID { get; set; }
        public string MessageIDHeader { get; set; }
        /// <summary>The Date header, in UTC.</summary>
        public DateTime MessageDate { get; set; }
        public DateTime EmailUTCDate { get; set; }
        public string From { get; set; }
        /// <summary>The To and Cc addresses, separated by ';'.</summary>
        public string Recipients { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }

        internal static MqEMail FromMime(string uid, MimeMessage mime) => new MqEMail
        {
            UID = uid,
            MessageIDHeader = string.IsNullOrEmpty(mime.MessageId) ? "" : "<" + mime.MessageId + ">",
            MessageDate = mime.Date.UtcDateTime,
            EmailUTCDate = mime.Date.UtcDateTime,
            From = mime.From.Mailboxes.Select(m => m.Address).FirstOrDefault() ?? "",
            Recipients = string.Join(";", mime.To.Mailboxes.Concat(mime.Cc.Mailboxes).Select(m => m.Address)),
            Subject = mime.Subject ?? "",
            Body = mime.TextBody ?? mime.HtmlBody ?? "",
        };

        public override string ToString() =>
            "UID: " + UID + ", Message-ID: " + MessageIDHeader + ", Date: " + MessageDate.ToString("yyyy-MM-dd HH:mm:ss") +
            ", From: " + From + ", To: " + Recipients + ", Subject: " + Subject;
    }

    public class MqMessageReader
    {
        /// <summary>The UIDLs on the POP server that the integration has not seen yet.</summary>
        public List<string> GetMessages(MailMan mailMan, MqMailIntegration integration, VNProject project, MqCensusSessionCore session) =>
            integration.GetNewEmailUIDs(mailMan.GetUidls());
    }

    public class ChilkatHelper
    {
        private readonly MqMailIntegration _integration;
        private MailMan _mailMan;

        public ChilkatHelper(MqMailIntegration integration) { _integration = integration; }

        /// <summary>A mail manager set to the integration's POP server.</summary>
        public MailMan InitializeChilkatManager() => _mailMan = new MailMan
        {
            MailHost = _integration.Server,
            MailPort = _integration.Port,
            PopUsername = _integration.Username,
            PopPassword = _integration.Password,
            PopSsl = _integration.Ssl,
        };

        /// <summary>
        /// Fetches each UID through imap when one is given, else over POP. headersOnly leaves the bodies out;
        /// endSession closes the POP or IMAP session afterwards. In Debug mode each e-mail is logged. A message that the
        /// mailbox no longer holds is logged and left out.
        /// </summary>
        public List<MqEMail> GetEmailsFromUIDs(List<string> uids, bool headersOnly, bool endSession, Imap imap, MailIntegrationParameters integrParams)
        {
            List<MqEMail> mails = new List<MqEMail>();
            foreach (string uid in uids)
            {
                Chilkat.Email fetched = imap != null ? imap.FetchSingle(uid) : _mailMan.FetchEmail(uid);
                if (fetched == null)
                {
                    MqEventLog.LogError("E-mail " + uid + " not fetched: " + (imap != null ? imap.LastErrorText : _mailMan.LastErrorText));
                    continue;
                }
                MqEMail mail = MqEMail.FromMime(uid, fetched.Mime);
                if (headersOnly)
                    mail.Body = "";
                if (integrParams != null && integrParams.Debug)
                    MqEventLog.LogInformation("Fetched " + mail);
                mails.Add(mail);
            }
            if (endSession)
            {
                if (imap != null)
                    imap.Disconnect();
                else
                    _mailMan.Pop3EndSession();
            }
            return mails;
        }
    }
}
