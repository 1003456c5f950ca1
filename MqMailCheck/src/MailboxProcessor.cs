/*
 * Runs one mail-integration pass for a single project mailbox. It picks POP, IMAP or MAPI from the
 * configured port, lets the matching client read new mail, then re-fetches each UID the
 * integration lists as unprocessed and feeds it through the same per-email path. Each email must
 * pass duplicate, timestamp and sender/recipient checks before it reaches the integration's
 * ProcessMail. Unless debug mode is on, its UID is then marked processed or failed. A separate
 * entry point sends a test message over SMTP, using one of two senders chosen by a project
 * setting.
 */
using MqRulesNET;
using System;
using MqUtilsNET;
using MqCenCore;
using MqPop;
using static MqCenCore.ConfigurationItemManager;
using System.Collections.Generic;
using VNMSOffice;
using Chilkat;
using VNDBUtils;
using Email = Chilkat.Email;

namespace MqMailCheck
{
    public class MailboxProcessor
    {
        /// <summary>
        /// The values are 1, 2 and 3 in declared order, and the name is what the start-of-run log
        /// prints.
        /// </summary>
        public enum EmailProtocol { POP = 1, IMAP, MAPI };


        /// <summary>
        /// These are set once in the constructor and passed to every client this class creates, so
        /// all clients of one processor share the same objects.
        /// </summary>
        private MqMailIntegration _mailIntegration = null;
        private VNProject _project = null;
        private MailIntegrationParameters _integrParams = null;

        public const int CONNECTION_TIMEOUT_DEFAULT = 15;
        public const int READ_TIMEOUT_DEFAULT = 15;

        /// <summary>
        /// TestOutgoing sends to this address when the caller passes a null or empty recipient.
        /// </summary>
        public const string TEST_EMAIL_ADDRESS = "support@mailcheck.example";

        public MailboxProcessor(MqMailIntegration integration, VNProject project, MailIntegrationParameters integrParams)
        {
            _mailIntegration = integration;
            // The parameters are also stored on the integration, so the integration and the
            // clients, which receive both objects, work from one parameter object.
            _mailIntegration.IntegrationParameters = integrParams;

            _project = project;
            _integrParams = integrParams;
        }

        public void ProcessIncoming()
        {
            try
            {
                // The port decides the protocol: 993 or 143 keep IMAP, any other port becomes POP,
                // and 7830 is then changed to MAPI. For example, 995 gives POP and 7830 gives
                // MAPI.
                EmailProtocol incomingEmailProtocol = EmailProtocol.IMAP;

                if ((_mailIntegration.Port != 993) && (_mailIntegration.Port != 143))
                    incomingEmailProtocol = EmailProtocol.POP;

                if (_mailIntegration.Port == 7830)
                    incomingEmailProtocol = EmailProtocol.MAPI;

                MqEventLog.LogInformation("Running E-mail Integration process for e-mail [" + _mailIntegration.EMailAddress + "], which is part of project [" +
                    _project.Name + "]. Using:" + incomingEmailProtocol.ToString() + " Using the port:" + _mailIntegration.Port);

                // Unprocessed UIDs are retried only after this normal read, using the same
                // protocol.
                ProcessIncoming(incomingEmailProtocol);

                var unprocessedEmails = _mailIntegration.GetUnprocessedEmails();
                var messageNumber = 1;
                if (unprocessedEmails.Count > 0)
                {
                    MqEventLog.LogInformation("Integrating '" + unprocessedEmails.Count +
                        "' e-mail(s) that were marked as 'unprocessed' by the Integrity process.");
                    // Each UID is fetched on its own by a freshly built client and passed on with
                    // the timestamp check off and per-email history kept, so a message older than
                    // the integration timestamp is not skipped.
                    foreach (string uid in unprocessedEmails)
                    {
                        MqEventLog.LogInformation("Processing message " + messageNumber + " of " + unprocessedEmails.Count + " with UID '" + uid +
                            "'. (ProcessIntegration - Integrating e-mails marked as unprocessed)");
                        messageNumber++;
                        ProcessEmails(GetEmailsFromUIDs(incomingEmailProtocol, new List<string> { uid }), false, true);
                    }
                }
                else
                    MqEventLog.LogInformation("Did not find any e-mails that were marked as 'unprocessed' by the Integrity process.");
            }
            catch (MqException mEx)
            { MqEventLog.LogError(mEx); }
            catch (Exception exc)
            { MqEventLog.LogError(exc); }
        }


