using System;
using System.Collections.Generic;
using Chilkat;
using MqPop;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    /// <summary>
    /// Fetches the messages of the integration's IMAP mailbox that it has not seen yet and passes them to the
    /// processor with timestamp logic on. Messages are read without changing their flags on the server.
    /// </summary>
    class IMAPClient
    {
        private MailIntegrationParameters _integrParams = null;
        private MqMailIntegration _integration = null;

        public IMAPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
        }

        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {
                Imap imap = Connect();
                List<string> lstUIDs = _integration.GetNewEmailUIDs(imap.Search("1:*"));
                List<MqEMail> lstMails = new ChilkatHelper(_integration).GetEmailsFromUIDs(lstUIDs, false, true, imap, _integrParams);
                mailboxProcessor.ProcessEmails(lstMails, true, true);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        internal List<MqEMail> GetEmailsFromUIDs(List<string> uids)
        {
            return new ChilkatHelper(_integration).GetEmailsFromUIDs(uids, false, true, Connect(), _integrParams);
        }

        /// <summary>
        /// Logs the headers of the messages with UIDs fromUID to toUID ("*" for the last one). Nothing is
        /// processed or marked.
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            try
            {
                Imap imap = Connect();
                List<string> lstUIDs = imap.Search(fromUID + ":" + toUID);
                MqEventLog.LogInformation("Found " + lstUIDs.Count + " e-mail(s) with UIDs " + fromUID + " to " + toUID + " in mailbox " + _integration.Mailbox);
                foreach (MqEMail email in new ChilkatHelper(_integration).GetEmailsFromUIDs(lstUIDs, true, true, imap, _integrParams))
                    MqEventLog.LogInformation(email.ToString());
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        private Imap Connect()
        {
            Imap imap = new Imap { Port = _integration.Port, Ssl = _integration.Ssl };
            if (!imap.Connect(_integration.Server) || !imap.Login(_integration.Username, _integration.Password) || !imap.SelectMailbox(_integration.Mailbox))
                throw new MqException("IMAP mailbox " + _integration.Mailbox + " of " + _integration.EMailAddress + ": " + imap.LastErrorText);
            return imap;
        }
    }
}
