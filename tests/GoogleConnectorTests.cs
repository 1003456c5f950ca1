/*
 * Exercises each GoogleConnector job through TestEnv. TestEnv's first argument edits the Google
 * data (devices, users and queued failures, keyed by customer such as C01), and its editPlatform
 * argument edits platform.json before the test starts. A test either opens a session and builds a
 * connector itself (env.Open, env.Connector), or hands a job to env.Run. It then reads both sides
 * back with env.Read, Records and env.Device. The private helpers build platform edits or read
 * results, and Serials drains a paged device list request so queries can be checked by the serial
 * numbers Google returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using Newtonsoft.Json.Linq;
using RecordImporter;
using Xunit;
using static Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.ListRequest;
using static Tests.TestEnv;

namespace Tests
{
    /// <summary>The jobs of GoogleConnector as the web app calls them, against the Google stand-in server.</summary>
    public class GoogleConnectorTests
    {
        /// <summary>
        /// Returns an edit that replaces the whole Assets record array with the parsed JSON, so the
        /// test starts from exactly those assets and none of the seeded ones.
        /// </summary>
        private static Action<JObject> Assets(string json) => p => Records(p, "Assets").Replace(JArray.Parse(json));
        /// <summary>
        /// Returns an edit that sets one field of the first configuration item, which holds the
        /// Google rule's settings and its run totals. Tests call the returned action directly to
        /// combine it with other edits.
        /// </summary>
        private static Action<JObject> Rule(string field, JToken value) => p => Records(p, "ConfigurationItems")[0][field] = value;
        /// <summary>
        /// Re-reads platform.json on every call, so totals and logs written by a job that has just
        /// run are seen.
        /// </summary>
        private static JObject Config(TestEnv env) => (JObject)Records(env.Read("platform.json"), "ConfigurationItems")[0];

        /// <summary>
        /// Executes the request page by page, copying each NextPageToken back into the request,
        /// until a page has no devices or no next token. The request's PageToken is left changed,
        /// so the same request cannot be drained twice from its first page.
        /// </summary>
        private static List<string> Serials(ChromeosdevicesResource.ListRequest request)
        {
            List<string> serials = new List<string>();
            // A page with a null device list ends the loop before any token is read, so an empty
            // result gives an empty list.
            for (ChromeOsDevices page = request.Execute(); page.Chromeosdevices != null; page = request.Execute())
            {
                serials.AddRange(page.Chromeosdevices.Select(d => d.SerialNumber));
                if (page.NextPageToken == null) break;
                request.PageToken = page.NextPageToken;
            }
            return serials;
        }

        [Fact]
        public void DeviceListQueries_AreAppliedByGoogle()
        {
            // Adds a sixth, pre-provisioned device to customer C01, so the two
            // GetAllDevicesRequest calls at the end can be told apart (5 versus 6).
            using (TestEnv env = new TestEnv(g => ((JArray)g["devices"]["C01"]).Add(JObject.Parse("{deviceId:'D6',serialNumber:'SN006',status:'PRE_PROVISIONED'}"))))
            {
                GoogleConnector gc = env.Connector(env.Open());
                // A trailing slash on the OU path is accepted. With MaxResults of 1, getting both
                // Students devices proves that Serials followed the page token.
                ChromeosdevicesResource.ListRequest paged = gc.GetDevicesRequest("/Students/");
                paged.MaxResults = 1;
                Assert.Equal(new[] { "SN001", "SN002" }, Serials(paged));
                // With the last argument false, SN002 drops out. The sync test shows SN002 in
                // /Students/Grade1, so only /Students itself is listed. A path without a leading
                // slash is accepted too.
                Assert.Equal(new[] { "SN001" }, Serials(gc.GetDevicesRequest("Students", ProjectionEnum.BASIC, new ImportProcessParameters(), false)));

                DateTime from = new DateTime(2026, 12, 10, 0, 0, 0, DateTimeKind.Utc);
                // A from/until window of 36 hours becomes a sync range in the query, and Google
                // returns only the devices synced inside it.
                Assert.Equal(new[] { "SN001", "SN005" }, Serials(gc.GetDevicesRequest("", ProjectionEnum.FULL,
                    new ImportProcessParameters { ImportFromTS = from, ImportUntilTS = from.AddHours(36) }, true)));
                // QueryNewEntitiesOnly switches the date clause to registration time (the
                // register: clause in the next test), so a 30-day window picks a different pair.
                Assert.Equal(new[] { "SN002", "SN005" }, Serials(gc.GetDevicesRequest("", ProjectionEnum.FULL,
                    new ImportProcessParameters { ImportFromTS = from.AddDays(-30), QueryNewEntitiesOnly = true }, true)));
                // ImportItemOnly narrows the query to a single serial number through an id:
                // clause, whatever the start time.
                Assert.Equal(new[] { "SN004" }, Serials(gc.GetDevicesRequest("", ProjectionEnum.FULL,
                    new ImportProcessParameters { ImportFromTS = from, ImportItemOnly = "SN004" }, true)));
                // The last flag adds status:managed, which leaves out the pre-provisioned device
                // added above: 5 of the 6 devices. A path of "/" and an empty path both list from
                // the root.
                Assert.Equal(5, Serials(gc.GetAllDevicesRequest("/", ProjectionEnum.FULL, true, true)).Count);
                Assert.Equal(6, Serials(gc.GetAllDevicesRequest("", ProjectionEnum.FULL, true, false)).Count);
            }
        }

        [Fact]
        public void DeviceQuery_JoinsTheRuleFilterWithOneClause()
        {
            // Source_Filter_2 of the rule is the text every device query starts with, before any
            // clause the parameters add.
            using (TestEnv env = new TestEnv(editPlatform: Rule("Source_Filter_2", "status:ACTIVE")))
            {
                GoogleConnector gc = env.Connector(env.Open());
                DateTime from = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
                Func<ImportProcessParameters, string> query = p => gc.GetDevicesRequest("", ProjectionEnum.FULL, p, true).Query;

                // The rule filter and the date clause are joined by spaces. An open end is written
                // as a trailing ".." with nothing after it.
                Assert.Equal("status:ACTIVE   sync:2026-12-01T08:00:00..", query(new ImportProcessParameters { ImportFromTS = from }));
                Assert.Equal("status:ACTIVE   sync:2026-12-01T08:00:00..2026-12-02T08:00:00", query(new ImportProcessParameters { ImportFromTS = from, ImportUntilTS = from.AddDays(1) }));
                // An item ID replaces the sync window rather than joining it.
                Assert.Equal("status:ACTIVE   id:SN1", query(new ImportProcessParameters { ImportFromTS = from, ImportItemOnly = "SN1" }));
                // With QueryNewEntitiesOnly, the register clause wins and the item ID is dropped.
                Assert.Equal("status:ACTIVE   register:2026-12-01T08:00:00..", query(new ImportProcessParameters { ImportFromTS = from, ImportItemOnly = "SN1", QueryNewEntitiesOnly = true }));
                // DateTime.MaxValue as the start means no start: the query gets no date clause at
                // all. The next assertion shows the parameters object itself is changed to
                // DateTime.MinValue, a side effect that callers see.
                ImportProcessParameters noStart = new ImportProcessParameters { ImportFromTS = DateTime.MaxValue };
                Assert.Equal("status:ACTIVE  ", query(noStart));
                Assert.Equal(DateTime.MinValue, noStart.ImportFromTS);
                // The only-managed flag appends status:managed, with its own trailing space, after
                // the rule filter.
                Assert.Equal("status:ACTIVE   status:managed ", gc.GetAllDevicesRequest("", ProjectionEnum.FULL, true, true).Query);

                // A path made only of slashes is treated as the root: neither OrgUnitPath nor
                // IncludeChildOrgunits is set on the request.
                ChromeosdevicesResource.ListRequest root = gc.GetDevicesRequest("///");
                Assert.Null(root.OrgUnitPath);
                Assert.Null(root.IncludeChildOrgunits);
            }
        }

        [Fact]
        public void CountDevices_CountsEachOuOverSeveralPages()
        {
            using (TestEnv env = new TestEnv(g =>
            {
                // Puts 230 devices under /Students/Grade1 so the count has to span several pages.
                // Together with the two seeded Students devices, /Students reports 232, so a
                // parent OU's count includes its children.
                for (int i = 0; i < 230; i++)
                    ((JArray)g["devices"]["C01"]).Add(new JObject { ["deviceId"] = "X" + i, ["serialNumber"] = "X" + i.ToString("000"), ["orgUnitPath"] = "/Students/Grade1" });
            }))
            {
                env.Run(gc => gc.CountDevices());
                // CountDevices reports through the Log2 field of the configuration item, not
                // through a return value.
                string log = (string)Config(env)["Log2"];
                Assert.Contains("Org Unit :/Students is: 232", log);
                Assert.Contains("Org Unit :/Staff is: 2", log);
            }
        }

        [Fact]
        public void SyncDevices_AddsThenUpdatesAssets_WithinMaxToProcess()
        {
            using (TestEnv env = new TestEnv())
            {
                // Default parameters: no date window, no single item and no MaxToProcess limit.
                env.Run(gc => gc.SyncDevices(new ImportProcessParameters()));
                JObject platform = env.Read("platform.json");
                JArray assets = Records(platform, "Assets");
                // asset 1 (SN003, no device ID yet) is linked to D3, not doubled
                Assert.Equal(new[] { "SN003", "SN001", "SN002", "SN004" }, assets.Select(a => (string)a["SerialNumber"]));
                // ExternalID receives the Google device ID. New assets are appended after the
                // existing asset 1 that was linked.
                Assert.Equal(new[] { "D3", "D1", "D2", "D4" }, assets.Select(a => (string)a["ExternalID"]));
                Assert.Equal(new[] { "/Staff", "/Students", "/Students/Grade1", "/Staff" }, assets.Select(a => (string)a["Organizational_Unit"]));
                // State comes from the device's Google status; the fourth device arrives as
                // Retired.
                Assert.Equal(new[] { "Active", "Active", "Active", "Retired" }, assets.Select(a => (string)a["State"]));
                Assert.All(assets, a => Assert.Equal(1, (int)a["IntegrationSource"]));
                // Each distinct OU met during the sync becomes an Organizational_Unit choice of
                // the Assets project, four here.
                Assert.Equal(4, platform.SelectToken("Projects.Assets.Choices.Organizational_Unit").Count());
                // Worked totals: three new assets count as added, and linking the existing SN003
                // asset counts as synchronized, not added.
                Assert.Equal(new[] { 3, 1 }, new[] { "Total_Added2", "Total_Synchronized2" }.Select(f => (int)Config(env)[f]));

                // With MaxToProcess at 3, the second run handles 3 devices. None are added because
                // all already exist, and the asset count stays at 4.
                env.Edit("platform.json", Rule("MaxToProcess", 3));
                env.Run(gc => gc.SyncDevices(new ImportProcessParameters()));
                Assert.Equal(4, Records(env.Read("platform.json"), "Assets").Count);
                Assert.Equal(new[] { 3, 0, 3 }, new[] { "Total_Processed2", "Total_Added2", "Total_Synchronized2" }.Select(f => (int)Config(env)[f]));
            }
        }

        [Fact]
        public void SyncDevice_ResyncsOneAssetBySerialNumber()
        {
            // A single asset already linked to D2 in /Students/Grade1. D2 is then moved in Google
            // so that the two sides differ.
            using (TestEnv env = new TestEnv(editPlatform: Assets("[{ID:1,SerialNumber:'SN002',ExternalID:'D2',Organizational_Unit:'/Students/Grade1'}]")))
            {
                MqCensusSessionCore session = env.Open();
                GoogleConnector gc = env.Connector(session);
                // An OU is given without its leading slash here. The move makes Google's OU differ
                // from the asset's, and SyncDevice must then copy it back.
                Assert.True(gc.UpdateOUOfDeviceInGoogle("D2", "Staff"));
                gc.SyncDevice(new Asset(session.Projects.Get(VNProject.ProjTemplate.census), 1));
                // The file is read only after CloseSession.
                session.CloseSession();

                JObject platform = env.Read("platform.json");
                Assert.Equal("/Staff", (string)Records(platform, "Assets").Single()["Organizational_Unit"]);
                // A one-asset sync adds no OU choices, unlike SyncDevices.
                Assert.Null(platform.SelectToken("Projects.Assets.Choices"));
            }
        }

        [Fact]
        public void SyncOUs_AddsNewChoicesOnce()
        {
            using (TestEnv env = new TestEnv())
            {
                // Running the job twice shows that OUs already present are not added again: each
                // value appears once, in Google's order.
                env.Run(gc => gc.SyncOUs());
                env.Run(gc => gc.SyncOUs());
                JToken choices = env.Read("platform.json").SelectToken("Projects.Assets.Choices.Organizational_Unit");
                Assert.Equal(new[] { "/Students", "/Students/Grade1", "/Staff", "/Lost" }, choices.Select(c => (string)c["Value"]));
            }
        }

        /// <summary>
        /// Three assets linked to D1 to D3. Asset 1 is Active with an early UpdatedDate. Assets 2
        /// and 3 are marked Lost with a recent UpdatedDate, and asset 2 is Retired. These
        /// differences decide which moves and disables the tests below expect.
        /// </summary>
        private const string LinkedAssets = "[{ID:1,SerialNumber:'SN001',ExternalID:'D1',Organizational_Unit:'/Staff',State:'Active',IntegrationSource:1,UpdatedDate:'2026-01-01T00:00:00'}," +
            "{ID:2,SerialNumber:'SN002',ExternalID:'D2',Organizational_Unit:'/Staff',State:'Retired',IntegrationSource:1,Status:'Lost',UpdatedDate:'2026-12-14T00:00:00'}," +
            "{ID:3,SerialNumber:'SN003',ExternalID:'D3',Organizational_Unit:'/Students',State:'Active',IntegrationSource:1,Status:'Lost',UpdatedDate:'2026-12-14T00:00:00'}]";

        [Fact]
        public void UpdateOUOfDevice_MovesOnlyAllowedDevicesToExistingOUs()
        {
            using (TestEnv env = new TestEnv(editPlatform: Assets(LinkedAssets)))
            {
                MqCensusSessionCore session = env.Open();
                GoogleConnector gc = env.Connector(session);
                VNProject assets = session.Projects.Get(VNProject.ProjTemplate.Assets);

                // A direct move needs only an existing OU. An OU that does not exist returns false
                // and moves nothing.
                Assert.True(gc.UpdateOUOfDeviceInGoogle("D5", "Lost"));
                Assert.False(gc.UpdateOUOfDeviceInGoogle("D5", "Nowhere"));
                // Asset 2 is refused and asset 1 allowed. They differ in State (Retired versus
                // Active) and in Status, and one of these blocks the move.
                Assert.False(gc.UpdateOUOfDeviceInGoogleIfAllowed(new Asset(assets, 2), "/Lost"));
                Assert.True(gc.UpdateOUOfDeviceInGoogleIfAllowed(new Asset(assets, 1), "/Lost"));

                // D2 keeps its Google OU, which shows that the refused call changed nothing.
                Assert.Equal(new[] { "/Lost", "/Students/Grade1", "/Lost" }, new[] { "D1", "D2", "D5" }.Select(d => (string)env.Device(d)["orgUnitPath"]));
            }
        }

        [Fact]
        public void UpdateOUOfDevices_CopiesTheAssetsOUsToGoogle()
        {
            using (TestEnv env = new TestEnv(editPlatform: Assets(LinkedAssets)))
            {
                // Only assets updated after the cut-off are pushed. D3 moves to asset 3's
                // /Students, while D1 keeps its Google OU because asset 1 was updated earlier.
                env.Run(gc => gc.UpdateOUOfDevicesInGoogle_ModifiedSince(new DateTime(2026, 6, 1)));
                Assert.Equal(new[] { "/Students", "/Students" }, new[] { "D1", "D3" }.Select(d => (string)env.Device(d)["orgUnitPath"]));

                env.Run(gc => gc.UpdateOUOfDevicesInGoogle());
                // Without a cut-off every asset is pushed, so D1 now goes to /Staff. D2 stays in
                // /Students/Grade1 although its asset says /Staff, so the Retired asset 2 is
                // passed over.
                Assert.Equal(new[] { "/Staff", "/Students/Grade1" }, new[] { "D1", "D2" }.Select(d => (string)env.Device(d)["orgUnitPath"]));
            }
        }

        [Fact]
        public void OnLostDevices_MovesToTheLostOUOrDisablesTheDevice()
        {
            using (TestEnv env = new TestEnv(editPlatform: Assets(LinkedAssets)))
            {
                bool[] results = null;
                // An asset ID that does not exist (99) yields false. With no LostOU in the rule, a
                // lost device is disabled in Google.
                env.Run(gc => results = new[] { gc.OnLostDevices(new[] { 1 }), gc.OnLostDevices(new[] { 99 }) });
                Assert.Equal(new[] { true, false }, results);
                Assert.Equal("DISABLED", (string)env.Device("D1")["status"]);

                // Once LostOU is set, the device is moved there instead and stays ACTIVE, and the
                // asset's own OU is updated to match.
                env.Edit("platform.json", Rule("LostOU", "/Lost"));
                env.Run(gc => Assert.True(gc.OnLostDevices(new[] { 2 })));
                Assert.Equal("/Lost", (string)Records(env.Read("platform.json"), "Assets")[1]["Organizational_Unit"]);
                Assert.Equal("ACTIVE", (string)env.Device("D2")["status"]);
            }
        }

        [Fact]
        public void OnLostAllDevices_HandlesRecentLostAssetsInTheAllowedQuery()
        {
            using (TestEnv env = new TestEnv(editPlatform: Assets(LinkedAssets)))
            {
                // Relative to the cut-off, assets 2 and 3 are recent and Lost, yet only D3 is
                // disabled. Asset 2 is Retired, and asset 1 is older than the cut-off.
                env.Run(gc => Assert.True(gc.OnLostAllDevices(new DateTime(2026, 12, 1))));
                Assert.Equal(new[] { "ACTIVE", "ACTIVE", "DISABLED" }, new[] { "D1", "D2", "D3" }.Select(d => (string)env.Device(d)["status"]));
            }
        }

        [Fact]
        public void UpdateDeviceInGoogle_PushesTheAssetFields()
        {
            // Asset 1 carries the location, asset tag and primary user for D3. Assets 2 and 3
            // carry notes, and asset 3 is Retired.
            using (TestEnv env = new TestEnv(editPlatform: Assets("[{ID:1,SerialNumber:'SN003',ExternalID:'D3',Location:'Room 12',AssetTag:'T-3',Primary_User:'p@school.example',State:'Active',IntegrationSource:1}," +
                "{ID:2,SerialNumber:'SN001',ExternalID:'D1',Notes:'cart 4',State:'Active',IntegrationSource:1},{ID:3,SerialNumber:'SN002',ExternalID:'D2',Notes:'x',State:'Retired',IntegrationSource:1}]")))
            {
                MqCensusSessionCore session = env.Open();
                GoogleConnector gc = env.Connector(session);
                DtsRecord rec = session.Projects.Get(VNProject.ProjTemplate.census).Records.GetRecord(1, false);

                // With both flags true, the annotated user is not the asset's Primary_User but a
                // different account's address, so the flags change how the user is chosen. With
                // both false, Primary_User is pushed as it is.
                Assert.True(gc.UpdateDeviceInGoogle(rec, true, true));
                Assert.Equal(new[] { "Room 12", "T-3", "teacher@school.example" }, new[] { "annotatedLocation", "annotatedAssetId", "annotatedUser" }.Select(f => (string)env.Device("D3")[f]));
                Assert.True(gc.UpdateDeviceInGoogle(rec, false, false));
                Assert.Equal("p@school.example", (string)env.Device("D3")["annotatedUser"]);

                // The bulk push copies notes for the active asset only. The Retired asset's notes
                // never reach D2, which ends up with no notes field.
                gc.UpdateDevicesInGoogle(false);
                Assert.Equal("cart 4", (string)env.Device("D1")["notes"]);
                Assert.Null(env.Device("D2")["notes"]);
            }
        }

        [Fact]
        public void ExecuteRequest_RetriesRateLimitsAndGivesUpOnOtherErrors()
        {
            // An entry without code answers 403 "Request rate higher than configured.", as Google does.
            using (TestEnv env = new TestEnv(g => g["failNext"] = JArray.Parse("[{},{},{code:404,message:'Not Found'},{},{code:500,message:'Backend Error'}]")))
            {
                GoogleConnector gc = env.Connector(env.Open());
                // The five queued answers in failNext are used up in order, one per call, across
                // all three requests. The first two requests end with null once their tries or the
                // errors stop them, and the third returns all five devices.
                Assert.Null(GoogleConnector.ExecuteRequest(gc.GetDevicesRequest(""), 2, 10, gc.ImportRule));
                Assert.Null(GoogleConnector.ExecuteRequest(gc.GetDevicesRequest(""), 3, 10, gc.ImportRule));
                Assert.Equal(5, GoogleConnector.ExecuteRequest(gc.GetDevicesRequest(""), 3, 10, gc.ImportRule).Chromeosdevices.Count);
            }
        }

        [Fact]
        public void CheckAssetSyncIsHealthy_NotifiesWhenTheLastRunIsOld()
        {
            // Sets the enabled rule's LastRun to five days ago and adds a second, disabled Google
            // item for customer C02 with an early last run. Both show up in the health report.
            using (TestEnv env = new TestEnv(editPlatform: p =>
            {
                Rule("LastRun", DateTime.Now.AddDays(-5))(p);
                Records(p, "ConfigurationItems").Add(JObject.Parse("{ID:2,Type:'Google',TenantID:'C02',Enabled:0,LastRun:'2026-01-01T00:00:00'}"));
            }))
            {
                MqCensusSessionCore session = env.Open();
                // The check returns its log text and also writes a notification into
                // platform.json, which is read after CloseSession.
                string log = GoogleConnector.CheckAssetSyncIsHealthy(session);
                Assert.Contains("... NOT OK", log);
                Assert.Contains("The integration is not enabled and was last run on:", log);
                session.CloseSession();
                Assert.Equal("Google Asset Sync May not be all good", (string)env.Read("platform.json")["Notifications"].Single()["Subject"]);
            }
        }

        [Theory]
        [InlineData(0, 4, true)]   // 3 active, 4 synced recently
        [InlineData(3, 4, false)]  // 6 active, 4 synced recently: under 70%
        [InlineData(0, 0, false)]  // nothing processed last time
        public void CheckAssetSyncIsHealthy_Thresholds(int staleActiveAssets, int totalProcessed, bool healthy)
        {
            using (TestEnv env = new TestEnv())
            {
                // A full sync first, so the assets carry fresh update times.
                env.Run(gc => gc.SyncDevices(new ImportProcessParameters()));
                env.Edit("platform.json", p =>
                {
                    // Adds Active assets with an early UpdatedDate. This raises the active count
                    // without adding recent syncs, which is what the 70% ratio in the cases above
                    // depends on.
                    for (int i = 0; i < staleActiveAssets; i++)
                        Records(p, "Assets").Add(JObject.Parse("{ID:" + (10 + i) + ",State:'Active',IntegrationSource:1,UpdatedDate:'2026-01-01T00:00:00'}"));
                    // Total_Processed2 is the figure that the active count is measured against. A
                    // value of 0 is unhealthy on its own.
                    Rule("Total_Processed2", totalProcessed)(p);
                });
                MqCensusSessionCore session = env.Open();
                GoogleConnector.CheckAssetSyncIsHealthy(session);
                session.CloseSession();
                // Health is judged only by whether a Notifications entry was written.
                Assert.Equal(healthy, env.Read("platform.json")["Notifications"] == null);
            }
        }

        [Fact]
        public void SuspendUser_SuspendsTheGoogleUser()
        {
            using (TestEnv env = new TestEnv())
            {
                MqCensusSessionCore session = env.Open();
                GoogleConnector gc = env.Connector(session);
                // The platform account is found by email, and the Google user u2 ends up suspended
                // in google.json.
                Assert.True(gc.SuspendUser(session.UserAccounts.FirstWithEmail("teacher@school.example")));
                Assert.True((bool)env.Read("google.json").SelectToken("users.C01[?(@.id == 'u2')].suspended"));
            }
        }

        [Theory]
        [InlineData("C01", "info@school.example", 1, 2)]    // found by external ID
        [InlineData("", "info@school.example", 1, 2)]       // linked by domain
        [InlineData("", "info@other.example", 3, 3)]        // created from the Google customer
        public void LoadOrganization_FindsLinksOrCreates(string orgExternalID, string orgEmail, int expectedOrgID, int accounts)
        {
            using (TestEnv env = new TestEnv(editPlatform: p =>
            {
                // The first user account stands for the organization. Its ExternalID and Email
                // decide whether LoadOrganization finds it, links it, or creates a new account.
                Records(p, "UserAccounts")[0]["ExternalID"] = orgExternalID;
                Records(p, "UserAccounts")[0]["Email"] = orgEmail;
            }))
            {
                env.Run(gc => gc.LoadOrganization());
                JObject platform = env.Read("platform.json");
                JObject org = (JObject)Records(platform, "UserAccounts").Last();
                // OrganizationID records the account used: the existing first one, or a newly
                // added third.
                Assert.Equal(expectedOrgID, (int)Config(env)["OrganizationID"]);
                Assert.Equal(accounts, Records(platform, "UserAccounts").Count);
                // Whichever path is taken, the chosen account ends up with the Google customer ID
                // C01 as its ExternalID.
                Assert.Equal("C01", (string)Records(platform, "UserAccounts")[expectedOrgID - 1]["ExternalID"]);
                if (accounts == 3)
                {
                    // A created organization takes its name and email from the Google customer,
                    // not from the seeded account's differing address, and gets LocationID 1.
                    Assert.Equal(new[] { "Example School", "info@school.example", "1" }, new[] { "Name", "Email", "LocationID" }.Select(f => (string)org[f]));
                }
            }
        }

        [Fact]
        public void OrgUnitAndDeviceLookups()
        {
            using (TestEnv env = new TestEnv())
            {
                GoogleConnector gc = env.Connector(env.Open());
                // GetOUID drops the slashes around the path.
                Assert.Equal("Students", gc.GetOUID("/Students/"));
                Assert.Equal(new[] { "/Students/Grade1" }, gc.GetAllOUChildren("/Students"));
                // An OU without children gives null, not an empty list.
                Assert.Null(gc.GetAllOUChildren("/Students/Grade1"));
                Assert.Equal("D2", gc.GetDeviceDetailsFromGoogle("SN002").DeviceId);
                // A serial number Google doesn't know gives null.
                Assert.Null(gc.GetDeviceDetailsFromGoogle("SN999"));
            }
        }

        [Fact]
        public void Reconcile_LinksAssetsBySerialNumberAndAddsTheMissing()
        {
            using (TestEnv env = new TestEnv())
            {
                // The existing SN003 asset is linked to D3 and gets IntegrationSource 1. Devices
                // without an asset are appended, including D5, which SyncDevices did not add.
                env.Run(gc => gc.ReconcileGoogleDevicesWithVZAssets());
                JArray assets = Records(env.Read("platform.json"), "Assets");
                Assert.Equal(new[] { "D3", "D1", "D2", "D4", "D5" }, assets.Select(a => (string)a["ExternalID"]));
                Assert.Equal(1, (int)assets[0]["IntegrationSource"]);

                // Reconciling deprovisioned devices against /Deprovisioned adds no asset here.
                env.Run(gc => gc.ReconcileGoogleDeprovisionedDevices("/Deprovisioned"));
                Assert.Equal(5, Records(env.Read("platform.json"), "Assets").Count);
            }
        }

        [Fact]
        public void UserLookups_SkipArchivedUsersAndIncludeChildOUs()
        {
            using (TestEnv env = new TestEnv())
            {
                GoogleConnector gc = env.Connector(env.Open());
                // Returns the user as indented JSON text, and the student user does not appear in
                // it.
                string details = gc.GetUserDetailsFromGoogle("teacher@school.example");
                Assert.Contains("\"primaryEmail\": \"teacher@school.example\"", details);
                Assert.DoesNotContain("student1", details);
                // One "email,OU" line per user, each ending in a newline, with child OUs included.
                // A trailing slash on the OU is accepted.
                Assert.Equal("head@school.example,/Staff/Office" + Environment.NewLine + "teacher@school.example,/Staff" + Environment.NewLine,
                    gc.GetUsersInOUandChildOUs("/Staff/", false));
            }
        }

        [Fact]
        public void ReconcileUsersFromOUsAndChildren_AddsMissingUsersAndUpdatesOUs()
        {
            using (TestEnv env = new TestEnv())
            {
                // The existing second account gets its OU set to /Staff, and the user from the
                // child OU /Staff/Office is added with its Google ID and full name.
                env.Run(gc => gc.ReconcileUsersFromOUsAndChildren());
                JArray users = Records(env.Read("platform.json"), "UserAccounts");
                Assert.Equal(3, users.Count);
                Assert.Equal("/Staff", (string)users[1]["Organizational_Unit"]);
                Assert.Equal(new[] { "head@school.example", "u3", "/Staff/Office", "Head Teacher" },
                    new[] { "Email", "ExternalID", "Organizational_Unit", "Name" }.Select(f => (string)users[2][f]));
            }
        }

        [Fact]
        public void ExecutePendingActions_RunsTheActionsOfThisIntegration()
        {
            // Only assets of IntegrationSource 1 that have a pending action are run: asset 2
            // belongs to another integration and asset 3 has none. The return value counts the
            // actions run, and a done action is cleared to an empty string.
            using (TestEnv env = new TestEnv(editPlatform: Assets("[{ID:1,ExternalID:'D1',IntegrationSource:1,PendingAction:'DisableDeviceOnLost'}," +
                "{ID:2,ExternalID:'D2',IntegrationSource:2,PendingAction:'DisableDeviceOnLost'},{ID:3,ExternalID:'D3',IntegrationSource:1}]")))
            {
                env.Run(gc => Assert.Equal(1, gc.ActionExecuter.ExecutePendingActions()));
                Assert.Equal(new[] { "DISABLED", "ACTIVE", "ACTIVE" }, new[] { "D1", "D2", "D3" }.Select(d => (string)env.Device(d)["status"]));
                Assert.Equal("", (string)Records(env.Read("platform.json"), "Assets")[0]["PendingAction"]);
            }
        }
    }
}