        /// <summary>
        /// Calls ProcessEmail for each email in order and ignores its result; an exception that
        /// escapes the loop is logged and ends the rest of the batch.
        /// </summary>
        internal void ProcessEmails(List<MqEMail> mqEmails, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            try
            {
                foreach (MqEMail email in mqEmails)
                    ProcessEmail(email, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed);
            }
            catch(Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Returns false when ShouldProcessEmail or ProcessMail rejects the email, and true when it
        /// was accepted. A null email returns true and nothing is marked. Outside debug mode, the
        /// UID is then marked processed or failed together with both message dates. A thrown
        /// exception is only logged, and the result reflects the flag as it stood before the throw.
        /// </summary>
        private bool ProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic, bool keepHistoryOfEachEmailProcessed)
        {
            bool emailFailed = false;
            // This placeholder appears in the error log when the email never got as far as
            // supplying its UID.
            string uid = "--";
            try
            {
                if (mqEmail != null)
                {
                    uid = mqEmail.UID;

                    bool blnProcessEmail = ShouldProcessEmail(mqEmail, blnEnableTimestampLogic);
                    if (blnProcessEmail)
                    {
                        if (_mailIntegration.ProcessMail(mqEmail, blnEnableTimestampLogic, keepHistoryOfEachEmailProcessed))
                            emailFailed = false;
                        else
                        {
                            emailFailed = true;
                            MqEventLog.LogInformation("Failed message with UID " + uid + " in mailbox " + _mailIntegration.Mailbox +
                    "\nMail:\n" + mqEmail.ToString());
                        }

                    }
                    else
                        emailFailed = true;
                    // In debug mode, neither the processed nor the failed marking is written.
                    if ((_mailIntegration != null) && (!_integrParams.Debug))
                    {
                        if (!emailFailed)
                            _mailIntegration.MarkRecentlySeenEmailAsProcessed(uid, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                        else
                            _mailIntegration.MarkRecentlySeenEmailAsFailed(uid, mqEmail.MessageDate, mqEmail.EmailUTCDate);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError("Failed to process email with UID: " + uid +
                    " in mailbox " + _mailIntegration.Mailbox + ". Error: " + exc.Message);
            }

            return !emailFailed;
        }

        /// <summary>
        /// Sends one test message and logs whether the server accepted it. A value of 1 for
        /// OutgoingEmailUseSMTPDotNet selects VNSmtpSender; any other value selects Chilkat's
        /// MailMan. Both paths first reload the passed settings from the database, overwriting what
        /// the caller put in them. The sender is the reply-to setting, or the SMTP user name when
        /// that setting is blank. Errors are logged, not thrown.
        /// </summary>
        public void TestOutgoing(string sendToEmail, SMTPSettings settings)
        {
            try
            {
                if (string.IsNullOrEmpty(sendToEmail))
                {
                    sendToEmail = TEST_EMAIL_ADDRESS;
                }

                if (_project.Session.Settings.GetSettingValueL(Setting.OutgoingEmailUseSMTPDotNet) == 1)
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP .Net ");
                    MqEventLog.LogInformation("before entering the initialize():");
                    VNSmtpSender mailSender = InitializeSMTPSender(settings, _project.Session);
                    VNEmail vNEmail = new VNEmail();
                    vNEmail.AddTo("", sendToEmail);
                    vNEmail.Subject = "Test Email via SMTP";
                     
                    vNEmail.Body = "Test Email via SMTP";
                    var from = _project.Session.Settings.GetSettingValue(Setting.OutgoingEmailReplToLine);
                    if (string.IsNullOrWhiteSpace(from))
                        from = settings.Username;

                    vNEmail.SetFrom("", from);
                    MqEventLog.LogInformation("before entering the send():");
                    if (mailSender.Send(vNEmail))
                    {
                        MqEventLog.LogInformation("The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + mailSender.Host);
                    }
                    else
                    {
                        MqEventLog.LogInformation("The email to " + sendToEmail + " was NOT SENT successful.");
                    }
                }
                else
                {
                    MqEventLog.LogInformation("\nSending test outgoing email to " + sendToEmail + " via SMTP Chilkat ");
                    // The reload happens here because this path does not go through
                    // InitializeSMTPSender.
                    settings.LoadFromDB(_project.Session, true);
                    MailMan mailMan = new MailMan()
                    {
                        SmtpHost = settings.Host,
                        SmtpUsername = settings.Username,
                        SmtpPassword = settings.Password,
                        SmtpPort = settings.Port
                    };

                    // The token is set in addition to the password here, whereas SendMail sets
                    // only one of the two.
                    if (!string.IsNullOrEmpty(settings.Oauth2))
                    {
                        mailMan.OAuth2AccessToken = settings.Oauth2;
                    }

                    MqEventLog.LogInformation("before entering the from:");
                    var email = new Email();
                    email.AddTo("", sendToEmail);
                    email.Subject = "Test Email via SMTP";
                    email.Body = "Test Email via SMTP";
                    var from = _project.Session.Settings.GetSettingValue(Setting.OutgoingEmailReplToLine);
                    if (string.IsNullOrWhiteSpace(from))
                    {
                        from = settings.Username;
                    }

                    email.From = from;
                    if (mailMan.SendEmail(email))
                    {
                        MqEventLog.LogInformation("The test was completed successfully and the email sent to " + sendToEmail + " was accepted by the email server " + mailMan.SmtpHost);
                    }
                    else
                        MqEventLog.LogInformation("The email to " + sendToEmail + " was NOT SENT successful.");
                    // This runs after both a successful and a failed send.
                    mailMan.CloseSmtpConnection();
                }
            }
            catch(Exception exc)
            {
                MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Reloads the settings from the database, copies host, port, credentials, login domain and
        /// SSL flag into a new sender, and logs everything except the password. If loading throws,
        /// the error is logged and the sender is returned with whatever had been assigned before
        /// the throw.
        /// </summary>
        private VNSmtpSender InitializeSMTPSender(SMTPSettings settings, MqCensusSessionCore session)
        {
            VNSmtpSender mailSender = new VNSmtpSender();
            try
            {
                settings.LoadFromDB(session, true);
                mailSender.Host = settings.Host;
                mailSender.Port = settings.Port;
                mailSender.Username = settings.Username;
                mailSender.Password = settings.Password;
                mailSender.LoginDomain = settings.LoginDomain;
                mailSender.EnableSsl = settings.EnableSsl;

                MqEventLog.LogInformation("** SMTP CONFIG **" +
                            "\nHost: " + mailSender.Host + ", " +
                            "\nPort: " + mailSender.Port + ", " +
                            "\nUsername: " + mailSender.Username + ", " +
                            "\nSSL: " + mailSender.EnableSsl.ToString() + ", " +
                            "\nLogin Domain: " + mailSender.LoginDomain);

            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            return mailSender;
        }

        /// <summary>
        /// Always uses the IMAP client, whatever port the integration has, and passes the UID range
        /// through unchanged.
        /// </summary>
        public void QueryEmails(string fromUID, string toUID)
        {
            try
            {
                IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);
                imapClient.QueryEmails(fromUID, toUID);
            }
            catch (Exception exc)
            {
                 MqEventLog.LogError(exc);
            }
        }

        /// <summary>
        /// Starts at true and can only change to false. Three checks run in order: an existing
        /// record created from the same Message-ID, a message date older than the integration
        /// timestamp when timestamp logic is on, and a blank From or recipient list. If a check
        /// throws, the error is logged and the value reached so far is returned.
        /// </summary>
        private bool ShouldProcessEmail(MqEMail mqEmail, bool blnEnableTimestampLogic)
        {
            bool shouldProcess = true;

            try
            {
                if (!string.IsNullOrEmpty(mqEmail.MessageIDHeader))
                {
                    SQLStatementBuilder sqlBuilder = new SQLStatementBuilder();
                    // Matches records whose source field ends with ';;' followed by this
                    // Message-ID, whatever comes before the separator. Any ID from GetFirstID
                    // other than -5555 counts as a match.
                    sqlBuilder.AddLikeCondition(HDTicket.DtsFields.CreatedFromExtEntity, "%;;"+ mqEmail.MessageIDHeader, false);
                    var id = _project.Records.GetFirstID(sqlBuilder);
                    if (id != -5555)
                    {
                        shouldProcess = false;
                        MqEventLog.LogWarning("Email is unique but it is a duplicate on the email server of another email already processed, which created the record:" + id +". Will not process this email: " + mqEmail.ToString());
                    }
                }

                if (shouldProcess)
                {
                    // An equal date counts as new. For example, with a timestamp of 10:00 UTC, a
                    // message at 09:59 is skipped only when blnEnableTimestampLogic is true;
                    // otherwise it is logged and processed.
                    if (mqEmail.MessageDate >= _mailIntegration.TimeStamp)
                    {
                        MqEventLog.LogInformation("Message will be processed as expected. The message date UTC '" +
                        mqEmail.MessageDate.ToString("yyyy-MM-dd HH:mm:ss") + "' is newer than the integration timestamp UTC '" +
                        _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"));
                    }
                    else
                    {
                        string strMsg = "Message is earlier than the integration timestamp. If IMAP, this may indicate a problem or that you are testing with old emails.";
                        strMsg += "\nMessage Date: " + mqEmail.MessageDate.ToString() + "\nIntegration timestamp UTC '" +
                            _mailIntegration.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss") + mqEmail.ToString();

                        if (blnEnableTimestampLogic)
                        {
                            shouldProcess = false;
                            MqEventLog.LogWarning(strMsg);
                        }
                        else
                            MqEventLog.LogWarning(strMsg);
                    }
                }

                if (shouldProcess)
                {
                    // This check runs only when the earlier checks passed; a blank From or
                    // Recipients rejects the email.
                    if (String.IsNullOrEmpty(mqEmail.From) || String.IsNullOrEmpty(mqEmail.Recipients))
                    {
                        shouldProcess = false;
                        MqEventLog.LogWarning("Message is NOT eligible for integration - Either the TO or the FROM is blank. (PrepareEmailAndProcess)" +
                            System.Environment.NewLine + "Message Date: " + mqEmail.MessageDate.ToString() + System.Environment.NewLine +
                            mqEmail.ToString());
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }

            return shouldProcess;
        }

        /// <summary>
        /// Fetches e-mails by UID through the client of the mailbox's protocol.
        /// </summary>
        private List<MqEMail> GetEmailsFromUIDs(EmailProtocol protocol, List<string> uids)
        {
            // POP, and any value outside the enum, goes to the POP client.
            switch (protocol)
            {
                case EmailProtocol.IMAP:
                    return new IMAPClient(_mailIntegration, _integrParams).GetEmailsFromUIDs(uids);
                case EmailProtocol.MAPI:
                    return new MAPIClient(_mailIntegration, _integrParams).GetEmailsFromUIDs(uids);
                default:
                    return new POPClient(_mailIntegration, _integrParams).GetEmailsFromUIDs(uids);
            }
        }

        /// <summary>
        /// The POP and IMAP clients are given this processor. The MAPI client instead returns a
        /// list, which is processed here with timestamp logic off and history kept; an empty list
        /// skips processing.
        /// </summary>
        public void ProcessIncoming(EmailProtocol protocol)
        {
            switch (protocol)
            {
                case EmailProtocol.POP:
                    POPClient popClient = new POPClient(_mailIntegration, _integrParams);
                    popClient.ProcessIncomingEmails(this);
                    break;
                case EmailProtocol.IMAP:
                    IMAPClient imapClient = new IMAPClient(_mailIntegration, _integrParams);
                    imapClient.ProcessIncomingEmails(this);
                    break;
                case EmailProtocol.MAPI:
                    MAPIClient mapiClient = new MAPIClient(_mailIntegration, _integrParams);
                    List<MqEMail> lstMails = mapiClient.ProcessIncomingEmails();
                    if (lstMails.Count > 0)
                    {
                        ProcessEmails(lstMails, false, true);
                    }

                    break;
            }
        }

    }
}
