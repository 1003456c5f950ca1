/*
 * Runs the mail check service against real local POP, IMAP and SMTP servers and a folder read as a
 * MAPI mailbox. MailEnv copies the service's data into a fresh temp folder, points MQ_LOGON_FILE
 * at its logon file and empties the servers' maildirs; the servers' script runs once per test
 * process. Tests drop .eml files straight into the maildirs or the MAPI folder, then run a
 * MailboxProcessor, SendMail or the service's timer handler on a session opened from the logon
 * file. Afterwards they read platform.json back for tickets, per-message states and the outgoing
 * queue, and read the sent folder for what SMTP accepted. Reflection reaches the service's private
 * static timer and ExecuteTimer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using MqCenCore;
using MqMailCheck;
using MqRulesNET;
using Newtonsoft.Json.Linq;
using Xunit;
using Service = MqMailCheck.MqMailCheck;

namespace Tests
{
    /// <summary>
    /// A copy of the service's data in a temporary folder, the logon setting pointed at it, and empty mailboxes
    /// on the local mail servers (started once, from the README's script, on /tmp/census-mail).
    /// </summary>
    public sealed class MailEnv : IDisposable
    {
        public const string MailDir = "/tmp/census-mail";
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart; Dispose deletes it.
        /// </summary>
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "mailcheck-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A static constructor, so the script runs once per test process. A non-zero exit throws
        /// during type initialization and fails every test that uses MailEnv.
        /// </summary>
        static MailEnv()
        {
            System.Diagnostics.Process script = System.Diagnostics.Process.Start("bash", Path.Combine(TestEnv.Root, "MqMailCheck", "mail-servers.sh") + " " + MailDir);
            script.WaitForExit();
            Assert.Equal(0, script.ExitCode);
        }

        public MailEnv(Action<JObject> edit = null)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "mapi"));
            foreach (string file in Directory.GetFiles(Path.Combine(TestEnv.Root, "MqMailCheck", "data")))
                File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
            // The third integration reads its mail from a folder. It is pointed into this test's
            // folder, so "mapi" deliveries land where it looks.
            Edit(d => d["Projects"]["HelpDesk"]["MailIntegrations"][2]["Mailbox"] = Path.Combine(Dir, "mapi"));
            // The test's own edit runs after the one above, so it can override it.
            Edit(edit ?? (d => { }));
            // The variable is set for the whole process and points at the logon file copied into
            // this folder.
            Environment.SetEnvironmentVariable("MQ_LOGON_FILE", Path.Combine(Dir, "logon.json"));
            // The servers' folders outlive each test, so new and cur of both maildirs and the sent
            // folder are emptied here.
            foreach (string folder in new[] { "mail/pop@census.test/Maildir/new", "mail/pop@census.test/Maildir/cur", "mail/imap@census.test/Maildir/new", "mail/imap@census.test/Maildir/cur", "sent/new" })
                foreach (string file in Directory.GetFiles(Path.Combine(MailDir, folder)))
                    File.Delete(file);
        }

        /// <summary>Delivers a message into user "pop", "imap" or "mapi"; a null header is left out.</summary>
        public void Deliver(string user, string name, string from, string to, string subject, string date = "14 Dec 2026 10:00:00 +0000")
        {
            // pop and imap mail goes straight into the server's Maildir new folder; mapi mail goes
            // into this test's folder.
            string folder = user == "mapi" ? Path.Combine(Dir, "mapi") : Path.Combine(MailDir, "mail", user + "@census.test", "Maildir", "new");
            string headers = (from == null ? "" : "From: " + from + "\r\n") + (to == null ? "" : "To: " + to + "\r\n");
            // The Message-ID is built from the name, which lets tests match it to
            // CreatedFromExtEntity. The body just repeats the subject.
            File.WriteAllText(Path.Combine(folder, name + ".eml"), headers + "Subject: " + subject + "\r\nMessage-ID: <" + name + "@census.test>\r\nDate: " + date + "\r\n\r\n" + subject + " body\r\n");
        }

        public void Edit(Action<JObject> edit)
        {
            // Each edit is a full read-modify-write of platform.json.
            JObject data = JObject.Parse(File.ReadAllText(Path.Combine(Dir, "platform.json")));
            edit(data);
            File.WriteAllText(Path.Combine(Dir, "platform.json"), data.ToString());
        }

        public JObject HelpDesk => (JObject)JObject.Parse(File.ReadAllText(Path.Combine(Dir, "platform.json")))["Projects"]["HelpDesk"];
        /// <summary>
        /// Integration numbers are 1-based. A missing Emails object reads as an empty one, so tests
        /// can assert it is empty.
        /// </summary>
        public JObject Emails(int integration) => (JObject)HelpDesk["MailIntegrations"][integration - 1]["Emails"] ?? new JObject();
        public string[] Titles => HelpDesk["Records"].Select(r => (string)r["Title"]).ToArray();
        /// <summary>
        /// Every message the SMTP server accepted, as raw text.
        /// </summary>
        public string[] Sent => Directory.GetFiles(Path.Combine(MailDir, "sent", "new")).Select(File.ReadAllText).ToArray();

        /// <summary>Runs a job on a fresh session and saves it, as the service's check does.</summary>
        public void Run(Action<VNProject> job)
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.True(session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"));
            job(session.Projects.Get(VNProject.ProjTemplate.HelpDesk));
            session.CloseSession();
        }

        /// <summary>
        /// The integration number is 1-based and indexes the order returned by GetAll. Debug is
        /// passed through to the processor.
        /// </summary>
        public void Process(int integration, bool debug = false) => Run(project =>
            new MailboxProcessor(MqMailIntegration.GetAll(project)[integration - 1], project, new MailIntegrationParameters { Debug = debug }).ProcessIncoming());

        public void Dispose() => Directory.Delete(Dir, true);
    }

    /// <summary>The service's jobs against the local POP, IMAP and SMTP servers and the MAPI folder.</summary>
    public class MailCheckTests
    {
        private class ServiceHost : Service
        {
            /// <summary>
            /// Exposes the protected start and stop hooks, so the tests can drive them without a
            /// service host.
            /// </summary>
            public void Start() => OnStart(new string[0]);
            public void Stop() => OnStop();
        }

        /// <summary>
        /// The timer is a private static field, so every instance shares it and it can still be
        /// inspected after Stop.
        /// </summary>
        private static Timer ServiceTimer => (Timer)typeof(Service).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        [Fact]
        public void OnStart_TimesTheChecksFromTheSetting_AFailedCheckTimesTheNext_OnStopStopsThem()
        {
            using (MailEnv env = new MailEnv())
            {
                ServiceHost service = new ServiceHost();
                service.Start();
                Assert.True(ServiceTimer.Enabled);
                // 60000 ms is one minute, in line with an interval that is set in minutes.
                Assert.Equal(60000, ServiceTimer.Interval);
                service.Stop();
                Assert.False(ServiceTimer.Enabled);

                // A setting of "0" leaves the timer off after Start.
                env.Edit(d => d["Settings"]["MailCheckIntervalMins"] = "0");
                service.Start();
                Assert.False(ServiceTimer.Enabled);

                // A check that fails at its end (the data file is held by another reader, so saving it throws)
                // still times the next one.
                using (new FileStream(Path.Combine(env.Dir, "platform.json"), FileMode.Open, FileAccess.Read, FileShare.Read))
                    typeof(Service).GetMethod("ExecuteTimer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
                // The timer is enabled again after the failed save. ExecuteTimer must handle the
                // failure itself, because an exception escaping it would surface from Invoke and
                // fail the test.
                Assert.True(ServiceTimer.Enabled);
                service.Stop();
            }
        }

        [Fact]
        public void TimerTick_TurnsMailOfEachMailboxIntoTickets_AndSendsTheQueue()
        {
            using (MailEnv env = new MailEnv())
            {
                env.Deliver("pop", "p1", "Ann <ann@census.test>", "pop@census.test", "Printer broken");
                env.Deliver("imap", "i1", "carol@census.test", "imap@census.test", "Laptop slow");
                env.Deliver("mapi", "m1", "eve@census.test", "mapi@census.test", "Need a monitor");

                // Called with a null sender and null arguments, as the timer's handler would be.
                typeof(Service).GetMethod("ExecuteTimer", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, null });
                // Stopping a fresh host stops the shared static timer that the tick turned back
                // on.
                new ServiceHost().Stop();

                // CreatedFromExtEntity joins "EMail", the integration number, an empty field and
                // the Message-ID with semicolons: one ticket per mailbox.
                Assert.Equal(new[] { "EMail;1;;<p1@census.test>", "EMail;2;;<i1@census.test>", "EMail;3;;<m1@census.test>" },
                    env.HelpDesk["Records"].Select(r => (string)r["CreatedFromExtEntity"]));
                Assert.Equal("ann@census.test", (string)env.HelpDesk["Records"][0]["RequestorEmail"]);
                // Each integration records its single message as Processed.
                Assert.All(new[] { 1, 2, 3 }, i => Assert.Equal("Processed", (string)env.Emails(i).Properties().Single().Value["State"]));
                // The message queued in the copied data is sent and removed from OutgoingMail.
                Assert.Empty(env.HelpDesk["OutgoingMail"]);
                string sent = env.Sent.Single();
                Assert.Contains("To: Ann Lee <ann@census.test>, bob@census.test", sent);
                Assert.Contains("Cc: carol@census.test", sent);
                Assert.Contains("Reply-To: support@census.test", sent);
                Assert.Contains("Disposition-Notification-To: Help Desk <helpdesk@census.test>", sent);
                Assert.Contains("Content-Type: text/html", sent);
                // X-RcptTo lists every envelope recipient. The fourth recipient appears in no
                // visible header, and its display name appears nowhere in the message.
                Assert.Contains("X-RcptTo: ann@census.test, bob@census.test, carol@census.test, dan@census.test", sent);
                Assert.DoesNotContain("Dan", sent);
            }
        }

        [Fact]
        public void Screening_RefusesDuplicatesOldMailAndBlankAddresses_AndMarksEachMessage()
        {
            // Seeds a ticket that already claims the "dup" message of integration 1.
            using (MailEnv env = new MailEnv(d => ((JArray)d["Projects"]["HelpDesk"]["Records"]).Add(new JObject { ["ID"] = 9, ["CreatedFromExtEntity"] = "EMail;1;;<dup@census.test>" })))
            {
                env.Deliver("pop", "good", "ann@census.test", "pop@census.test", "Good");
                env.Deliver("pop", "dup", "ann@census.test", "pop@census.test", "Duplicate");
                env.Deliver("pop", "old", "ann@census.test", "pop@census.test", "Old", "14 Dec 2025 10:00:00 +0000");
                env.Deliver("pop", "noto", "ann@census.test", null, "No To");
                env.Deliver("pop", "nofrom", null, "pop@census.test", "No From");

                env.Process(1);

                // Only "Good" becomes a ticket. The null title belongs to the seeded ticket.
                Assert.Equal(new[] { null, "Good" }, env.Titles);
                // Sorted in descending order so the single Processed state comes first, whatever
                // order Emails stores them in.
                Assert.Equal(new[] { "Processed", "Failed", "Failed", "Failed", "Failed" }, env.Emails(1).Properties().Select(p => (string)p.Value["State"]).OrderByDescending(s => s));
                // The integration's TimeStamp moves to the Date header of the processed message.
                Assert.Equal(new DateTime(2026, 12, 14, 10, 0, 0), (DateTime)env.HelpDesk["MailIntegrations"][0]["TimeStamp"]);

                // A second run adds nothing, because messages already marked are not taken again.
                env.Process(1);
                Assert.Equal(2, env.Titles.Length);
            }
        }

        [Fact]
        public void Mapi_ProcessesMailOlderThanTheTimestamp()
        {
            using (MailEnv env = new MailEnv())
            {
                env.Deliver("mapi", "old", "eve@census.test", "mapi@census.test", "Old", "14 Dec 2025 10:00:00 +0000");
                // Unlike POP screening, a MAPI message dated before the timestamp still becomes a
                // ticket. Its Emails key is the file name.
                env.Process(3);
                Assert.Equal(new[] { "Old" }, env.Titles);
                Assert.Equal("Processed", (string)env.Emails(3)["old.eml"]["State"]);
            }
        }

        [Fact]
        public void DebugMode_MarksNothing()
        {
            using (MailEnv env = new MailEnv())
            {
                env.Deliver("imap", "i1", "carol@census.test", "imap@census.test", "Laptop slow");
                // Debug mode creates the ticket but records no message state. The second run still
                // adds no second ticket, so the existing ticket alone keeps the message from being
                // taken twice.
                env.Process(2, debug: true);
                env.Process(2, debug: true);
                Assert.Equal(new[] { "Laptop slow" }, env.Titles);
                Assert.Empty(env.Emails(2));
            }
        }

        [Fact]
        public void EmailsMarkedUnprocessed_AreIntegrated_PastOnesNoLongerOnTheServer()
        {
            using (MailEnv env = new MailEnv())
            {
                foreach (int integration in new[] { 1, 2 })
                {
                    string user = integration == 1 ? "pop" : "imap";
                    env.Deliver(user, "old-" + user, "carol@census.test", user + "@census.test", "Old " + user, "14 Dec 2025 10:00:00 +0000");
                    // The old message is refused, but it is still recorded under its UID, which is
                    // read next.
                    env.Process(integration);
                    Assert.DoesNotContain("Old " + user, env.Titles);
                    string uid = env.Emails(integration).Properties().Single().Name;
                    // a stale UID (its message gone from the server) ahead of the real one
                    env.Edit(d => d["Projects"]["HelpDesk"]["MailIntegrations"][integration - 1]["Emails"] =
                        new JObject { ["999"] = new JObject { ["State"] = "Unprocessed" }, [uid] = new JObject { ["State"] = "Unprocessed" } });

                    // Marked Unprocessed, the message is integrated despite its age, and the stale
                    // UID 999 before it does not stop the run.
                    env.Process(integration);

                    Assert.Equal("Processed", (string)env.Emails(integration)[uid]["State"]);
                }
                Assert.Equal(new[] { "Old pop", "Old imap" }, env.Titles);
            }
        }

        [Fact]
        public void SendMails_LeavesRefusedMailInTheQueue()
        {
            string attachment = Path.Combine(Path.GetTempPath(), "census-over-1mb.bin");
            // 1,100,000 bytes, just over a megabyte, which the server refuses in this test.
            File.WriteAllBytes(attachment, new byte[1100000]);
            using (MailEnv env = new MailEnv(d => ((JArray)d["Projects"]["HelpDesk"]["OutgoingMail"]).Add(new JObject
                { ["ID"] = 2, ["From"] = "helpdesk@census.test", ["Recipients"] = "ann@census.test", ["Subject"] = "Too big", ["Attachments"] = attachment + ";;" })))
            {
                // The seeded queued message is still sent, while message 2 is left in the queue
                // for a later try.
                env.Run(project => new SendMail(project.Session).SendMails(project));

                Assert.Equal(new[] { 2 }, env.HelpDesk["OutgoingMail"].Select(m => (int)m["ID"]));
                Assert.Single(env.Sent);
            }
        }

        [Fact]
        public void TestOutgoing_SendsThroughTheSetPath_WithFallbacks()
        {
            using (MailEnv env = new MailEnv(d =>
            {
                // Settings are strings: "1" selects the .NET SMTP path. A reply-to line that is a
                // single space counts as not set.
                d["Settings"]["OutgoingEmailUseSMTPDotNet"] = "1";
                d["Settings"]["OutgoingEmailReplToLine"] = " ";
                d["SMTPSettings"]["Username"] = "smtp-user@census.test";
            }))
            {
                SMTPSettings settings = new SMTPSettings();
                // An empty recipient sends to TEST_EMAIL_ADDRESS. With no reply-to line, From
                // falls back to the SMTP user name, and this path adds a Priority header.
                env.Run(project => new MailboxProcessor(MqMailIntegration.GetAll(project)[0], project, new MailIntegrationParameters()).TestOutgoing("", settings));
                string dotNet = env.Sent.Single();
                Assert.Contains("To: " + MailboxProcessor.TEST_EMAIL_ADDRESS, dotNet);
                Assert.Contains("From: smtp-user@census.test", dotNet);
                Assert.Contains("Priority: normal", dotNet);

                env.Edit(d => d["Settings"]["OutgoingEmailUseSMTPDotNet"] = "0");
                env.Edit(d => d["Settings"]["OutgoingEmailReplToLine"] = "helpdesk@census.test");
                // The other path, with a reply-to line set, sends From that address and adds no
                // Priority header.
                env.Run(project => new MailboxProcessor(MqMailIntegration.GetAll(project)[0], project, new MailIntegrationParameters()).TestOutgoing("ann@census.test", settings));
                // The sent folder is not cleared between the two sends, so the second message is
                // found by excluding the first.
                string chilkat = env.Sent.Single(m => m != dotNet);
                Assert.Contains("To: ann@census.test", chilkat);
                Assert.Contains("From: helpdesk@census.test", chilkat);
                Assert.DoesNotContain("Priority: normal", chilkat);
            }
        }

        [Fact]
        public void QueryEmails_LogsTheImapMessages_AndProcessesNone()
        {
            using (MailEnv env = new MailEnv())
            {
                env.Deliver("imap", "i1", "carol@census.test", "imap@census.test", "Laptop slow");
                env.Deliver("imap", "i2", "dan@census.test", "imap@census.test", "Screen dark");
                StringWriter log = new StringWriter();
                TextWriter stderr = Console.Error;
                // QueryEmails writes to standard error. The stream is captured here and restored
                // in finally, even if the run throws.
                Console.SetError(log);
                try
                {
                    // Runs against the second integration, the IMAP mailbox, with the arguments
                    // passed as they stand.
                    env.Run(project => new MailboxProcessor(MqMailIntegration.GetAll(project)[1], project, new MailIntegrationParameters()).QueryEmails("1", "*"));
                }
                finally
                {
                    Console.SetError(stderr);
                }
                Assert.Contains("Found 2 e-mail(s)", log.ToString());
                Assert.Contains("From: dan@census.test, To: imap@census.test, Subject: Screen dark", log.ToString());
                // Querying only logs: no ticket is created and no Emails entry is written.
                Assert.Empty(env.Titles);
                Assert.Empty(env.Emails(2));
            }
        }
    }
}
