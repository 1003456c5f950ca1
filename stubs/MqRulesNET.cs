// Stand-in for the platform's rules library MqRulesNET: the service interfaces and the mail integration.
// An integration is an entry of its project's MailIntegrations list in the data file; the state of each
// e-mail it has seen (Processed, Failed, or Unprocessed as set by the integrity process) is kept in its
// Emails object, keyed by UID. Only the members the product calls.
using System;
using System.Collections.Generic;
using System.Linq;
using MqCenCore;
using MqPop;
using Newtonsoft.Json.Linq;

namespace MqRulesNET
{
    public interface IMqServiceThread
    {
        bool Running { get; set; }
    }

    public interface IMqServiceControl
    {
        void StopService();
    }

    public class MailIntegrationParameters
    {
        /// <summary>In Debug mode no e-mail is marked, so the same ones are seen again on the next run.</summary>
        public bool Debug { get; set; }
    }

    public class MqMailIntegration
    {
        private readonly JObject _data;

        public MqMailIntegration(VNProject project, JObject data)
        {
            Project = project;
            _data = data;
        }

        public static List<MqMailIntegration> GetAll(VNProject project) =>
            ((JArray)project.Data["MailIntegrations"] ?? new JArray()).Cast<JObject>().Select(d => new MqMailIntegration(project, d)).ToList();

        private string Text(string name) => (string)_data[name] ?? "";
        private JObject Emails => (JObject)(_data["Emails"] ?? (_data["Emails"] = new JObject()));

        public VNProject Project { get; }
        public MailIntegrationParameters IntegrationParameters { get; set; }
        public int ID => (int)_data["ID"];
        public string EMailAddress => Text("EMailAddress");
        public string Server => Text("Server");
        public int Port => (int)_data["Port"];
        public bool Ssl => (bool?)_data["Ssl"] ?? false;
        public string Username => Text("Username");
        public string Password => Text("Password");
        /// <summary>The IMAP folder, or for MAPI the message store's folder.</summary>
        public string Mailbox => Text("Mailbox");
        public bool Debug => (bool?)_data["Debug"] ?? false;

        /// <summary>UTC; e-mails older than this are skipped when timestamp logic is on.</summary>
        public DateTime TimeStamp
        {
            get => ((DateTime?)_data["TimeStamp"] ?? DateTime.MinValue).ToUniversalTime();
            set => _data["TimeStamp"] = value;
        }

        /// <summary>
        /// Creates a ticket from the e-mail. With timestamp logic on, the integration's timestamp moves up to the
        /// e-mail's date; with history kept, the e-mail and its ticket are added to the integration's History.
        /// </summary>
        public bool ProcessMail(MqEMail mail, bool enableTimestampLogic, bool keepHistory)
        {
            try
            {
                FieldValueCollection vals = Project.FieldValuesToSave();
                vals.Add(HDTicket.DtsFields.Title, mail.Subject);
                vals.Add(HDTicket.DtsFields.Description, mail.Body);
                vals.Add(HDTicket.DtsFields.RequestorEmail, mail.From);
                vals.Add(HDTicket.DtsFields.CreatedFromExtEntity, "EMail;" + ID + ";;" + mail.MessageIDHeader);
                DtsRecord ticket = Project.Records.AddRecord(vals);

                if (enableTimestampLogic && mail.MessageDate > TimeStamp)
                    TimeStamp = mail.MessageDate;
                if (keepHistory)
                    ((JArray)(_data["History"] ?? (_data["History"] = new JArray()))).Add(new JObject { ["UID"] = mail.UID, ["Ticket"] = ticket.ID, ["Date"] = DateTime.UtcNow });
                return true;
            }
            catch (Exception e)
            {
                MqUtilsNET.MqEventLog.LogError(e);
                return false;
            }
        }

        public void MarkRecentlySeenEmailAsProcessed(string uid, DateTime messageDate, DateTime utcDate) => Mark(uid, "Processed", messageDate, utcDate);
        public void MarkRecentlySeenEmailAsFailed(string uid, DateTime messageDate, DateTime utcDate) => Mark(uid, "Failed", messageDate, utcDate);

        private void Mark(string uid, string state, DateTime messageDate, DateTime utcDate) =>
            Emails[uid] = new JObject { ["State"] = state, ["MessageDate"] = messageDate, ["EmailUTCDate"] = utcDate };

        public List<string> GetUnprocessedEmails() =>
            Emails.Properties().Where(p => (string)p.Value["State"] == "Unprocessed").Select(p => p.Name).ToList();

        /// <summary>The UIDs this integration has no state for yet.</summary>
        public List<string> GetNewEmailUIDs(IEnumerable<string> uids) => uids.Where(uid => Emails[uid] == null).ToList();
    }
}
