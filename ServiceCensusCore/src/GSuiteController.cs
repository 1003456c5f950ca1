/*
 * Exposes the controller's Google integration actions: syncing devices, users and organizational
 * units, moving devices between units, handling lost devices, running pending actions, uploading
 * files, counting devices and setting up or resetting credentials. Almost every action follows the
 * same path. It opens a trusted census session from the service logon file, builds a GSuiteClient
 * on that session, and gets a GoogleConnector or an import rule for an integration record ID. It
 * then does the work and closes the session. Failures are written to the event log and reported as
 * a StandardResponse or a redirect, which by default points at the NotEnabled page. An ID of 0
 * means every integration returned by GSuiteClient.GetIntegrationIDs.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Google.Apis.Auth.Mvc;
using System.Threading;

using MqUtilsNET;
using MqCenCore;
using MqCenCore.API;
using GSuiteAPI;
 
using ServiceCensusCore.RequestResponseEntities;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ServiceCensusCore.RequestEntities;
using MqCenCore.WebRequestEntity;
using RecordImporter;

namespace ServiceCensusCore.Controllers
{
    /// <summary>
    /// The actions keep no state between requests; each one builds its own session and client, and
    /// tears them down again.
    /// </summary>
    public class GSuiteController : Controller
    {
        const string ApplicationName = "VIZOR";
        const string QRY_STR_SIMULATION_MODE = "sim"; 
        /// <summary>
        /// Serves both as the action name passed to RedirectToAction and as the view name rendered
        /// by SyncInProgress.
        /// </summary>
        const string VIEW_SYNC_IN_PROGRESS = "SyncInProgress";
 
        [HttpGet]
        public async Task<ActionResult> SyncDevices(int id)
        {
            ActionResult v = null;
            // Passing 0 as the integration ID syncs assets for every integration; a non-zero ID
            // limits the sync to that one record.
            StandardResponse rs = await Sync(id, null, ImportRule.ImportEntityType.Assets);

            // On success the browser goes to the progress page. Otherwise it follows the redirect
            // carried by the response, which is the NotEnabled page unless a user sync replaced
            // it.
            if (rs.Result)
                v = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
            else
                v = Redirect(rs.Redirect);

            return v;
        }
        [HttpGet]
        public async Task<ActionResult> SyncDevice(int id) 
        {
            ActionResult rv = null;

            try
            {
                MqCensusSessionCore session = new MqCensusSessionCore();

                VNLogonInfoFile viLogonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    GSuiteClient gsuiteclient = new GSuiteClient(session);

                    MqCenCore.ImportRule ir;
                    MqCenCore.Asset asset;
                    int intId;
                    // OpenSession resolves id into the import rule, the asset and the integration
                    // record ID, all returned through out parameters. Only intId is used
                    // afterwards, to pick the connector, and asset is the device that gets synced.
                    var r = gsuiteclient.OpenSession(id, out ir, out asset, out intId, this);

                    if (r.Result)
                    {
                        // The connector is fetched with its session already opened for this
                        // integration, so SyncDevice can talk to Google straight away.
                        GoogleConnector googleConnector = gsuiteclient.GetGoogleConnector_OpenSession(intId);

                        googleConnector.SyncDevice(asset);

                        rv = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");                      
                    }
                    else
                        rv = Redirect(r.Redirect);
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                // Any exception, including one from opening the session, sends the browser to the
                // NotEnabled page.
                rv = Redirect("/connect/GSuite/NotEnabled.htm");
            }

            return rv;
        }
        [HttpGet]
        public async Task<ActionResult> ChomeOSDevicesToXML()
        {
            // Syncs assets for every integration, because SyncDevices treats 0 as all
            // integrations.
            return await SyncDevices(0);
        }
        public RedirectResult LogOn()
        {
            string redirectURL = "";

            try
            {
                WebSessionHelper.OnRequestLogVerbose(HttpContext.Request);
                // The redirect starts as the default logon URL and is returned even when sign-in
                // fails.
                redirectURL = ExternalLogon.GetDefaultLogonURL(HttpContext.Request);
                MqCenCore.ExternalLogonInfo logonInfo = GSuiteClient.GetLogonInfo(Request);

                ExternalLogon fsLogon = new ExternalLogon(Request);
                string receivedRedirectURL;
                // On success the URL received from SignIn is appended to the default logon URL, so
                // the browser lands on the path the sign-in returned.
                if (fsLogon.SignIn(logonInfo, out receivedRedirectURL))
                {
                    redirectURL += receivedRedirectURL;
                    MqUtilsNET.MqEventLog.LogInformation("Successful sign in. Redirecting to:" + redirectURL);
                }
                else
                {
                    MqUtilsNET.MqEventLog.LogInformation("Logon failed with logoninfo . Redirecting to:" + redirectURL, MqEventLog.EventLogLevel.Normal);
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return Redirect(redirectURL);
        }
       
        /// <summary>
        /// Renders the view for this action; the token parameter is not read.
        /// </summary>
        [HttpGet]
        public ActionResult IndexAsync(CancellationToken cancellationToken)
        {
            try
            {              
                return View();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        [HttpGet]
        public ActionResult SyncInProgress()
        {
            return View(VIEW_SYNC_IN_PROGRESS);
        }

        [HttpPost]
        public async Task<StandardResponse> UpdateDevicesOU(MqCenCore.WebRequestEntity.RequestSetDevicesOU request)
        {
            // Reads AssetIDs[0] before the try block, so the request must carry at least one asset
            // ID for the action to reach its own error handling.
            MqEventLog.LogInformation("Moving asssets starting with id:" + request.AssetIDs[0]+ " to OU:" + request.OU);

            // This failure response is returned unchanged if the trusted session cannot be opened
            // or anything throws.
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };

            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    MqCenCore.VNProject target = session.Projects.Get(VNProject.ProjTemplate.census);
                    // Collects the IDs of assets whose Google update returned false, that is, the
                    // devices that were not moved.
                    List<int> processed = new List<int>();

                    GSuiteClient gSuiteClient = new GSuiteClient(session);

                    foreach (int assetId in request.AssetIDs)
                    {
                        MqCenCore.Asset asset = new MqCenCore.Asset(target, assetId);

                        if (asset != null)
                        {
                            // Each asset records which integration it came from, so assets in one
                            // request may be served by different connectors.
                            int integrationRecID = asset.DtsRecAsset.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);

                            GoogleConnector googleConnector = gSuiteClient.GetGoogleConnector_OpenSession(integrationRecID);

                            // The ExternalID field holds the device ID that Google knows the
                            // device by; the OU change is sent under that ID.
                            string deviceId = asset.DtsRecAsset.GetFieldValueS(MqCenCore.Asset.DtsFields.ExternalID);

                            if (!googleConnector.UpdateOUOfDeviceInGoogle(deviceId, request.OU))
                                processed.Add(assetId);
                        }
                    }

                    session.CloseSession();

                    if (processed.Count > 0)
                    {
                        // Partial failure still counts as success. For example, with 3 assets and
                        // 1 failure, 1 != 3 gives Result true, while 3 failures out of 3 give
                        // Result false. Both report "Some OUs NOT updated".
                        response.Result = (processed.Count != request.AssetIDs.Length);
                        response.Redirect = "";
                        response.Message = "Some OUs NOT updated";
                    }
                    else
                    {
                        response.Result = true;
                        response.Redirect = "";
                        response.Message = "OUs updated";
                    }
                }
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return response;
        }

        [HttpPost]
        public async Task<StandardResponse> OnLostDevices(MqCenCore.WebRequestEntity.RequestSetDevicesOU request)
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };

            try
            {
                // Only the first asset ID is used to find the integration; every ID in the list is
                // then passed to that one connector.
                MqUtilsNET.MqEventLog.LogInformation("For assset id:"+ request.AssetIDs[0]);
                // IfNullL turns the first ID into a number, and the action does nothing unless
                // that number is positive, leaving the failure response in place.
                int assetId = MqUtilsNET.MqCenUtils.IfNullL(request.AssetIDs[0]);

                if (assetId>0)
                {
                    MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                    MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                    if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                    {
                        MqCenCore.VNProject target = session.Projects.Get(VNProject.ProjTemplate.census);
                        // The record is read without the Asset wrapper; only its IntegrationSource
                        // field is needed here.
                        DtsRecord assetRecord = target.Records.GetRecord(assetId, false);

                        if (assetRecord != null)
                        {
                            int integrationRecID = assetRecord.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);
                            GSuiteClient gsuiteclient = new GSuiteClient(session);

                            GoogleConnector googleConnector = gsuiteclient.GetGoogleConnector_OpenSession(integrationRecID);

                            // The response becomes a success only when the connector reports that
                            // the whole list was handled.
                            if (googleConnector.OnLostDevices(request.AssetIDs))
                            {
                                response.Result = true;
                                response.Redirect = "";
                                response.Message = "On Lost Device Processed Successfully";
                            }

                        }
                    }

                    session.CloseSession();
                }

            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return response;
        }

        [HttpGet]
        public ServiceCensusCore.RequestResponseEntities.StandardResponse Reset(int integrationRecID)
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "See event log for more information." };

            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();
                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    GSuiteClient gsuiteclient = new GSuiteClient(session);
                    gsuiteclient.Reset(integrationRecID);

                    response.Result = true;
                    response.Redirect = "";
                    response.Message = "";
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);

            }
            return response;
        }

        [HttpGet]
        public async Task<ActionResult> SetupAuthentication(int id)
        {
            // An empty ContentResult is returned when the trusted session cannot be opened or an
            // exception is logged.
            ActionResult rv = new ContentResult();
            
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    GSuiteClient gsuiteclient = new GSuiteClient(session);

                    // The match needs the trailing ampersand, so reent=1 only counts when another
                    // query parameter follows it. On that re-entry the credentials are kept; on a
                    // first call they are reset before a new session is opened.
                    if(Request.Url.Query.Contains("reent=1&"))
                    {
                        MqEventLog.LogInformation("Re-entering method after authentication. Do not reset the credentials again.", MqEventLog.EventLogLevel.Normal);
                    }
                    else
                    {
                        gsuiteclient.Reset(id);
                    }


                    MqCenCore.ImportRule importRule = ImportRuleCollection.Get(id, session);
                    // OpenSession receives the controller, so it can answer with a redirect, for
                    // example to an authentication page, instead of a finished session.
                    StandardResponse rs = await gsuiteclient.SessionDispatcher.OpenSession(importRule,
                       this);

                    // There are three outcomes. Success with no redirect goes to the Success page.
                    // Any redirect is followed whatever Result says. A failure without a redirect
                    // is returned as JSON.
                    if (rs.Result && string.IsNullOrWhiteSpace(rs.Redirect))
                    {
                        rs.Result = true;
                        rs.Redirect = "/connect/Success.html";
                        rv = Redirect(rs.Redirect);
                    }
                    else if (!string.IsNullOrWhiteSpace(rs.Redirect))
                    {
                        rv = Redirect(rs.Redirect);
                    }
                    else
                    {
                        rv = Json(rs, JsonRequestBehavior.AllowGet);
                    }
                }
                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return rv;
        }
       
        [HttpGet]
        public async Task<ActionResult> SyncAll()
        {
            // Syncs assets and then users for every integration and returns the combined response
            // as JSON, allowed over GET.
            StandardResponse rs = await Sync(0, null, ImportRule.ImportEntityType.Assets, ImportRule.ImportEntityType.Users);
            return Json(rs, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The shared sync loop behind the device and user actions: for every integration record it
        /// runs each requested entity type in the order given. The fieldsToSync argument is
        /// accepted but not read here.
        /// </summary>
        async Task<StandardResponse> Sync(int onlyIntegrationRecID, int[] fieldsToSync, params MqCenCore.ImportRule.ImportEntityType[] syncEntities)
        {
            var failure = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            // The response stays as the failure until the trusted session opens; any exception
            // resets it to the failure.
            var response = failure;

            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    // Success is assumed once the session opens. Each failed user session then
                    // replaces it, so the last failure wins, and later iterations do not restore
                    // success.
                    response = new StandardResponse { Result = true, Redirect="", Message = "Sync done." };
                    int[] recIDs;
                    if (onlyIntegrationRecID == 0)
                        recIDs = GSuiteClient.GetIntegrationIDs(session);
                    else
                        recIDs = new int[] { onlyIntegrationRecID };

                    foreach (int recID in recIDs)
                    {
                        foreach (MqCenCore.ImportRule.ImportEntityType entityType in syncEntities)
                        {
                            // A new client is built for every integration and entity type, so one
                            // pass shares no client state with another.
                            GSuiteClient gsuiteclient = new GSuiteClient(session);

                            if (entityType == ImportRule.ImportEntityType.Users)
                            {
                                MqCenCore.ImportRule ir = ImportRuleCollection.Get(recID, session);                                
                                // Users need an interactive session opened through the controller.
                                // If that fails, the users are not synced, the response carries
                                // that failure's redirect and the loop moves on.
                                StandardResponse rs = await gsuiteclient.SessionDispatcher.OpenSession(ir, this);
                                if (rs.Result)
                                    gsuiteclient.SyncUsers(ir);
                                else
                                    response = rs;                                                                    
                            }

                            if (entityType == ImportRule.ImportEntityType.Assets)
                            {
                                // Assets go through the connector instead, using import parameters
                                // created with their defaults.
                                GoogleConnector googleConnector = gsuiteclient.GetGoogleConnector_OpenSession(recID);
                                MqCenCore.ImportProcessParameters ips = new MqCenCore.ImportProcessParameters();

                                googleConnector.SyncDevices(ips);
                            }
                        }
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                response = failure;
            }
            return response;
        }

        /// <summary>
        /// Pushes one asset's census record to its Google device. This action has no HTTP verb
        /// attribute and no catch block, so exceptions reach the caller. The finally block closes
        /// the session even then.
        /// </summary>
        public async Task<StandardResponse> UpdateDevice(MqCenCore.AssetRequest asset)
        {
            MqEventLog.LogInformation("Updating asset id :" + asset.ID + ", device in Google:" + asset.ExternalID);

            // The response is always a success; it does not reflect whether the record or the
            // connector was found.
            var response = new StandardResponse { Result = true, Redirect = "", Message = "" };

            MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

            MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

            try
            {
                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    GSuiteClient gsuiteclient = new GSuiteClient(session);

                    // The second argument is false here as in OnLostDevices; a missing record
                    // skips the update silently.
                    DtsRecord assetRecord = session.Projects.Get(VNProject.ProjTemplate.census).Records.GetRecord(asset.ID, false);

                    if (assetRecord != null)
                    {
                        int integrationRecID = assetRecord.GetFieldValueL(MqCenCore.Asset.DtsFields.IntegrationSource);

                        GoogleConnector googleConnector = gsuiteclient.GetGoogleConnector_OpenSession(integrationRecID);

                        if (googleConnector != null)
                            googleConnector.UpdateDeviceInGoogle(assetRecord, false, false);
                    }
                }
            }
            finally
            {
                session.CloseSession();
            }

            return response;
        }

        [HttpGet]
        public async Task<StandardResponse> ExecutePendingActions()
        {
            var response = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };

            try
            {
                MqEventLog.LogInformation("Checking if there are pending actions for devices.");

                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    MqCenCore.VNProject target = session.Projects.Get(VNProject.ProjTemplate.census);

                    // Pending actions are run for every integration, with no way to limit them to
                    // one ID.
                    int[] integrationsIDs = GSuiteClient.GetIntegrationIDs(session);

                    foreach (int id in integrationsIDs)
                    {
                        GSuiteClient gsuiteclient = new GSuiteClient(session);

                        var gc = gsuiteclient.GetGoogleConnector_OpenSession(id);
                        // An exception from one integration stops the loop, so later integrations
                        // are skipped and the failure response is returned.
                        gc.ActionExecuter.ExecutePendingActions();
                    }
                    response = new StandardResponse { Result = true, Redirect = "", Message = "Pending actions executed." };
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
            }

            return response;
        }
        [HttpGet]
        public async Task<ActionResult> SyncUsers()
        {
            ActionResult rv = null;
            // Syncs users for every integration and returns to the index view on success.
            StandardResponse rs = await Sync(0, null, ImportRule.ImportEntityType.Users);

            if (rs.Result)
                rv = RedirectToAction("IndexAsync", "GSuite");
            else
                rv = Redirect(rs.Redirect);

            return rv;
        }
        /// <summary>
        /// Syncs users for one integration, or for all of them when onlyIntegrationRecID is 0. Like
        /// SyncUsers, it returns to the index view on success.
        /// </summary>
        public async Task<ActionResult> SyncUsersInfo(int onlyIntegrationRecID, int[] fieldsToSync)
        {
            ActionResult rv = null;
            StandardResponse rs = await Sync(onlyIntegrationRecID, fieldsToSync, ImportRule.ImportEntityType.Users);

            if (rs.Result)
                rv = RedirectToAction("IndexAsync", "GSuite");
            else
                rv = Redirect(rs.Redirect);

            return rv;
        }

        [HttpPost]
        public async Task<ActionResult> UploadFile(ServiceCensusCore.RequestEntities.FileOperation fileOperation)
        {
            ActionResult rv = null;
        
            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    GSuiteClient gsuiteclient = new GSuiteClient(session);

                    // The TargetSystem of the file operation is used as the integration record ID
                    // that selects the import rule.
                    MqCenCore.ImportRule ir = ImportRuleCollection.Get(fileOperation.TargetSystem, session);
                    StandardResponse rs = await gsuiteclient.SessionDispatcher.OpenSession(ir, this);

                    if (rs.Result)
                    {
                        // The file moves from Source to Target only after the interactive session
                        // opens. Otherwise the browser follows the redirect from the session
                        // attempt.
                        gsuiteclient.UploadFile(ir, fileOperation.Source, fileOperation.Target);

                        rv = RedirectToAction(VIEW_SYNC_IN_PROGRESS, "GSuite");
                    }
                    else
                        rv = Redirect(rs.Redirect);
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);

            }

            return rv;
        }
        /// <summary>
        /// Syncs organizational units for one integration, or for all of them when id is 0, and
        /// reports the outcome in the same way as Sync.
        /// </summary>
        [HttpGet]
        public async Task<StandardResponse> SyncOUs(int id)
        {
            var failure = new StandardResponse { Result = false, Redirect = "/connect/GSuite/NotEnabled.htm", Message = "Problems synchronizing devices. See event log for more information." };
            var response = failure;

            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    response = new StandardResponse { Result = true, Redirect = "", Message = "Sync done." };
                    int[] recIDs;
                    if (id == 0)
                        recIDs = GSuiteClient.GetIntegrationIDs(session);
                    else
                        recIDs = new int[] { id };

                    foreach (int recID in recIDs)
                    {
                        GSuiteClient gsuiteclient = new GSuiteClient(session);

                        var gsc = gsuiteclient.GetGoogleConnector_OpenSession(recID);

                        gsc.SyncOUs();
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);
                response = failure;
            }
            return response;
        }

        [HttpGet]
        public async Task<StandardResponse> CountDevices(int id)
        {
            var response = new StandardResponse { Result = true, Redirect = "", Message = "Task complete." };

            try
            {
                MqCenCore.MqCensusSessionCore session = new MqCenCore.MqCensusSessionCore();

                MqCenCore.VNLogonInfoFile viLogonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());

                if (session.OpenTrustedSession(viLogonInfo.User, viLogonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
                {
                    int[] recIDs;
                    if (id == 0)
                        recIDs = GSuiteAPI.GSuiteClient.GetIntegrationIDs(session);
                    else
                        recIDs = new int[] { id };

                    foreach (int recID in recIDs)
                    {
                        GSuiteAPI.GSuiteClient gsuiteclient = new GSuiteAPI.GSuiteClient(session);

                        MqCenCore.ImportRule ir = ImportRuleCollection.Get(recID, session);
                        // The non-interactive open uses the request URL instead of the controller,
                        // so a missing authorization makes it return false and never redirects the
                        // browser.
                        var rs = await gsuiteclient.SessionDispatcher.OpenSessionNonInteractive(ir, gsuiteclient, Request.Url);
                        if (rs)
                        {
                            // The connector is built directly from the import rule and the session
                            // the dispatcher holds for recID, which the open call just made ready.
                            var gc = new RecordImporter.GoogleConnector(ir, gsuiteclient.SessionDispatcher.Get(recID));
                            gc.CountDevices();
                        }

                        // The AND makes any single failure stick. For integrations 3 and 7, where
                        // 3 opens and 7 does not, true & true stays true, then true & false gives
                        // false. The message stays "Task complete." either way.
                        response.Result &= rs;
                    }
                }

                session.CloseSession();
            }
            catch (Exception ex)
            {
                MqUtilsNET.MqEventLog.LogError(ex);

            }

            return response;
        }

    }
}
