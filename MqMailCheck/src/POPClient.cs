/*
 * Pulls waiting POP mail and passes it to a MailboxProcessor. ProcessIncomingEmails builds a
 * Chilkat MailMan through ChilkatHelper, has MqMessageReader list the message IDs with it, and
 * turns those IDs into MqEMail objects that go to ProcessEmails with history kept.
 * GetEmailsFromUIDs uses a fresh helper to fetch given UIDs for the processor's retry pass.
 */
using Chilkat;
using MqCenCore;
using MqPop;
using System;
using System.Collections.Generic;
using MqRulesNET;
using static MqCenCore.ConfigurationItemManager;
using MqUtilsNET;

namespace MqMailCheck
{
    /// <summary>
    /// Fetches messages over POP through Chilkat and passes them to the processor with timestamp
    /// logic on.
    /// </summary>
    class POPClient
    {
        #region Properties

        private MailIntegrationParameters _integrParams = null;
        private MqMailIntegration _integration = null;
        private MqCensusSessionCore _session = null;
         
        #endregion

        public POPClient(MqMailIntegration integration, MailIntegrationParameters integrParams)
        {
            _integration = integration;
            _integrParams = integrParams;

            // Dereferences the integration's Project, so a null Project throws here.
            _session = _integration.Project.Session;
        }


        internal void ProcessIncomingEmails(MailboxProcessor mailboxProcessor)
        {
            try
            {   
                MqMessageReader msgReader = new MqMessageReader();

                ChilkatHelper chilkatHelper = new ChilkatHelper(_integration);
                MailMan mailMan = chilkatHelper.InitializeChilkatManager();
                
                // The IDs are listed with the MailMan set up just above.
                List<string> lstMsgIDs = msgReader.GetMessages(mailMan, _integration, _integration.Project, _integration.Project.Session );
                List<MqEMail> lstMails = chilkatHelper.GetEmailsFromUIDs(lstMsgIDs, false, true, null, _integrParams);

                // A null list means nothing is processed in this run. An exception is logged and
                // ends only this mailbox's POP pass.
                if (lstMails != null)
                    mailboxProcessor.ProcessEmails(lstMails, true, true);
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        internal List<MqEMail> GetEmailsFromUIDs(List<string> uids)
        {
            // Unlike ProcessIncomingEmails, nothing here catches exceptions, so they reach the
            // caller.
            ChilkatHelper chilkatHelper = new ChilkatHelper(_integration);
            chilkatHelper.InitializeChilkatManager();
            return chilkatHelper.GetEmailsFromUIDs(uids, false, true, null, _integrParams);
        }

    }
}
