/*
 * Fetches every message in the integration's MAPI mailbox and turns the selected ones into MqEMail
 * records. ProcessIncomingEmails asks the integration which entry IDs are new and converts only
 * those. GetEmailsFromUIDs converts the IDs the caller names. Both read the whole mailbox again
 * through VNMapiMailbox and share ToMqEMails for the mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MqPop;
using MqRulesNET;
using MqUtilsNET;
using VNMSOffice;

namespace MqMailCheck
{
    /// <summary>
    /// Reads the messages of the integration's MAPI mailbox that it has not seen yet. The entry ID is the
    /// message's UID.
    /// </summary>
    class MAPIClient
    {
        private MailIntegrationParameters _integrParams = null;
        private MqMailIntegration _integration = null;

        public MAPIClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;
        }

        /// <summary>An exception is logged and gives an empty list.</summary>
        internal List<MqEMail> ProcessIncomingEmails()
        {
            try
            {
                List<VNEmail> messages = new VNMapiMailbox(_integration.Mailbox).GetMessages();
                return ToMqEMails(messages, _integration.GetNewEmailUIDs(messages.Select(m => m.EntryID)));
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
                return new List<MqEMail>();
            }
        }

        internal List<MqEMail> GetEmailsFromUIDs(List<string> uids)
        {
            // Unlike ProcessIncomingEmails, a failure here is not caught and reaches the caller.
            return ToMqEMails(new VNMapiMailbox(_integration.Mailbox).GetMessages(), uids);
        }

        private static List<MqEMail> ToMqEMails(List<VNEmail> messages, List<string> uids)
        {
            // The output keeps the mailbox's order, not the order of uids, and an ID that is not
            // in the mailbox yields nothing. A Message-ID "abc@host" becomes "<abc@host>", and two
            // To addresses "a@x" and "b@y" join as "a@x;b@y".
            return messages.Where(m => uids.Contains(m.EntryID)).Select(m => new MqEMail
            {
                UID = m.EntryID,
                MessageIDHeader = string.IsNullOrEmpty(m.MessageID) ? "" : "<" + m.MessageID + ">",
                MessageDate = m.Date,
                EmailUTCDate = m.Date,
                From = m.From?.Address ?? "",
                Recipients = string.Join(";", m.To.Select(t => t.Address)),
                Subject = m.Subject ?? "",
                Body = m.Body ?? "",
            }).ToList();
        }
    }
}
