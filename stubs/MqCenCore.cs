// Stand-in for the platform library MqCenCore. A session is one JSON data file: OpenTrustedSession loads it
// and CloseSession saves it. The logon file is named by the setting (environment variable) MQ_LOGON_FILE.
// Projects hold records as JSON objects keyed by field name. The session key is not judged here.
// Only the members the product calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MqUtilsNET;
using Newtonsoft.Json.Linq;
using VNDBUtils;

namespace MqCenCore
{
    public class VNLogonInfoFile
    {
        public VNLogonInfoFile(string path)
        {
            JObject logon = JObject.Parse(File.ReadAllText(path));
            User = (string)logon["User"];
            CenSessionFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), (string)logon["CenSessionFile"]);
        }

        public string User { get; }
        public string CenSessionFile { get; }

        public static string GetServiceLogonInfoFile() => Environment.GetEnvironmentVariable("MQ_LOGON_FILE");
    }

    public class MqCensusSessionCore
    {
        private string _file;
        internal JObject Data { get; private set; }

        public bool OpenTrustedSession(string user, string sessionFile, string key)
        {
            try
            {
                Data = JObject.Parse(File.ReadAllText(sessionFile));
                _file = sessionFile;
                return true;
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return false;
            }
        }

        public void CloseSession()
        {
            if (_file != null)
            {
                File.WriteAllText(_file, Data.ToString());
            }
            _file = null;
        }

        internal JArray List(string name) => (JArray)(Data[name] ?? (Data[name] = new JArray()));

        public VNProjectCollection Projects => new VNProjectCollection(this);
        public ConfigurationItemCollection ConfigurationItems => new ConfigurationItemCollection(this);
        public OrganizationCollection Organizations => new OrganizationCollection(this);
        public UserAccountCollection UserAccounts => new UserAccountCollection(this);
        public VNLocationCollection Locations => new VNLocationCollection(this);
        public SettingCollection Settings => new SettingCollection(this);
    }

    /// <summary>The data file's Settings object: one value per ConfigurationItemManager.Setting name.</summary>
    public class SettingCollection
    {
        private readonly MqCensusSessionCore _session;
        public SettingCollection(MqCensusSessionCore session) { _session = session; }

        public string GetSettingValue(ConfigurationItemManager.Setting setting) => (string)_session.Data["Settings"]?[setting.ToString()];
        public int GetSettingValueL(ConfigurationItemManager.Setting setting) => MqCenUtils.IfNullL(GetSettingValue(setting));
    }

    public static class ConfigurationItemManager
    {
        public enum Setting { MailCheckIntervalMins, OutgoingEmailUseSMTPDotNet, OutgoingEmailReplToLine }
    }

    public static class BRAVOVIOServices
    {
        public static class MqMailCheckService
        {
            public const string ServiceName = "MqMailCheck";
            public const string DisplayName = "Mail Check";
        }
    }

    public class VNProjectCollection
    {
        private readonly MqCensusSessionCore _session;
        public VNProjectCollection(MqCensusSessionCore session) { _session = session; }
        public VNProject Get(VNProject.ProjTemplate template) => new VNProject(_session, template);

        /// <summary>The projects the data file holds.</summary>
        public List<VNProject> GetAll() => ((JObject)_session.Data["Projects"]).Properties()
            .Select(p => new VNProject(_session, (VNProject.ProjTemplate)Array.IndexOf(VNProject.Names, p.Name))).ToList();
    }

    public class VNProject
    {
        /// <summary>census is the Assets project under its older name.</summary>
        public enum ProjTemplate { Assets = 1, census = Assets, ConfigurationItems, UserAccounts, HelpDesk }
        internal static readonly string[] Names = { "", "Assets", "ConfigurationItems", "UserAccounts", "HelpDesk" };

        public VNProject(MqCensusSessionCore session, ProjTemplate template)
        {
            Session = session;
            Name = Names[(int)template];
            JObject projects = (JObject)(session.Data["Projects"] ?? (session.Data["Projects"] = new JObject()));
            Data = (JObject)(projects[Name] ?? (projects[Name] = new JObject()));
        }

        internal JObject Data { get; }
        internal JObject Section(string name) => (JObject)(Data[name] ?? (Data[name] = new JObject()));
        internal JArray Rows => (JArray)(Data["Records"] ?? (Data["Records"] = new JArray()));

        public string Name { get; }
        public MqCensusSessionCore Session { get; }
        public DtsRecordCollection Records => new DtsRecordCollection(this);
        public DtsFieldCollection Fields => new DtsFieldCollection(this);
        public VNQueryCollection Queries => new VNQueryCollection(this);
        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection();
    }

    public class DtsRecordCollection
    {
        private readonly VNProject _project;
        public DtsRecordCollection(VNProject project) { _project = project; }

        private IEnumerable<DtsRecord> All => _project.Rows.Cast<JObject>().Select(r => new DtsRecord(_project, r));

        public DtsRecord GetRecord(int id, bool loadAll = true) => All.FirstOrDefault(r => r.ID == id);
        public DtsRecord GetRecordWithExternalID(string externalID) =>
            All.FirstOrDefault(r => !string.IsNullOrEmpty(externalID) && r.GetFieldValueS(Asset.DtsFields.ExternalID) == externalID);

        public List<DtsRecord> GetRecords(ConditionExpressionCollection cond, int max, bool loadAll)
        {
            IEnumerable<DtsRecord> found = All.Where(cond.Matches);
            return (max > 0 ? found.Take(max) : found).ToList();
        }

        public int[] GetIDs(ConditionExpressionCollection cond) => GetRecords(cond, 0, false).Select(r => r.ID).ToArray();
        public int GetCount(ConditionExpressionCollection cond) => GetRecords(cond, 0, false).Count;

        /// <summary>-5555 when no record matches.</summary>
        public int GetFirstID(SQLStatementBuilder sql) => All.Where(sql.Matches).Select(r => r.ID).DefaultIfEmpty(-5555).First();

        public DtsRecord AddRecord(FieldValueCollection vals)
        {
            JObject row = new JObject { ["ID"] = _project.Rows.Select(r => (int)r["ID"]).DefaultIfEmpty(0).Max() + 1, ["CreatedDate"] = DateTime.Now };
            _project.Rows.Add(row);
            DtsRecord rec = new DtsRecord(_project, row);
            rec.Update(vals, false);
            return rec;
        }
    }

    public class DtsRecordEnumerator : IEnumerable<DtsRecord>
    {
        private readonly List<DtsRecord> _records;
        public DtsRecordEnumerator(VNProject project, ConditionExpressionCollection cond) { _records = project.Records.GetRecords(cond, 0, false); }
        public IEnumerator<DtsRecord> GetEnumerator() => _records.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DtsRecord
    {
        private readonly JObject _row;
        public DtsRecord(VNProject project, JObject row) { Project = project; _row = row; }

        public int ID => (int)_row["ID"];
        public VNProject Project { get; }

        public object GetFieldValue(string fieldID)
        {
            JToken value = _row[fieldID];
            return value is JValue v ? v.Value : value;
        }

        public string GetFieldValueS(DtsField field) => Convert.ToString(GetFieldValue(field.ID)) ?? "";
        public int GetFieldValueL(DtsField field) => MqCenUtils.IfNullL(GetFieldValue(field.ID));

        public bool UpdateField(DtsField field, object value)
        {
            FieldValueCollection vals = new FieldValueCollection();
            vals.Add(field, value);
            return Update(vals, false);
        }

        public bool Update(FieldValueCollection vals, bool runRules)
        {
            foreach (KeyValuePair<string, object> val in vals)
            {
                _row[val.Key] = val.Value is Enum ? new JValue(val.Value.ToString()) : val.Value == null ? JValue.CreateNull() : JToken.FromObject(val.Value);
            }
            _row["UpdatedDate"] = DateTime.Now;
            return true;
        }

        public bool InQuery(VNQuery query) => query.ConditionExpressions.Matches(this);
        public FieldValueCollection FieldValuesToSave() => new FieldValueCollection();
    }

    public class FieldValueCollection : Dictionary<string, object>
    {
        public void Add(DtsField field, object value) => this[field.ID] = value;
    }

    public class DtsField
    {
        private readonly VNProject _project;
        public DtsField(string id, VNProject project = null) { ID = id; _project = project; }
        public string ID { get; }
        public ChoiceTable ChoiceValues => new ChoiceTable(_project, ID);
    }

    public class DtsFieldCollection
    {
        private readonly VNProject _project;
        public DtsFieldCollection(VNProject project) { _project = project; }
        public DtsField GetField(DtsField field) => new DtsField(field.ID, _project);
    }

    public static class DtsField_Text
    {
        public static bool Equal(string a, string b) => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
    }

    public class ChoiceTable
    {
        private readonly JArray _choices;
        public ChoiceTable(VNProject project, string fieldID)
        {
            JObject all = project.Section("Choices");
            _choices = (JArray)(all[fieldID] ?? (all[fieldID] = new JArray()));
        }

        public ChoiceValue GetChoice(string value) =>
            _choices.Cast<JObject>().Where(c => (string)c["Value"] == value).Select(c => new ChoiceValue(c)).FirstOrDefault();

        public void AddChoiceToDB(string value) => _choices.Add(new JObject { ["Value"] = value, ["ImportedTS"] = DateTime.Now });
    }

    public class ChoiceValue
    {
        private readonly JObject _choice;
        public ChoiceValue(JObject choice) { _choice = choice; }
        public void SetImportedTS(ChoiceTable table) => _choice["ImportedTS"] = DateTime.Now;
    }

    public class VNQueryCollection
    {
        private readonly VNProject _project;
        public VNQueryCollection(VNProject project) { _project = project; }

        /// <summary>A query missing from the data has no conditions.</summary>
        public VNQuery Get(int id)
        {
            JToken items = _project.Section("Queries")[id.ToString()];
            return new VNQuery { ConditionExpressions = new ConditionExpressionCollection { Items = items?.ToObject<List<ConditionExpression>>() ?? new List<ConditionExpression>() } };
        }
    }

    public class VNQuery
    {
        public ConditionExpressionCollection ConditionExpressions { get; set; }
    }

    public class ConfigurationItemCollection
    {
        private readonly MqCensusSessionCore _session;
        public ConfigurationItemCollection(MqCensusSessionCore session) { _session = session; }

        public int[] GetGoogleIntegrationIDs()
        {
            ConditionExpressionCollection cond = new ConditionExpressionCollection();
            cond.AndEquals(ConfigurationItem.DtsFields.Type, "Google");
            return _session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetIDs(cond);
        }
    }

    public static class ConfigurationItem
    {
        public static class DtsFields
        {
            public static readonly DtsField Type = new DtsField("Type");
            public static readonly DtsField Filter = new DtsField("Filter");
            public static readonly DtsField SyncCustomFields = new DtsField("SyncCustomFields");
            public static readonly DtsField Total_Processed2 = new DtsField("Total_Processed2");
            public static readonly DtsField Total_Added2 = new DtsField("Total_Added2");
            public static readonly DtsField Total_Synchronized2 = new DtsField("Total_Synchronized2");
        }
    }

    public static class ImportRuleCollection
    {
        public static ImportRule Get(int id, MqCensusSessionCore session)
        {
            DtsRecord rec = session.Projects.Get(VNProject.ProjTemplate.ConfigurationItems).Records.GetRecord(id);
            return rec == null ? null : new ImportRule(session, rec);
        }
    }

    /// <summary>An integration: a configuration item record of the ConfigurationItems project.</summary>
    public class ImportRule
    {
        public enum ImportEntityType { Assets, Users }

        public ImportRule(MqCensusSessionCore session, DtsRecord rec)
        {
            Session = session;
            DtsRecord = rec;
            Logger = new ImportLogger { ExtraLogging = Text("ExtraLogging") == "1" };
        }

        private string Text(string field) => Convert.ToString(DtsRecord.GetFieldValue(field)) ?? "";

        public MqCensusSessionCore Session { get; }
        public DtsRecord DtsRecord { get; }
        public ImportLogger Logger { get; }
        public int ID => DtsRecord.ID;
        public string TenantID => Text("TenantID");
        public bool Enabled => MqCenUtils.IfNullL(DtsRecord.GetFieldValue("Enabled")) == 1;
        public string Source_Filter_1 => Text("Source_Filter_1");
        public string Source_Filter_2 => Text("Source_Filter_2");
        public string LostOU => Text("LostOU");
        public int MaxToProcess => MqCenUtils.IfNullL(DtsRecord.GetFieldValue("MaxToProcess"));
        public int TotalProcessed { get; set; }
        public int TotalAdded { get; set; }
        public int TotalSynchronized { get; set; }
        public ScheduledTask ScheduledTask => new ScheduledTask { LastRun = DtsRecord.GetFieldValue("LastRun") as DateTime? ?? DateTime.MinValue };
        public MappedGroups MappedGroups => new MappedGroups { ExternalOUs = (DtsRecord.GetFieldValue("MappedOUs") as JArray)?.Values<string>().ToList() };

        public OrganizationAccount Organization
        {
            get
            {
                int id = MqCenUtils.IfNullL(DtsRecord.GetFieldValue("OrganizationID"));
                return id > 0 ? new OrganizationAccount(Session, id) : null;
            }
            set { DtsRecord.UpdateField(new DtsField("OrganizationID"), value?.ID); }
        }

        /// <summary>Appends what was logged since the last commit to the record's field Log{n}.</summary>
        public void CommitLog(int n, string note = null)
        {
            DtsRecord.UpdateField(new DtsField("Log" + n), Text("Log" + n) + Logger.TakeText() + note);
        }

        /// <summary>Stores this run's totals in counter set n and stamps the last run.</summary>
        public void FinalizeImport(int n)
        {
            FieldValueCollection vals = new FieldValueCollection();
            vals.Add(new DtsField("Total_Processed" + n), TotalProcessed);
            vals.Add(new DtsField("Total_Added" + n), TotalAdded);
            vals.Add(new DtsField("Total_Synchronized" + n), TotalSynchronized);
            vals.Add(new DtsField("LastRun"), DateTime.Now);
            DtsRecord.Update(vals, false);
            CommitLog(n);
        }

        public int CountImportedSince_Assets(VNProject projAssets, DateTime from)
        {
            ConditionExpressionCollection cond = new ConditionExpressionCollection();
            cond.AndEquals(Asset.DtsFields.IntegrationSource, ID);
            cond.AndGTE(Asset.DtsFields.UpdatedDate, from);
            return projAssets.Records.GetCount(cond);
        }
    }

    public class ImportLogger
    {
        private string _text = "";
        public bool ExtraLogging { get; set; }

        public void LogInformation(string message, MqEventLog.EventLogLevel level = MqEventLog.EventLogLevel.Normal)
        {
            MqEventLog.LogInformation(message, level);
            _text += message + "\n";
        }

        internal string TakeText()
        {
            string text = _text;
            _text = "";
            return text;
        }
    }

    public class ScheduledTask
    {
        public DateTime LastRun { get; set; }
    }

    public class MappedGroups
    {
        public List<string> ExternalOUs { get; set; }
        public IEnumerable<string> GetExternalOUs() => ExternalOUs;
    }

    public class ImportProcessParameters
    {
        public DateTime ImportFromTS { get; set; } = DateTime.MinValue;
        public DateTime ImportUntilTS { get; set; } = DateTime.MaxValue;
        public bool QueryNewEntitiesOnly { get; set; }
        public string ImportItemOnly { get; set; }
        public bool UseImportContinuation { get; set; }
    }

    public class ProgressOfItemsProcessed
    {
        public int CurrentPage { get; set; }
        public string LastItemProcessed { get; set; }
        public int PageSize { get; set; }
        public int TotalProcessed { get; set; }

        public void OnPageComplete(string task, ImportRule rule) =>
            rule.Logger.LogInformation(task + ": page " + CurrentPage + " done, " + TotalProcessed + " processed, last: " + LastItemProcessed);
    }

    /// <summary>The values of a multiple-choice field, one per line or separated by ';'.</summary>
    public class MultiChoiceValues
    {
        public MultiChoiceValues(string text)
        {
            Values = (text ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        public List<string> Values { get; }
    }

    /// <summary>Notifications are kept in the data file's Notifications list.</summary>
    public class SystemNotificationSender
    {
        private readonly MqCensusSessionCore _session;
        public SystemNotificationSender(MqCensusSessionCore session) { _session = session; }

        public void Send(string subject, string body) =>
            _session.List("Notifications").Add(new JObject { ["Date"] = DateTime.Now, ["Subject"] = subject, ["Body"] = body });
    }

    public class AssetBase
    {
        private readonly Dictionary<string, object> _loaded = new Dictionary<string, object>();

        public AssetBase(DtsRecord rec, params DtsField[] fields)
        {
            ID = rec.ID;
            foreach (DtsField field in fields)
            {
                _loaded[field.ID] = rec.GetFieldValueS(field);
            }
            ExternalID = GetLoadedValue(Asset.DtsFields.ExternalID);
            SerialNumber = GetLoadedValue(Asset.DtsFields.SerialNumber);
        }

        public int ID { get; set; }
        public string ExternalID { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>Null when the field was not loaded.</summary>
        public string GetLoadedValue(DtsField field) => _loaded.TryGetValue(field.ID, out object value) ? (string)value : null;
    }

    public class Asset : AssetBase
    {
        public enum AssetState { Active, Retired }
        public enum AssetStatus { Lost }
        public enum Action { DisableDeviceOnLost }

        public static class DtsFields
        {
            public static readonly DtsField ExternalID = new DtsField("ExternalID");
            public static readonly DtsField SerialNumber = new DtsField("SerialNumber");
            public static readonly DtsField Organizational_Unit = new DtsField("Organizational_Unit");
            public static readonly DtsField Status = new DtsField("Status");
            public static readonly DtsField State = new DtsField("State");
            public static readonly DtsField IntegrationSource = new DtsField("IntegrationSource");
            public static readonly DtsField UpdatedDate = new DtsField("UpdatedDate");
            public static readonly DtsField Location = new DtsField("Location");
            public static readonly DtsField Allocated_To_Person = new DtsField("Allocated_To_Person");
            public static readonly DtsField AssetTag = new DtsField("AssetTag");
            public static readonly DtsField Notes = new DtsField("Notes");
            public static readonly DtsField Primary_User = new DtsField("Primary_User");
            public static readonly DtsField Top_Console_User = new DtsField("Top_Console_User");
            public static readonly DtsField PendingAction = new DtsField("PendingAction");
        }

        public Asset(DtsRecord rec) : base(rec, DtsFields.ExternalID, DtsFields.SerialNumber) { DtsRecAsset = rec; }
        public Asset(VNProject project, int id) : this(project.Records.GetRecord(id)) { }

        public DtsRecord DtsRecAsset { get; }
    }

    public class UserAccountBase
    {
        public string Email { get; set; }
        public string ExternalID { get; set; }
        public string Name { get; set; }
        public int LocationID { get; set; }
    }

    public class UserAccount
    {
        public static class DtsFields
        {
            public static readonly DtsField ExternalID = new DtsField("ExternalID");
            public static readonly DtsField Email = new DtsField("Email");
            public static readonly DtsField Organizational_Unit = new DtsField("Organizational_Unit");
        }

        public UserAccount(DtsRecord rec) { DtsRecUser = rec; }
        public DtsRecord DtsRecUser { get; }
        public int ID => DtsRecUser.ID;
        public string ExternalID => DtsRecUser.GetFieldValueS(DtsFields.ExternalID);
    }

    public class OrganizationAccount
    {
        public OrganizationAccount(MqCensusSessionCore session, int id)
        {
            DtsRec = session.Projects.Get(VNProject.ProjTemplate.UserAccounts).Records.GetRecord(id);
        }

        public DtsRecord DtsRec { get; }
        public int ID => DtsRec.ID;
        public string Name => Convert.ToString(DtsRec.GetFieldValue("Name"));
    }

    /// <summary>Users and organizations share the UserAccounts project; organizations have IsOrganization = 1.</summary>
    public class UserAccountCollection
    {
        protected readonly MqCensusSessionCore _session;
        private readonly int _isOrganization;
        public UserAccountCollection(MqCensusSessionCore session, int isOrganization = 0) { _session = session; _isOrganization = isOrganization; }

        protected DtsRecord First(Func<DtsRecord, bool> match)
        {
            ConditionExpressionCollection cond = new ConditionExpressionCollection();
            cond.AndEquals(new DtsField("IsOrganization"), _isOrganization);
            return _session.Projects.Get(VNProject.ProjTemplate.UserAccounts).Records.GetRecords(cond, 0, false).FirstOrDefault(match);
        }

        public UserAccount FirstWithEmail(string email)
        {
            DtsRecord rec = First(r => DtsField_Text.Equal(r.GetFieldValueS(UserAccount.DtsFields.Email), email));
            return rec == null ? null : new UserAccount(rec);
        }

        public int Create(UserAccountBase account)
        {
            FieldValueCollection vals = new FieldValueCollection
            {
                ["Email"] = account.Email, ["Name"] = account.Name, ["ExternalID"] = account.ExternalID,
                ["LocationID"] = account.LocationID, ["IsOrganization"] = _isOrganization
            };
            return _session.Projects.Get(VNProject.ProjTemplate.UserAccounts).Records.AddRecord(vals).ID;
        }
    }

    public class OrganizationCollection : UserAccountCollection
    {
        public OrganizationCollection(MqCensusSessionCore session) : base(session, 1) { }

        private OrganizationAccount Account(DtsRecord rec) => rec == null ? null : new OrganizationAccount(_session, rec.ID);

        public OrganizationAccount FindWithExternalID(string externalID) =>
            Account(First(r => r.GetFieldValueS(UserAccount.DtsFields.ExternalID) == externalID));

        /// <summary>The organization whose e-mail has the same domain as the given address.</summary>
        public OrganizationAccount FindFromMemberEmail(string email) =>
            Account(First(r => DtsField_Text.Equal(r.GetFieldValueS(UserAccount.DtsFields.Email).Split('@').Last(), email.Split('@').Last())));
    }

    public class VNLocation
    {
        public int ID { get; set; }
        public string ShortName { get; set; }
    }

    public class VNLocationCollection
    {
        private readonly MqCensusSessionCore _session;
        public VNLocationCollection(MqCensusSessionCore session) { _session = session; }

        public VNLocation GetByShortName(string shortName) =>
            _session.List("Locations").ToObject<List<VNLocation>>().FirstOrDefault(l => DtsField_Text.Equal(l.ShortName, shortName));

        public static string GetCountryName(string countryCode)
        {
            try
            {
                return new RegionInfo(countryCode).EnglishName;
            }
            catch (Exception)
            {
                return "";
            }
        }
    }

    public static class HDTicket
    {
        public static class DtsFields
        {
            public static readonly DtsField CreatedFromExtEntity = new DtsField("CreatedFromExtEntity");
            public static readonly DtsField Title = new DtsField("Title");
            public static readonly DtsField Description = new DtsField("Description");
            public static readonly DtsField RequestorEmail = new DtsField("RequestorEmail");
        }
    }

    /// <summary>The outgoing mail server: the data file's SMTPSettings object.</summary>
    public class SMTPSettings
    {
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public string Username { get; set; }
        public string Password { get; set; }
        public string LoginDomain { get; set; }
        public bool EnableTLS { get; set; }
        public bool EnableSsl { get; set; }
        public string Oauth2 { get; set; }

        public void LoadFromDB(MqCensusSessionCore session, bool loadPassword)
        {
            string password = Password;
            Newtonsoft.Json.JsonConvert.PopulateObject(session.Data["SMTPSettings"].ToString(), this);
            if (!loadPassword)
                Password = password;
        }
    }

    /// <summary>A queued outgoing mail. Address lists are separated by ';', Attachments holds ';'-separated paths.</summary>
    public class MqBaseMail
    {
        public int ID { get; set; }
        public string From { get; set; }
        public string Recipients { get; set; }
        public string CC { get; set; }
        public string BCC { get; set; }
        public string ReplyTo { get; set; }
        public string Subject { get; set; }
        public string BodyText { get; set; }
        public bool HTMLBody { get; set; }
        public string Attachments { get; set; } = "";
        public bool RequireReceipt { get; set; }
    }

    /// <summary>A project's outgoing mail queue: the project's OutgoingMail list.</summary>
    public class OutgoingMailQueue
    {
        private readonly JArray _mails;
        public OutgoingMailQueue(VNProject project) { _mails = (JArray)(project.Data["OutgoingMail"] ?? (project.Data["OutgoingMail"] = new JArray())); }

        public List<MqBaseMail> GetAll() => _mails.ToObject<List<MqBaseMail>>();
        public void Delete(int id) => _mails.Where(m => (int)m["ID"] == id).ToList().ForEach(m => m.Remove());
    }
}
