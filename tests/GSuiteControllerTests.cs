/*
 * Drives the GSuiteController and AuthCallbackController actions end to end against the Google
 * OAuth and directory server at the TestEnv base URI, then checks their results and the JSON files
 * they change. App builds a TestEnv, points the GOOGLE_* environment variables at it, and hands
 * out controllers that all share one fake session. Authorization runs as a real redirect chain.
 * SetupAuthentication yields a consent URL, Consent fetches it and passes the returned code to
 * AuthCallbackController, and the resulting URL re-enters SetupAuthentication. Tests then read
 * platform.json and google.json back through Env to see what each action wrote.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Google.Apis.Auth.OAuth2.Responses;
using MqCenCore;
using MqCenCore.WebRequestEntity;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using ServiceCensusCore.Controllers;
using ServiceCensusCore.RequestEntities;
using ServiceCensusCore.RequestResponseEntities;
using Xunit;
using static Tests.TestEnv;

namespace Tests
{
    /// <summary>
    /// The web app's actions, called on its controllers with a fake HTTP context (request and web session), with
    /// its Google settings pointed at the stand-in server.
    /// </summary>
    public class GSuiteControllerTests
    {
        /// <summary>
        /// Base of every fake request URL. Authorize strips exactly Site.Length characters from a
        /// callback redirect to get the controller path, so redirects must begin with this string.
        /// </summary>
        private const string Site = "http://census.test/";

        /// <summary>
        /// The query string is parsed from Url on each access, so a path such as
        /// "GSuite/SetupAuthentication/1?reent=1&amp;" yields reent=1. Any form value makes the
        /// method POST; LogOn with no form is therefore a GET.
        /// </summary>
        private sealed class Request : HttpRequestBase
        {
            public Request(string url, NameValueCollection form) { Url = new Uri(url); Form = form ?? new NameValueCollection(); }
            public override Uri Url { get; }
            public override NameValueCollection Form { get; }
            public override NameValueCollection QueryString => HttpUtility.ParseQueryString(Url.Query);
            public override string HttpMethod => Form.Count > 0 ? "POST" : "GET";
        }

        /// <summary>
        /// A missing key reads as null instead of throwing. Each App owns one instance and passes
        /// it to every controller it creates.
        /// </summary>
        private sealed class Session : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
            public override object this[string name] { get => _values.TryGetValue(name, out object v) ? v : null; set => _values[name] = value; }
        }

        private sealed class Context : HttpContextBase
        {
            public Context(HttpRequestBase request, HttpSessionStateBase session) { Request = request; Session = session; }
            public override HttpRequestBase Request { get; }
            public override HttpSessionStateBase Session { get; }
        }

        private sealed class App : IDisposable
        {
            private readonly Session _session = new Session();
            public TestEnv Env { get; }
            /// <summary>
            /// Folder where tokens are kept, inside the test directory; HasToken throws
            /// DirectoryNotFoundException while it does not exist.
            /// </summary>
            public string Tokens => Path.Combine(Env.Dir, "tokens");
            /// <summary>
            /// True when any file name ends in "TokenResponse-1", whatever its prefix.
            /// </summary>
            public bool HasToken => Directory.GetFiles(Tokens, "*TokenResponse-1").Any();

            /// <summary>
            /// The edit callbacks are passed to TestEnv to shape the Google and platform data
            /// before any controller runs. The environment variables are process-wide and stay set
            /// after Dispose.
            /// </summary>
            public App(Action<JObject> editGoogle = null, Action<JObject> editPlatform = null)
            {
                Env = new TestEnv(editGoogle, editPlatform);
                Environment.SetEnvironmentVariable("GOOGLE_BASE_URI", Env.BaseUri);
                Environment.SetEnvironmentVariable("GOOGLE_TOKEN_FOLDER", Tokens);
                Environment.SetEnvironmentVariable("GOOGLE_CLIENT_ID", "census-test");
            }

            /// <summary>
            /// Each call builds a new controller with empty RouteData but the shared session, so
            /// separate calls behave like successive requests from one browser.
            /// </summary>
            public T Controller<T>(string path, NameValueCollection form = null) where T : Controller, new()
            {
                T c = new T();
                c.ControllerContext = new ControllerContext(new Context(new Request(Site + path, form), _session), new RouteData(), c);
                return c;
            }

            public GSuiteController GSuite(string path = "GSuite", NameValueCollection form = null) => Controller<GSuiteController>(path, form);

            /// <summary>Gets the stand-in's consent page, takes its answer to the callback and gives where that leads.</summary>
            public string Consent(string consentUrl)
            {
                // Redirects are not followed, so the Location header carrying the code and state
                // can be read directly.
                using (HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    Uri back = http.GetAsync(consentUrl).Result.Headers.Location;
                    // The callback controller gets the redirect's path and query, minus the
                    // leading slash, appended to Site.
                    AuthCallbackController callback = Controller<AuthCallbackController>(back.PathAndQuery.TrimStart('/'));
                    NameValueCollection answer = HttpUtility.ParseQueryString(back.Query);
                    // Every query parameter goes into the AuthorizationCodeResponseUrl. The cast
                    // throws if the callback answers with anything other than a RedirectResult.
                    return ((RedirectResult)callback.IndexAsync(new AuthorizationCodeResponseUrl(answer.AllKeys.ToDictionary(k => k, k => answer[k])), default).Result).Url;
                }
            }

            /// <summary>
            /// For example, Setup(1, "?reent=1&amp;") requests
            /// "GSuite/SetupAuthentication/1?reent=1&amp;" and returns the redirect URL, which is
            /// either a consent page or the success page.
            /// </summary>
            public string Setup(int id, string query = "") => ((RedirectResult)GSuite("GSuite/SetupAuthentication/" + id + query).SetupAuthentication(id).Result).Url;

            /// <summary>
            /// Runs the full chain. The consent URL leads to a callback, which returns Site +
            /// "GSuite/SetupAuthentication/1?reent=1&amp;". That is re-entered and must end at
            /// /connect/Success.html. A non-redirect result becomes null and fails the assertion.
            /// </summary>
            public void Authorize(int id = 1) => Assert.Equal("/connect/Success.html", GSuite(Consent(Setup(id)).Substring(Site.Length)).SetupAuthentication(id).Result is RedirectResult r ? r.Url : null);

            /// <summary>An id_token for teacher@ that the stand-in issues to the client: consent with login_hint, then token.</summary>
            public string IdToken(string clientId)
            {
                using (HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
                {
                    string back = Site + "cb";
                    // login_hint picks the account the token is issued for. Site + "cb" is never
                    // served; only the Location header is read.
                    Uri answer = http.GetAsync(Env.BaseUri + "o/oauth2/auth?scope=openid%20email&login_hint=teacher@school.example&client_id=" + clientId + "&redirect_uri=" + back).Result.Headers.Location;
                    FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", HttpUtility.ParseQueryString(answer.Query)["code"] }, { "redirect_uri", back } });
                    // The code is exchanged at the token endpoint, and the result is null if the
                    // response has no id_token.
                    return (string)JObject.Parse(http.PostAsync(Env.BaseUri + "token", form).Result.Content.ReadAsStringAsync().Result)["id_token"];
                }
            }

            public string LogOn(string idToken) => GSuite("GSuite/LogOn", new NameValueCollection { { "id_token", idToken } }).LogOn().Url;

            /// <summary>
            /// Re-reads platform.json on each access, so it reflects whatever the last action
            /// wrote.
            /// </summary>
            public JArray Assets => Records(Env.Read("platform.json"), "Assets");
            /// <summary>
            /// Single throws unless exactly one asset has this ID.
            /// </summary>
            public JObject Asset(int id) => (JObject)Assets.Single(a => (int)a["ID"] == id);
            public void Dispose() => Env.Dispose();
        }

        /// <summary>
        /// Throws if the action did not redirect to a route.
        /// </summary>
        private static string Action(ActionResult result) => (string)((RedirectToRouteResult)result).RouteValues["action"];

        [Fact]
        public void SetupAuthentication_StoresTheToken_ReentryKeepsIt_ResetForgetsIt()
        {
            using (App app = new App())
            {
                string consent = app.Setup(1);
                Assert.StartsWith(app.Env.BaseUri + "o/oauth2/auth?", consent);
                string back = app.Consent(consent);
                // The callback sends the browser back to setup with reent=1, and the token file
                // exists at this point.
                Assert.Equal(Site + "GSuite/SetupAuthentication/1?reent=1&", back);
                Assert.True(app.HasToken);
                // Re-entry with reent keeps the stored token and goes straight to the success
                // page.
                Assert.Equal("/connect/Success.html", app.Setup(1, "?reent=1&"));
                Assert.True(app.HasToken);
                Assert.True(app.GSuite().CountDevices(1).Result.Result);

                // Calling setup again without reent discards the token and restarts consent.
                Assert.StartsWith(app.Env.BaseUri, app.Setup(1));
                Assert.False(app.HasToken);
                app.Consent(app.Setup(1));
                // Reset also removes the token, as HasToken shows.
                Assert.True(app.GSuite().Reset(1).Result);
                Assert.False(app.HasToken);

                // With no token, device actions fail or redirect to NotEnabled, while SyncUsers
                // asks for consent again.
                Assert.False(app.GSuite().CountDevices(1).Result.Result);
                Assert.Equal("/connect/GSuite/NotEnabled.htm", app.GSuite().ExecutePendingActions().Result.Redirect);
                Assert.Equal("/connect/GSuite/NotEnabled.htm", ((RedirectResult)app.GSuite().SyncDevices(1).Result).Url);
                Assert.StartsWith(app.Env.BaseUri + "o/oauth2/auth?", ((RedirectResult)app.GSuite().SyncUsers().Result).Url);
            }
        }

        [Fact]
        public void SyncDevices_RunsEachIntegration_ThenShowsSyncInProgress()
        {
            // Google gets one extra device under tenant C02. The platform gets an enabled
            // configuration item 2 for C02 and a disabled item 3 for C03.
            using (App app = new App(g => g["devices"]["C02"] = JArray.Parse("[{deviceId:'E1',serialNumber:'SN101',status:'ACTIVE',orgUnitPath:'/'}]"),
                p => Records(p, "ConfigurationItems").Merge(JArray.Parse("[{ID:2,Type:'Google',TenantID:'C02',Enabled:1,Source_Filter_1:''},{ID:3,Type:'Google',TenantID:'C03',Enabled:0}]"))))
            {
                app.Authorize(1);
                app.Authorize(2);
                // SyncDevices(1) imports only item 1's four devices; nothing is tagged with source
                // 2 yet.
                Assert.Equal("SyncInProgress", Action(app.GSuite().SyncDevices(1).Result));
                Assert.Equal(4, app.Assets.Count(a => (int?)a["IntegrationSource"] == 1));
                Assert.DoesNotContain(app.Assets, a => (int?)a["IntegrationSource"] == 2);

                // This action, with its name spelled as it is, also runs item 2, adding SN101
                // under IntegrationSource 2.
                Assert.Equal("SyncInProgress", Action(app.GSuite().ChomeOSDevicesToXML().Result));
                Assert.Equal("SN101", (string)app.Assets.Single(a => (int?)a["IntegrationSource"] == 2)["SerialNumber"]);
                Assert.Equal("SyncInProgress", ((ViewResult)app.GSuite().SyncInProgress()).ViewName);
            }
        }

        [Fact]
        public void UpdateDevicesOU_SaysWhetherAllMoved_AndSyncDeviceReadsTheMoveBack()
        {
            using (App app = new App())
            {
                app.Authorize();
                app.GSuite().SyncDevices(1).Wait();
                // Asset 6 points at an ExternalID the Google server does not know, so moving it
                // fails.
                app.Env.Edit("platform.json", p => Records(p, "Assets").Add(JObject.Parse("{ID:6,ExternalID:'D404',IntegrationSource:1}")));

                StandardResponse all = app.GSuite().UpdateDevicesOU(new RequestSetDevicesOU { AssetIDs = new[] { 2, 3 }, OU = "/Staff" }).Result;
                Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":\"OUs updated\"}", all.ToString());
                Assert.Equal("/Staff", (string)app.Env.Device("D2")["orgUnitPath"]);

                // A mixed batch still reports Result true, but with a different message. Asset 1
                // moves (its device D3 now shows /Lost), while asset 6 does not.
                StandardResponse some = app.GSuite().UpdateDevicesOU(new RequestSetDevicesOU { AssetIDs = new[] { 1, 6 }, OU = "/Lost" }).Result;
                Assert.Equal((true, "Some OUs NOT updated"), (some.Result, some.Message));
                Assert.Equal("/Lost", (string)app.Env.Device("D3")["orgUnitPath"]);
                // Only when every asset fails is Result false.
                Assert.False(app.GSuite().UpdateDevicesOU(new RequestSetDevicesOU { AssetIDs = new[] { 6 }, OU = "/Lost" }).Result.Result);

                // UpdateDevicesOU changes only the Google side, so the local record keeps its old
                // unit until SyncDevice reads it back.
                Assert.Equal("/Students", (string)app.Asset(2)["Organizational_Unit"]);
                Assert.Equal("SyncInProgress", Action(app.GSuite().SyncDevice(2).Result));
                Assert.Equal("/Staff", (string)app.Asset(2)["Organizational_Unit"]);
            }
        }

        [Fact]
        public void SyncUsers_AsksForConsent_ThenAddsTheUsers_SyncAllAlsoTheDevices()
        {
            using (App app = new App())
            {
                // The first SyncUsers, with no token, redirects to consent; after consent the same
                // call imports users and returns to IndexAsync.
                app.Consent(((RedirectResult)app.GSuite().SyncUsers().Result).Url);
                Assert.Equal("IndexAsync", Action(app.GSuite().SyncUsers().Result));
                JArray users = Records(app.Env.Read("platform.json"), "UserAccounts");
                Assert.Equal("/Staff/Office", (string)users.Single(u => (string)u["Email"] == "head@school.example")["Organizational_Unit"]);
                Assert.Equal("/Staff", (string)users.Single(u => (string)u["Email"] == "teacher@school.example")["Organizational_Unit"]);
                Assert.Equal("IndexAsync", Action(app.GSuite().SyncUsersInfo(1, null).Result));
                Assert.IsType<ViewResult>(app.GSuite().IndexAsync(default));

                // SyncAll also imports devices. None were synced earlier in this test, yet four
                // carry IntegrationSource 1 afterwards.
                JsonResult json = (JsonResult)app.GSuite().SyncAll().Result;
                Assert.Equal("Sync done.", ((StandardResponse)json.Data).Message);
                Assert.Equal(4, app.Assets.Count(a => (int?)a["IntegrationSource"] == 1));
                Assert.Equal(3, Records(app.Env.Read("platform.json"), "UserAccounts").Count);
            }
        }

        [Fact]
        public void DeviceActions_OnLost_UpdateDevice_PendingActions_SyncOUs_CountDevices()
        {
            using (App app = new App())
            {
                app.Authorize();
                app.GSuite().SyncDevices(1).Wait();
                // Asset 2 is linked to device D1, which the action disables.
                Assert.True(app.GSuite().OnLostDevices(new RequestSetDevicesOU { AssetIDs = new[] { 2 } }).Result.Result);
                Assert.Equal("DISABLED", (string)app.Env.Device("D1")["status"]);

                // Records are edited by array position. The third gets a Location that
                // UpdateDevice pushes for asset 3/D2. The first gets a pending action, which
                // ExecutePendingActions carries out on D3.
                app.Env.Edit("platform.json", p => { p["Projects"]["Assets"]["Records"][2]["Location"] = "Room 7"; p["Projects"]["Assets"]["Records"][0]["PendingAction"] = "DisableDeviceOnLost"; });
                app.GSuite().UpdateDevice(new AssetRequest { ID = 3, ExternalID = "D2" }).Wait();
                Assert.Equal("Room 7", (string)app.Env.Device("D2")["annotatedLocation"]);
                StandardResponse pending = app.GSuite().ExecutePendingActions().Result;
                Assert.Equal((true, ""), (pending.Result, pending.Redirect));
                Assert.Equal("DISABLED", (string)app.Env.Device("D3")["status"]);

                // Unit choices come from Google; four end up stored under Choices.
                Assert.True(app.GSuite().SyncOUs(0).Result.Result);
                Assert.Equal(4, ((JArray)app.Env.Read("platform.json")["Projects"]["Assets"]["Choices"]["Organizational_Unit"]).Count);
                Assert.Equal("{\"Result\":true,\"Redirect\":\"\",\"Message\":\"Task complete.\"}", app.GSuite().CountDevices(1).Result.ToString());
                // CountDevices writes its per-unit counts into Log2 of the first configuration
                // item.
                Assert.Contains("The number of devices in Org Unit :/Students is: 2", (string)Records(app.Env.Read("platform.json"), "ConfigurationItems")[0]["Log2"]);
            }
        }

        [Fact]
        public void UploadFile_PutsTheFileInDrive_LogOn_SignsInTheUserOfTheIdToken()
        {
            using (App app = new App())
            {
                app.Authorize();
                string source = Path.Combine(app.Env.Dir, "report.txt");
                File.WriteAllText(source, "census report");
                // The uploaded file lands in google.json's drive list, with its content
                // base64-encoded.
                Assert.Equal("SyncInProgress", Action(app.GSuite().UploadFile(new FileOperation { TargetSystem = 1, Source = source, Target = "Census.txt" }).Result));
                JObject file = (JObject)app.Env.Read("google.json")["drive"].Single();
                Assert.Equal(("Census.txt", "census report"), ((string)file["name"], Encoding.UTF8.GetString(Convert.FromBase64String((string)file["content"]))));

                // Issued for "census-test", the same client ID set in GOOGLE_CLIENT_ID, so LogOn
                // accepts it and signs in user account 2.
                string idToken = app.IdToken("census-test");
                Assert.Equal("/connect/Home.htm?user=2", app.LogOn(idToken));
                Assert.NotNull(Records(app.Env.Read("platform.json"), "UserAccounts")[1]["LastSignIn"]);
                string[] parts = idToken.Split('.');
                // The payload is altered while the original signature is kept, and LogOn rejects
                // it by sending the browser back to /connect/.
                string renamed = Base64UrlEncoder.Encode(Base64UrlEncoder.Decode(parts[1]).Replace("\"Teacher\"", "\"Mallory\""));
                Assert.Equal("/connect/", app.LogOn(parts[0] + "." + renamed + "." + parts[2]));
                // A token issued to another client ID is also rejected, as is a GET with no
                // id_token at all.
                Assert.Equal("/connect/", app.LogOn(app.IdToken("other-client")));
                Assert.Equal("/connect/", app.GSuite("GSuite/LogOn").LogOn().Url);
            }
        }
    }
}
