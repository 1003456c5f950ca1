using System;
using MqCenCore;
using MqRulesNET;
using MqUtilsNET;

namespace MqMailCheck
{
    /// <summary>
    /// One mail check: on a trusted session, runs each project's mail integrations, then sends that project's
    /// queued mail. Stops between mailboxes once ParentThread is no longer running. What was done is saved
    /// when the session closes.
    /// </summary>
    public class IncomingMailMonitor
    {
        public IMqServiceThread ParentThread { get; set; }

        public void Start()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            try
            {
                VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "<trusted-session-key>") == true)
                {
                    foreach (VNProject project in session.Projects.GetAll())
                    {
                        foreach (MqMailIntegration integration in MqMailIntegration.GetAll(project))
                        {
                            if (!ParentThread.Running)
                                return;
                            MailIntegrationParameters integrParams = new MailIntegrationParameters { Debug = integration.Debug };
                            new MailboxProcessor(integration, project, integrParams).ProcessIncoming();
                        }

                        if (!ParentThread.Running)
                            return;
                        new SendMail(session).SendMails(project);
                    }
                }
            }
            catch (Exception exc)
            {
                MqEventLog.LogError(exc);
            }
            finally
            {
                session.CloseSession();
            }
        }
    }
}
