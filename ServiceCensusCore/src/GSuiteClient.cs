using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Auth;
using Google.Apis.Auth.Mvc;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using RecordImporter;
using ServiceCensusCore.RequestResponseEntities;

namespace GSuiteAPI
{
    /// <summary>
    /// The web app's way to the Google tenants of the integrations: opens their Google sessions and runs the
    /// jobs that GoogleConnector does not. Settings (environment variables): GOOGLE_CLIENT_ID and
    /// GOOGLE_CLIENT_SECRET, GOOGLE_TOKEN_FOLDER where each integration's token is kept, and GOOGLE_BASE_URI,
    /// one server for the Directory, OAuth and Drive calls in place of Google's own.
    /// </summary>
    public class GSuiteClient
    {
        private MqCensusSessionCore _session = null;

        public GSuiteClient(MqCensusSessionCore session)
        {
            _session = session;
            SessionDispatcher = new GSuiteSessionDispatcher();
        }

        public GSuiteSessionDispatcher SessionDispatcher { get; }

        internal static string Setting(string name) => Environment.GetEnvironmentVariable(name);

        /// <summary>The IDs of the Google integrations whose import rule is enabled; a disabled one is passed by.</summary>
        public static int[] GetIntegrationIDs(MqCensusSessionCore session)
        {
            return session.ConfigurationItems.GetGoogleIntegrationIDs().Where(id => ImportRuleCollection.Get(id, session)?.Enabled == true).ToArray();
        }

        /// <summary>
        /// The user of a Google sign-in, from the OpenID Connect id_token that it posts (or puts in the query), once
        /// the token's signature (the certificates at GOOGLE_BASE_URI), audience (GOOGLE_CLIENT_ID), issuer and
        /// expiry are verified. Null without one, or when it fails.
        /// </summary>
        public static ExternalLogonInfo GetLogonInfo(HttpRequestBase request)
        {
            string idToken = new OpenIdConnectMessage(request.HttpMethod == "POST" ? request.Form : request.QueryString).IdToken;
            if (string.IsNullOrEmpty(idToken))
            {
                return null;
            }
            try
            {
                GoogleJsonWebSignature.Payload token = JsonWebSignature.VerifySignedTokenAsync<GoogleJsonWebSignature.Payload>(idToken, new SignedTokenVerificationOptions
                {
                    CertificatesUrl = (Setting("GOOGLE_BASE_URI") ?? "https://www.googleapis.com/") + "oauth2/v3/certs",
                    TrustedAudiences = { Setting("GOOGLE_CLIENT_ID") },
                    TrustedIssuers = { "https://accounts.google.com", "accounts.google.com" }
                }).GetAwaiter().GetResult();
                return new ExternalLogonInfo { Email = token.Email, Name = token.Name, ExternalID = token.Subject };
            }
            catch (InvalidJwtException e)
            {
                MqEventLog.LogError(e);
                return null;
            }
        }

        /// <summary>
        /// Finds the asset's integration and opens its Google session, asking for consent when there is no token.
        /// </summary>
        public StandardResponse OpenSession(int assetId, out ImportRule importRule, out Asset asset, out int integrationId, Controller controller)
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "The asset has no Google integration." };
            importRule = null;
            asset = null;
            integrationId = 0;
            try
            {
                asset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.census), assetId);
                integrationId = asset.DtsRecAsset.GetFieldValueL(Asset.DtsFields.IntegrationSource);
                ImportRule ir = importRule = ImportRuleCollection.Get(integrationId, _session);
                if (ir != null)
                {
                    response = Task.Run(() => SessionDispatcher.OpenSession(ir, controller)).Result;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return response;
        }

        /// <summary>
        /// A connector on the integration's Google session, opened with its stored token. Null when it has none.
        /// </summary>
        public GoogleConnector GetGoogleConnector_OpenSession(int integrationId)
        {
            GoogleConnector connector = null;
            try
            {
                ImportRule ir = ImportRuleCollection.Get(integrationId, _session);
                if (SessionDispatcher.Get(integrationId) != null || Task.Run(() => SessionDispatcher.OpenSessionNonInteractive(ir, this, null)).Result)
                {
                    connector = new GoogleConnector(ir, SessionDispatcher.Get(integrationId));
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return connector;
        }

        /// <summary>Forgets the integration's stored Google token, so that the next session asks for consent.</summary>
        public void Reset(int integrationId)
        {
            try
            {
                IAuthorizationCodeFlow flow = new GSuiteFlowMetadata(integrationId).Flow;
                Task.Run(() => flow.DeleteTokenAsync(integrationId.ToString(), CancellationToken.None)).Wait();
                MqEventLog.LogInformation("Google token of integration " + integrationId + " removed.");
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>Adds the users of the integration's mapped OUs and their children, and updates their OUs.</summary>
        public void SyncUsers(ImportRule importRule)
        {
            try
            {
                new GoogleConnector(importRule, SessionDispatcher.Get(importRule.ID)).ReconcileUsersFromOUsAndChildren();
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>Puts the file source of this server into the tenant's Google Drive, named target.</summary>
        public void UploadFile(ImportRule importRule, string source, string target)
        {
            try
            {
                MultipartContent body = new MultipartContent("related");
                body.Add(new StringContent(JsonConvert.SerializeObject(new { name = target }), Encoding.UTF8, "application/json"));
                body.Add(new ByteArrayContent(File.ReadAllBytes(source)));

                string url = (Setting("GOOGLE_BASE_URI") ?? "https://www.googleapis.com/") + "upload/drive/v3/files?uploadType=multipart";
                HttpClient http = SessionDispatcher.Get(importRule.ID).HttpClient;
                HttpResponseMessage answer = Task.Run(() => http.PostAsync(url, body)).Result;
                answer.EnsureSuccessStatusCode();

                MqEventLog.LogInformation("Uploaded " + source + " to the Google Drive of integration " + importRule.ID + " as " + target);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }

    /// <summary>
    /// Opens the Google sessions of integrations: a Directory service on the integration's OAuth credential.
    /// </summary>
    public class GSuiteSessionDispatcher
    {
        private readonly Dictionary<int, DirectoryService> _services = new Dictionary<int, DirectoryService>();

        /// <summary>Result true when the integration has a token; else Redirect is Google's consent page.</summary>
        public async Task<StandardResponse> OpenSession(ImportRule importRule, Controller controller)
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "The Google integration is not enabled." };
            try
            {
                if (importRule != null && importRule.Enabled)
                {
                    AuthorizationCodeWebApp.AuthResult auth = await new AuthorizationCodeMvcApp(controller, new GSuiteFlowMetadata(importRule.ID)).AuthorizeAsync(CancellationToken.None);
                    if (auth.Credential != null)
                    {
                        Open(importRule.ID, auth.Credential);
                        response = new StandardResponse { Result = true, Redirect = "", Message = "Google session open." };
                    }
                    else
                    {
                        response = new StandardResponse { Result = false, Redirect = auth.RedirectUri, Message = "Google consent needed." };
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return response;
        }

        /// <summary>Opens the session with the integration's stored token only; false when it has none.</summary>
        public async Task<bool> OpenSessionNonInteractive(ImportRule importRule, GSuiteClient client, Uri requestUrl)
        {
            bool open = false;
            try
            {
                if (importRule != null && importRule.Enabled)
                {
                    string userId = importRule.ID.ToString();
                    IAuthorizationCodeFlow flow = new GSuiteFlowMetadata(importRule.ID).Flow;
                    TokenResponse token = await flow.LoadTokenAsync(userId, CancellationToken.None);
                    if (token != null)
                    {
                        Open(importRule.ID, new UserCredential(flow, userId, token));
                        open = true;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Integration " + userId + " has no Google token: set up its authentication first.");
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return open;
        }

        public DirectoryService Get(int integrationId)
        {
            DirectoryService service;
            return _services.TryGetValue(integrationId, out service) ? service : null;
        }

        private void Open(int integrationId, UserCredential credential)
        {
            _services[integrationId] = new DirectoryService(new BaseClientService.Initializer
            {
                HttpClientInitializer = credential,
                ApplicationName = "ServiceCensus",
                BaseUri = GSuiteClient.Setting("GOOGLE_BASE_URI")
            });
        }
    }

    /// <summary>
    /// The OAuth flow of one integration; its token is kept under its ID in the token folder. The callback has
    /// no integration of its own and takes the one of the web session.
    /// </summary>
    public class GSuiteFlowMetadata : FlowMetadata
    {
        private const string SESSION_INTEGRATION = "GSuiteIntegrationID";
        private static readonly string[] Scopes =
        {
            "https://www.googleapis.com/auth/admin.directory.device.chromeos",
            "https://www.googleapis.com/auth/admin.directory.user",
            "https://www.googleapis.com/auth/admin.directory.orgunit",
            "https://www.googleapis.com/auth/admin.directory.customer.readonly",
            "https://www.googleapis.com/auth/admin.directory.domain.readonly",
            "https://www.googleapis.com/auth/drive.file"
        };
        private readonly int _integrationId;

        public GSuiteFlowMetadata(int integrationId = 0)
        {
            _integrationId = integrationId;
            string google = GSuiteClient.Setting("GOOGLE_BASE_URI");
            GoogleAuthorizationCodeFlow.Initializer init = google == null ? new GoogleAuthorizationCodeFlow.Initializer()
                : new ServerInitializer(google);
            init.ClientSecrets = new ClientSecrets { ClientId = GSuiteClient.Setting("GOOGLE_CLIENT_ID"), ClientSecret = GSuiteClient.Setting("GOOGLE_CLIENT_SECRET") };
            init.Scopes = Scopes;
            init.DataStore = new FileDataStore(GSuiteClient.Setting("GOOGLE_TOKEN_FOLDER"), true);
            Flow = new GoogleAuthorizationCodeFlow(init);
        }

        public override IAuthorizationCodeFlow Flow { get; }

        public override string GetUserId(Controller controller)
        {
            if (_integrationId > 0)
            {
                controller.Session[SESSION_INTEGRATION] = _integrationId;
            }
            return Convert.ToString(controller.Session[SESSION_INTEGRATION]);
        }

        /// <summary>The OAuth endpoints of the server that GOOGLE_BASE_URI names.</summary>
        private class ServerInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public ServerInitializer(string server) : base(server + "o/oauth2/auth", server + "token", server + "revoke") { }
        }
    }
}
