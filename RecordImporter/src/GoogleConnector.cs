/*
 * Connects one import rule to a Google Workspace tenant through the Admin SDK Directory service.
 * It reads Chrome OS devices, users, org units, customer and domain data, and writes changes back:
 * device OU moves, device field updates, user suspension and disabling lost devices. The connector
 * shares three pieces of state, all fixed at construction: the rule (tenant ID, filters, logger,
 * limits, configuration record), its session, and the DirectoryService. Listing methods build a
 * request with a Google query string and then follow NextPageToken until it runs out, reporting
 * progress through the rule's logger and CommitLog. Most calls either go through ExecuteRequest,
 * which retries throttling errors, or call Execute directly. Nearly every method catches and logs
 * its own exceptions and hands back false, null or an empty string instead of throwing.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Google.Apis.Requests;
using Google.Apis.Services;
using MqCenCore;
using MqUtilsNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using VNDBUtils;
using static Google.Apis.Admin.Directory.directory_v1.ChromeosdevicesResource.ListRequest;

namespace RecordImporter
{
    /// <summary>
    /// Not thread-safe: the cached action executer and the caller-supplied parameters objects are
    /// changed in place without locking, so each instance should be used by one import run at a
    /// time.
    /// </summary>
    public class GoogleConnector
    {
        /// <summary>
        /// Retry budget for ExecuteRequest. With DEFAULT_INITIAL_WAIT the waits grow linearly (2 s,
        /// 4 s, ... 40 s), so twenty retryable failures in a row add up to 2000 × (1+2+...+20) =
        /// 420,000 ms, about seven minutes, before giving up.
        /// </summary>
        public const int DEFAULT_MAX_RETRIES = 20;
        /// <summary>
        /// Base wait in milliseconds. ExecuteRequest multiplies it by the number of retryable
        /// failures so far.
        /// </summary>
        public const int DEFAULT_INITIAL_WAIT = 2000;
        public const string DEFAULT_URL_PAGE_TO_AUTHORIZE = "gsuite/SyncWhatever";

        /// <summary>
        /// Source of the tenant ID, the Google query filters, the logger, MaxToProcess, LostOU and
        /// the configuration record. The constructor reads Session from it immediately, so it must
        /// not be null.
        /// </summary>
        private ImportRule _importRule = null;
        private DirectoryService _directoryService = null;
        /// <summary>
        /// Session of the import rule, copied once in the constructor. Every local project,
        /// organization, location and user lookup in this class goes through it.
        /// </summary>
        private MqCensusSessionCore _session = null;
        /// <summary>
        /// Created lazily by ActionExecuter. It stays null until that property is first read.
        /// </summary>
        private GoogleActionExecuter _gActionExec = null;


        /// <summary>
        /// Both arguments are stored as given. Only importRule is dereferenced here, for its
        /// Session, so a null DirectoryService is only noticed later by the methods that check for
        /// it.
        /// </summary>
        public GoogleConnector(ImportRule importRule, DirectoryService directoryService)
        {
            _importRule = importRule;
            _directoryService = directoryService;
            _session = _importRule.Session;
        }

        public ImportRule ImportRule
        {
            get { return _importRule; }
        }

        /// <summary>
        /// Use this to perform actions on the registered service/connection
        /// </summary>
        public DirectoryService DirectoryService
        {
            get { return _directoryService; }
        }

        /// <summary>
        /// Lazily creates one GoogleActionExecuter bound to this connector and session and returns
        /// the same instance on later reads. OnLostDevices does not use this cache and builds its
        /// own executer.
        /// </summary>
        public GoogleActionExecuter ActionExecuter
        {
            get
            {
                if (_gActionExec == null)
                {
                    _gActionExec = new GoogleActionExecuter(this, _session);
                }
                return _gActionExec;
            }
        }


        /// <summary>
        /// Convenience overload for a count or a full scan. Passing fresh ImportProcessParameters
        /// and includeChildrenOUs=true means there is no time window and no single-item filter, so
        /// the only Google query is the rule's Source_Filter_2. An empty OU means the whole tenant.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit = "",
            ChromeosdevicesResource.ListRequest.ProjectionEnum projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL)
        {
            ImportProcessParameters parameters = new ImportProcessParameters();

            return GetDevicesRequest(forOrgUnit, projection, parameters, true);
        }

        /// <summary>
        /// Builds, but does not execute, a device list request: 100 per page, sorted by serial
        /// number ascending. The query is assembled from Source_Filter_2 plus exactly one of these,
        /// chosen in order: a registration-time window when QueryNewEntitiesOnly is set, an id:
        /// match when ImportItemOnly is set, or a sync-time window when ImportFromTS is later than
        /// 1900-01-01. It also logs a summary at a level that depends on the OU scope.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetDevicesRequest(string forOrgUnit, 
            ChromeosdevicesResource.ListRequest.ProjectionEnum projection,
            ImportProcessParameters parameters, bool includeChildrenOUs)
        {
            // Google's device query expects timestamps in this shape, for example
            // 2000-01-02T03:04:05 with a literal T. Values are converted to UTC before formatting.
            string format = "yyyy-MM-dd'T'HH:mm:ss"; // note: using the T only because it is required apparently
            // Chrome OS device listing is scoped by customer, so the rule's TenantID is used as
            // the customer ID for every device request here.
            ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
            request.MaxResults = 100;

            if (!string.IsNullOrWhiteSpace(forOrgUnit))
            {
                // Leading and trailing slashes are stripped, e.g. "/Students/Grade5/" becomes
                // "Students/Grade5". A value made only of slashes, such as "/", trims to empty, so
                // no OU is set and the request covers the whole tenant.
                forOrgUnit = forOrgUnit.Trim(new char[] { '/' });
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    request.OrgUnitPath = forOrgUnit;
                    // IncludeChildOrgunits is only set together with an OU path. Without a path
                    // the listing already spans the tenant.
                    request.IncludeChildOrgunits = includeChildrenOUs;
                }
            }
            // Sorting by serial number gives pages a stable order, so progress can be tracked by
            // the last serial processed.
            request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            request.Projection = projection;
            request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;

            // DateTime.MaxValue is treated as "no start time" and replaced with MinValue. This
            // writes back into the caller's parameters object, so the caller sees the change after
            // the call.
            if (parameters.ImportFromTS == DateTime.MaxValue)
            {
                parameters.ImportFromTS = DateTime.MinValue;
            }

            // Source_Filter_2 is a free-form Google query fragment set on the rule. It leads every
            // device query.
            string queryForGoogle = _importRule.Source_Filter_2;
            if (!string.IsNullOrEmpty(queryForGoogle))
            {
                // A separator is added only when there is a prefix. Each later clause also starts
                // with a space, so a filter "X" followed by a sync window becomes "X
                // sync:<from>..", with three spaces between them.
                queryForGoogle += "  ";
            }
            
            if (parameters.QueryNewEntitiesOnly) // note this is only used for direct connections (2 way sync)
            {
                // "register:<from>.." asks for devices registered at or after the start time, with
                // no upper bound. In this branch ImportItemOnly and ImportUntilTS are ignored.
                queryForGoogle += " register:" + parameters.ImportFromTS.ToUniversalTime().ToString(format) + "..";
            }
            else // not get devices modified since specified date in parameter (note, excludes new devices)
            {
                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // Single-device mode: the given value is sent as an id: term, which is how
                    // SyncDevice passes a serial number. No time window is added, even if
                    // ImportFromTS is set.
                    queryForGoogle += " id:" + parameters.ImportItemOnly;
                }
                else if (parameters.ImportFromTS > new DateTime(1900, 1, 1)) 
                {
                    // Opens a sync-time range "sync:<from>..". If an end time is given, it is
                    // appended right after the two dots to close the range as
                    // "sync:<from>..<until>". Otherwise the range stays open-ended.
                    queryForGoogle += " sync:" + parameters.ImportFromTS.ToUniversalTime().ToString(format) + "..";

                    if (parameters.ImportUntilTS != DateTime.MaxValue)
                    {
                        queryForGoogle += parameters.ImportUntilTS.ToUniversalTime().ToString(format);
                    }
                }
            }
            // If the query ends up empty, Google applies no filter and returns every device in
            // scope.
            request.Query = queryForGoogle;  // Use single quotes to denote the value.Use  two back slashes to escape, .                          

            string logMsg = "\n" + DateTime.Now + ": Querying devices from Google";

            if (!string.IsNullOrEmpty(forOrgUnit))
            {
                if (includeChildrenOUs)
                {
                    logMsg += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                }
                else
                {
                    logMsg = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                }
            }
            else
            {
                logMsg += " from the root / and all children OUs,";
            }

            if (string.IsNullOrEmpty(queryForGoogle))
            {
                logMsg += " with NO additional filter/query for Google (all devices)";
            }
            else
            {
                logMsg += "\t\t[filter: '" + queryForGoogle + "'  (Times are UTC) ]";
            }
                
            // A query for a single OU without its children is logged at normal level. Whole-tenant
            // or subtree queries are logged at the high level, with a note that more filtering may
            // happen locally after the fetch.
            if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
            {
                _importRule.Logger.LogInformation(logMsg, MqEventLog.EventLogLevel.Normal_Logging);
            }
            else
            {
                logMsg += ". Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(logMsg, MqEventLog.EventLogLevel.High_Logging);
            }

            return request;
        }


        /// <summary>
        /// Variant for full reconciliation scans. It uses pages of 300, adds no time or single-item
        /// terms, and when onlyActive is set narrows to managed devices. Scoping, sorting and
        /// logging work the same way as in GetDevicesRequest, and the returned request has not been
        /// executed yet.
        /// </summary>
        public ChromeosdevicesResource.ListRequest GetAllDevicesRequest(string forOrgUnit, 
            ChromeosdevicesResource.ListRequest.ProjectionEnum projection, bool includeChildrenOUs,
            bool onlyActive)
        {
            ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
            // Larger pages mean fewer round trips on a full scan. Sorting is still by serial
            // number, so paging stays stable.
            request.MaxResults = 300;

            if (!string.IsNullOrWhiteSpace(forOrgUnit))
            {
                forOrgUnit = forOrgUnit.Trim(new char[] { '/' });
                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    request.OrgUnitPath = forOrgUnit;
                    request.IncludeChildOrgunits = includeChildrenOUs;
                }
            }
            request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
            request.Projection = projection;
            request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;
                        
            string queryForGoogle = _importRule.Source_Filter_2;

            // status:managed narrows the result on Google's side to managed devices. As the inline
            // note says, that can still include deprovisioned or disabled ones, so callers must
            // not treat the results as all active.
            if (onlyActive) // **SPEED** Option
            {
                if (!string.IsNullOrEmpty(queryForGoogle))
                {
                    queryForGoogle += "  ";
                }
                queryForGoogle += " status:managed "; // ** Note device may be deprovisioned or disabled which is fine.
            }

            // With onlyActive false and no Source_Filter_2, the query is empty and every device in
            // the scoped OU tree is returned.
            request.Query = queryForGoogle;  // Use single quotes to denote the value.Use  two back slashes to escape, .                          

            string logMsg = "\n" + DateTime.Now + ": Querying devices from Google";

            if (!string.IsNullOrEmpty(forOrgUnit))
            {
                if (includeChildrenOUs)
                {
                    logMsg += ", inside the OU:'" + forOrgUnit + "' and all its children OUs,";
                }
                else
                {
                    logMsg = "\tOU:'" + forOrgUnit + "' (not including children OUs)";
                }
            }
            else
            {
                logMsg += " from the root / and all children OUs,";
            }

            if (string.IsNullOrEmpty(queryForGoogle))
            {
                logMsg += " with NO additional filter/query for Google (all devices)";
            }
            else
            {
                logMsg += "\t\t[filter: '" + queryForGoogle + "'  (Times are UTC) ]";
            }

            if (!string.IsNullOrEmpty(forOrgUnit) && !includeChildrenOUs)
            {
                _importRule.Logger.LogInformation(logMsg, MqEventLog.EventLogLevel.Normal_Logging);
            }
            else
            {
                logMsg += ". Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(logMsg, MqEventLog.EventLogLevel.High_Logging);
            }

            return request;
        }


        /// <summary>
        /// Logs device counts for each OU listed in Source_Filter_1 and returns the rule's
        /// TotalProcessed. The per-OU counts are only logged and are not added to that total. Any
        /// exception is logged and the method returns whatever count was set before the failure,
        /// which is 0 if it failed before reading TotalProcessed.
        /// </summary>
        public int CountDevices()
        {
            int totalCount = 0;
            try
            {
                if (_importRule != null && _directoryService != null)
                {
                    // Source_Filter_1 holds a multi-choice list of OU paths. Each value is counted
                    // separately with CountDevicesInOU, and children are included for each.
                    MultiChoiceValues choices = new MultiChoiceValues(_importRule.Source_Filter_1);

                    _importRule.Logger.LogInformation("Counting the number of devices per Org Unit for tenant:" + _importRule.TenantID +
                        ". Number of OUs: " + choices.Values.Count, MqEventLog.EventLogLevel.High_Logging);
                                   
                    // CommitLog is called before the loop and again at the end, so the start
                    // message is stored even if counting one OU takes a long time.
                    _importRule.CommitLog(2, null);

                    foreach (string ou in choices.Values)
                    {
                        CountDevicesInOU(_importRule, ou, _directoryService);
                    }

                    _importRule.Logger.LogInformation("Finished counting devices per Org Unit", MqEventLog.EventLogLevel.High_Logging);

                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.High_Logging);
                }

                // The value is read straight from the rule instead of going through
                // SetTotalProcessed, so a failure to save cannot change the count returned here.
                totalCount = _importRule.TotalProcessed;  // note: not using the method: "SetTotalProcessed" since failure to save should not impact the total record count

                _importRule.CommitLog(2, null);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return totalCount;
        }


        /// <summary>
        /// Counts devices under one OU, children included, by paging through a BASIC-projection
        /// listing and adding up the page sizes. Counting stops when a response has no
        /// NextPageToken. Errors are logged and the partial count is discarded.
        /// </summary>
        private void CountDevicesInOU(ImportRule importRule, string orgUnit, DirectoryService directoryService)
        {
            try
            {
                if (directoryService != null)
                {
                    // Only TotalProcessed is used here. The other progress fields are placeholders
                    // and are never read in this method.
                    ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0 // this one is the only really important, for now.
                    };

                    // BASIC projection keeps each page small, since only the number of devices
                    // matters for a count.
                    ChromeosdevicesResource.ListRequest request = GetDevicesRequest(orgUnit, ChromeosdevicesResource.ListRequest.ProjectionEnum.BASIC);
                    ChromeOsDevices devices = request.Execute();
                    IList<ChromeOsDevice> chromeosDevicesPage = devices.Chromeosdevices;
                    // A page whose device list is null (for example an empty OU) ends the loop at
                    // once, leaving the count at whatever it was.
                    while (chromeosDevicesPage != null)
                    {
                        processProgress.TotalProcessed += chromeosDevicesPage.Count;
                        if (!string.IsNullOrEmpty(devices.NextPageToken))
                        {
                            request.PageToken = devices.NextPageToken;
                            devices = request.Execute();
                            chromeosDevicesPage = devices.Chromeosdevices;
                        }
                        else
                        {
                            chromeosDevicesPage = null;
                        }
                    }
                    string msg = "The number of devices in Org Unit :" + orgUnit + " is: " + processProgress.TotalProcessed;
                    importRule.Logger.LogInformation(msg, MqEventLog.EventLogLevel.High_Logging);

                    importRule.CommitLog(2, null);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Decides whether a failed Google call should be retried. The exception message is
        /// lower-cased and searched for server-error, rate-limit and quota markers. Because
        /// "ratelimitexceeded" is a substring of "userratelimitexceeded", either form matches. Any
        /// other message returns false, and the caller logs the error and stops.
        /// </summary>
        private static bool HandleException(Exception e)
        {
            bool ret = false;

            string err = e.Message.ToLower();
            if (err.Contains("internalservererror") ||
                err.Contains("userratelimitexceeded") ||
                err.Contains("ratelimitexceeded") ||
                err.Contains("request rate higher") ||
                err.Contains("quotaexceeded")
                )
            {
                ret = true; // retry
            }

            return ret;
        }

        /// <summary>
        /// Runs a directory request with the default retry policy: up to 20 attempts with a
        /// linearly growing wait based on 2000 ms.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request,
            ImportRule importRule)
        {
            return ExecuteRequest(request, DEFAULT_MAX_RETRIES, DEFAULT_INITIAL_WAIT, importRule);
        }

        /// <summary>
        /// Executes the request, retrying only errors HandleException accepts. After the n-th
        /// retryable failure it sleeps initialWaitBeforeRetry × n, e.g. 2000, 4000, 6000 ms. If a
        /// non-retryable error occurs, or maxRetries failures happen in a row, the result is
        /// default(TResponse), which is null for the response classes used here. Callers must
        /// therefore check for null. A maxRetries of 0 or less skips the call entirely.
        /// </summary>
        public static TResponse ExecuteRequest<TResponse>(DirectoryBaseServiceRequest<TResponse> request,
            int maxRetries, int initialWaitBeforeRetry, ImportRule importRule)
        {
            int numberOfTries = 0;

            TResponse response = default(TResponse);

            while (numberOfTries < maxRetries)
            {
                try
                {
                    // Each attempt, retries included, is logged with the method name, rule ID and
                    // serialized REST path, so a throttled request shows up several times in the
                    // log.
                    MqEventLog.LogInformation("Sending request to Google method:" + request.MethodName +
                        ", Int ID:" + importRule.ID +
                        ", " + VNString.JSON_Serialize(request.RestPath),
                        MqEventLog.EventLogLevel.Normal_Logging);

                    response = request.Execute();

                    // A successful Execute leaves the loop at once, whatever numberOfTries is.
                    break; // break out of loop
                }
                catch (Exception e)
                {
                    if (HandleException(e))
                    {
                        numberOfTries++;

                        // The thread blocks for the whole wait. Because the wait grows with the
                        // attempt number, a long run of throttling errors can hold the caller for
                        // minutes.
                        System.Threading.Thread.Sleep(initialWaitBeforeRetry * numberOfTries); // incremental sleep
                    }
                    else
                    {
                        // Non-retryable failures are logged here and not rethrown, so the caller
                        // only sees a default response.
                        MqEventLog.LogError(e);
                        break; // break out of loop
                    }
                }
            }
            return response;
        }


        /// <summary>
        /// Runs the health analysis for every Google integration in the session. If any check fails
        /// it sends a system notification with the analysis text. The text is returned either way,
        /// and it may be partial if an exception interrupted the checks.
        /// </summary>
        public static string CheckAssetSyncIsHealthy(MqCensusSessionCore session)
        {
            string logging = "";
            try
            {
                SystemNotificationSender sender = new SystemNotificationSender(session);

                // AssetSyncIsHealthy fills logging through its out parameter, so the notification
                // body and the return value share the same text.
                if (!AssetSyncIsHealthy(session, out logging))
                {
                    sender.Send("Google Asset Sync May not be all good",
                        "Please verify the synchronization of Google assets is functioning correctly in the computer:\n" +
                        "<Local Computer Info>" + logging + "\n" +
                        "Please attend.");
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return logging;
        }

        /// <summary>
        /// Walks every Google integration ID in the configuration items and builds a human-readable
        /// report. It returns true only when no check marked a problem. An exception stops the
        /// walk, but the flags set so far still decide the result, so a failure before any check
        /// returns true.
        /// </summary>
        private static bool AssetSyncIsHealthy(MqCensusSessionCore session, out string log)
        {
            bool notOK = false;
            log = "\nAnalyzing the Google integrations...";

            try
            {
                VNProject projAssets = session.Projects.Get(VNProject.ProjTemplate.Assets);

                int[] googleIntegrationIDs = session.ConfigurationItems.GetGoogleIntegrationIDs();
                foreach (int id in googleIntegrationIDs)
                {
                    // Disabled or missing rules are only noted in the log and do not count against
                    // health.
                    ImportRule importRule = ImportRuleCollection.Get(id, session);

                    if (importRule != null && importRule.Enabled)
                    {
                        log += "\nThe last time the integration ran was " + importRule.ScheduledTask.LastRun;

                        // TimeSpan.Days counts whole days only, so a last run 4 days and 23 hours
                        // ago still passes, and 5 full days fails. A stale integration skips the
                        // detailed checks below.
                        if ((DateTime.Now - importRule.ScheduledTask.LastRun).Days > 4)
                        {
                            log += "... NOT OK";
                            notOK = true;
                        }
                        else
                        {
                            log += "...OK";

                            bool assetsSynced = false;
                            // Totals are read from the integration's own configuration record and
                            // reflect its last recorded run.
                            int total = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Processed2);
                            log += "\nTotal processed last time (Configuration Item):" + total;

                            // Added and synchronized counts are summed so the total can be
                            // compared with assets imported in the asset project over the same
                            // recent window.
                            int added = importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Added2) +
                                importRule.DtsRecord.GetFieldValueL(ConfigurationItem.DtsFields.Total_Synchronized2);
                            log += "\nTotal added or synchronized last time (Configuration Item):" + added;

                            // The window starts at midnight four days ago, matching the staleness
                            // threshold above.
                            DateTime from = DateTime.Today.AddDays(-4);
                            int totalAssetsImportedFrom = importRule.CountImportedSince_Assets(projAssets, from);
                            log += "\nTotal imported in the assets project since " + DateTime.Today.AddDays(-4) + ":" + totalAssetsImportedFrom;
                            int difPercentage = 0;
                            if (assetsSynced)
                            {
                                if (added > 0)
                                {
                                    // Relative gap as a whole-number percentage of the recorded
                                    // count, e.g. added 200 and 180 found locally gives (20 × 100)
                                    // / 200 = 10, which is not under 10 and so is flagged. The
                                    // added > 0 guard avoids division by zero.
                                    difPercentage = Math.Abs(((added - totalAssetsImportedFrom) * 100) / added);
                                }

                                if (difPercentage < 10)
                                {
                                    log += "\nThe total imported/synchronized recently in Assets matches the registered in the Configuration Item...OK";
                                }
                                else
                                {
                                    log += "\nThe total imported/synchronized recently in Assets is not close to the registered imported in the Configuration Item...Not necessarily a problem.";
                                    notOK = true;
                                }
                            }

                            // Counts active assets whose integration source is this rule, as the
                            // baseline for how many should have been refreshed recently.
                            ConditionExpressionCollection cond = new ConditionExpressionCollection();
                            cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.IntegrationSource), importRule.ID);
                            cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.State), Asset.AssetState.Active);
                            int totalActiveFromSource = projAssets.Records.GetCount(cond);
                            log += "\nTotal active in the assets project from this Google source:" + totalActiveFromSource;

                            int recentlySyncedPercentage = 0;
                            if (totalActiveFromSource > 0)
                            {
                                // Integer division truncates, e.g. 140 recent out of 200 active
                                // gives 70 and passes, while 139 gives 69 and is flagged. If there
                                // are no active assets the percentage stays 0, which is below 70
                                // and is flagged.
                                recentlySyncedPercentage = Math.Abs((totalAssetsImportedFrom * 100) / totalActiveFromSource);
                            }
                            if (recentlySyncedPercentage >= 70)
                            {
                                log += "\nThe % of assets synchronized recently (" + recentlySyncedPercentage + ") vs the total active is close...OK";
                            }
                            else
                            {
                                log += "\nThe % of assets synchronized recently (" + recentlySyncedPercentage + ") vs the total active is NOT close. " +
                                    "Maybe this is Not OK unless these assets are retired in Google but not in BRAVOVIO.";
                                notOK = true;
                            }

                            // A last run that processed nothing is always flagged, whatever the
                            // other checks found.
                            if(total == 0)
                            {
                                log += "\nTotal processed last time: 0 ??? ... NOT OK";
                                notOK = true;
                            }
                        }

                    }
                    else
                    {
                        log += "\nThe integration is not enabled and was last run on:" + importRule?.ScheduledTask.LastRun;
                    }
                }

                // The full report is also written to the event log, not only returned.
                MqEventLog.LogInformation(log, MqEventLog.EventLogLevel.Normal_Logging);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            // note: true if ok
            return !notOK;
        }

        /// <summary>
        /// This will set  "suspended" = true
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public bool SuspendUser(UserAccount user)
        {
            bool success = false;
            try
            {
                if (!string.IsNullOrWhiteSpace(user.ExternalID))
                {
                    // A new User object with only the suspended flag is sent as the update body.
                    // No other fields are read from the local account.
                    User gUser = new User();
                    gUser.Suspended = true;

                    _directoryService
                        .Users
                        .Update(gUser, user.ExternalID)
                        .Execute();

                    MqEventLog.LogInformation("Google user with ID=" + user.ExternalID + " was suspended, MITEVIO user: " + user.ID);
                    success = true;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// This will lookup or create a new organization based on the external id (Customer ID of Google)
        /// </summary>
        public void LoadOrganization()
        {
            try
            {
                if (_directoryService != null && !string.IsNullOrEmpty(_importRule.TenantID))
                {
                    OrganizationAccount org = _session.Organizations.FindWithExternalID(_importRule.TenantID);
                    if (org == null) // if not found based on the external ID, try using the domain (since we do not have the Google Customer ID for every domain the client may manage)
                    {
                        LinkToOrganization(_directoryService, _importRule);
                    }
                    else // else if found but do not match, use the one just found.
                    {
                        // A match by external ID takes priority over whatever organization the
                        // rule held before. The rule is reassigned only when it differs, compared
                        // by ID.
                        if (_importRule.Organization == null || _importRule.Organization.ID != org.ID)
                        {
                            _importRule.Organization = org;
                        }
                    }
                    // Runs after either path. If linking could not set an organization, reading
                    // its ID throws here, and the outer catch logs it.
                    MqEventLog.LogInformation("Using organization:" + _importRule.Organization.ID + " for Google tenant " + _importRule.TenantID, MqEventLog.EventLogLevel.Normal_Logging);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        ///  Get organization details from google (e.g., Tenant ID lookup) 
        /// </summary>
        /// <param name="directoryService"></param>
        /// <param name="importRule"></param>
        private void LinkToOrganization(DirectoryService directoryService, ImportRule importRule)
        {
            try
            {
                UserAccountBase org = GetOrganizationFromGoogleCustomer(directoryService, importRule.TenantID);
                if (string.IsNullOrWhiteSpace(org.Email))
                {
                    SetOrganizationDomainFromGoogleDomains(directoryService, org, importRule.TenantID);
                }
                if (!string.IsNullOrEmpty(org.Email))
                {
                    if (!org.Email.Contains("@"))
                    {
                        org.Email = "info@" + org.Email;
                    }

                    OrganizationAccount account = _session.Organizations.FindFromMemberEmail(org.Email);
                    if (account != null)
                    {
                        MqEventLog.LogWarning("The organization :" + account.Name + " is already using the email domain " + org.Email +
                            " but not using the external customer id (Tenant): " + importRule.TenantID +
                            "\nUpdating the organization to have the external id for faster lookup.", MqEventLog.EventLogLevel.High_Logging);

                        //store the external id 
                        FieldValueCollection vals = account.DtsRec.FieldValuesToSave();
                        vals.Add(UserAccount.DtsFields.ExternalID, importRule.TenantID);
                        account.DtsRec.Update(vals, false);

                        importRule.Organization = account;
                    }
                    else
                    {
                        MqEventLog.LogInformation("Creating a new org, since none found using the domain:" + org.Email);
                        // The new organization gets the email, ExternalID, name and location
                        // assembled from the Google customer record.
                        int orgID = _session.Organizations.Create(org);
                        importRule.Organization = new OrganizationAccount(_session, orgID);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Captures the registration of the company and organizational information from the Google environment.
        /// </summary>
        /// <param name="directoryService"></param>
        /// <param name="customerID"></param>
        private UserAccountBase GetOrganizationFromGoogleCustomer(DirectoryService directoryService, string customerID)
        {
            UserAccountBase org = new UserAccountBase();
            try
            {
                CustomersResource.GetRequest req = directoryService.Customers.Get(customerID);
                Customer customer = req.Execute();
                // The customer's primary domain is stored in Email for now. LinkToOrganization
                // turns it into an address before looking up organizations.
                org.Email = customer.CustomerDomain; // first time this value will be used to link the account to the organization (but if multiple domains can link do not make unique)
                     
                org.ExternalID = customerID;

                // NOT ALWAYS GOING TO HAVE THIS INFO
                org.Name = customer.PostalAddress?.OrganizationName;

                if (string.IsNullOrEmpty(org.Name))
                {
                    org.Name = "Organization: " + org.Email;
                }

                // The postal country code is mapped to a country name, and that name to a local
                // location by short name. If there is no address or no match, LocationID stays
                // unset.
                string countryName = VNLocationCollection.GetCountryName(customer.PostalAddress?.CountryCode);

                if (!string.IsNullOrEmpty(countryName))
                {
                    VNLocation loc = _session.Locations.GetByShortName(countryName);
                    if (loc != null)
                    {
                        org.LocationID = loc.ID;
                    }
                }
                MqEventLog.LogInformation("Customer domain from customers is:" + org.Email +
                    "\nExternal ID: " + org.ExternalID +
                    "\nOrg name: " + org.Name +
                    "\nCountry:" + countryName, MqEventLog.EventLogLevel.High_Logging);

            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error using Google customer entity. Error:" + e);
            }
            return org;
        }

        /// <summary>
        /// Sets the organization domain from the first domain registered in Google.
        /// </summary>
        /// <param name="org"></param>
        /// <param name="customerID"></param>
        private void SetOrganizationDomainFromGoogleDomains(DirectoryService directoryService, UserAccountBase org, string customerID)
        {
            try
            {
                DomainsResource.ListRequest req = directoryService.Domains.List(customerID);

                Domains2 domains = req.Execute();
                org.Email = domains.Domains[0].DomainName; // first time this value will be used to link the account to the organization (but if multiple domains can link do not make unique)
                MqEventLog.LogInformation("Customer domain from domains:" + org.Email, MqEventLog.EventLogLevel.High_Logging);

            }
            catch (Exception e)
            {
                MqEventLog.LogError("Error using Google domains:" + e);
            }
        }

        /// <summary>
        /// Fetches the org unit at the trimmed path and logs its JSON details. What it returns is
        /// the slash-trimmed input path, not a value read from the response, whether or not the
        /// lookup succeeded.
        /// </summary>
        public string GetOUID(string ouName)
        {
            try
            {
                ouName = ouName.Trim(new char[] { '/' });
                OrgunitsResource.GetRequest request = _directoryService.Orgunits.Get(_importRule.TenantID, ouName);
                OrgUnit result = request.Execute();

                _importRule.Logger.LogInformation("OrgUnit details:" + VNString.JSON_Serialize(result));
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ouName;
        }

        /// <summary>
        /// Lists all org units under the given path (Type All) and returns their OrgUnitPath
        /// values. If Google returns no units, or the call fails, the result is null, not an empty
        /// sequence.
        /// </summary>
        public IEnumerable<string> GetAllOUChildren(string ouName)
        {
            IEnumerable < string > ouInfo = null;

            try
            {
                ouName = ouName.Trim(new char[] { '/' });
                OrgunitsResource.ListRequest request = _directoryService.Orgunits.List(_importRule.TenantID);
                request.Type = OrgunitsResource.ListRequest.TypeEnum.All;
                request.OrgUnitPath = ouName;

                OrgUnits result = request.Execute();

                IList<OrgUnit> ouChildren = result.OrganizationUnits;
                int count = 0;
                if (ouChildren != null)
                {
                    // The Select is lazy. Count() runs it once for the log, and callers enumerate
                    // it again against the same list.
                    ouInfo = ouChildren.Select(x => x.OrgUnitPath);
                    count = ouInfo.Count();
                }
                _importRule.Logger.LogInformation("OrgUnit [" + ouName + "] has a total of " + count + " child OUs.",
                    MqEventLog.EventLogLevel.Normal_Logging);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return ouInfo;
        }

        /// <summary>
        /// Looks up one device by sending the serial number as an id: query with full projection,
        /// using ExecuteRequest for throttling retries. Returns the first device in the response.
        /// An empty serial, no matches or a failed request all return null.
        /// </summary>
        public ChromeOsDevice GetDeviceDetailsFromGoogle(string sn)
        {
            ChromeOsDevice device = null;
            try
            {
                if (!string.IsNullOrEmpty(sn))
                {
                    ChromeosdevicesResource.ListRequest request = _directoryService.Chromeosdevices.List(_importRule.TenantID);
                    request.OrderBy = ChromeosdevicesResource.ListRequest.OrderByEnum.SerialNumber;
                    request.Projection = ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL;
                    request.SortOrder = ChromeosdevicesResource.ListRequest.SortOrderEnum.ASCENDING;                    
                    request.Query = "id:" + sn;

                    string logMsg = "\n" + DateTime.Now + ": Querying the devices from Google: " + sn;
                    ChromeOsDevices devices = ExecuteRequest(request, _importRule);
                    int deviceCount = 0;
                    if (devices != null && devices.Chromeosdevices != null)
                    {
                        deviceCount = devices.Chromeosdevices.Count;
                    }
                    logMsg += "Google returned: " + deviceCount + " devices ";

                    // If several devices match, only the first one in serial-number order is used.
                    if (deviceCount > 0)
                    {
                        device = devices.Chromeosdevices[0];
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return device;
        }

        /// <summary>
        /// for all devices in the entire tree, 
        /// update their OU in google to match that of MITEVIO.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle()
        {
            try
            {
                if (_directoryService != null)
                {
                    MqEventLog.LogInformation("Getting list for Directory Name:" + _directoryService.Name);

                    ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed
                    {
                        CurrentPage = 0,
                        LastItemProcessed = "",
                        PageSize = 100,
                        TotalProcessed = 0 // this one is the only really important, for now.
                    };
                    // Empty OU and default parameters, so every device in the tenant is listed
                    // with full projection and only Source_Filter_2 applied.
                    ChromeosdevicesResource.ListRequest request = GetDevicesRequest("");
                    ChromeOsDevices devices = request.Execute();

                    if (devices != null)
                    {
                        while (devices != null && devices.Chromeosdevices != null)
                        {
                            processProgress.CurrentPage++;

                            UpdateOUOfDevicesInGoogle(devices.Chromeosdevices, processProgress);

                            // Print progress for the long-running process            
                            processProgress.OnPageComplete("Update OU Of Devices In Google", _importRule);
                  
                            // The limit is checked only between pages, so it can be exceeded by up
                            // to one page. For example, with MaxToProcess 150 and pages of 100,
                            // page 2 is fetched because 100 < 150, and the run stops at 200.
                            if (!string.IsNullOrEmpty(devices.NextPageToken) && 
                                (processProgress.TotalProcessed < _importRule.MaxToProcess || _importRule.MaxToProcess == 0))
                            {
                                // The same request object is reused, and only the page token
                                // changes, so OU, query and projection stay the same for every
                                // page.
                                request.PageToken = devices.NextPageToken;
                                devices = request.Execute();
                            }
                            else
                            {
                                MqEventLog.LogInformation("Limit of " + _importRule.MaxToProcess + " items to process. 0 means no limit.", MqEventLog.EventLogLevel.High_Logging);
                                devices = null;
                            }
                        }
                    }
                    MqEventLog.LogInformation("Finished for Tenant:" + _importRule.TenantID + ", total items processed: " + processProgress.TotalProcessed);
                }
                else
                {
                    MqEventLog.LogInformation("The Google Directory Service is null", MqEventLog.EventLogLevel.High_Logging);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Processes one page. Each device is matched to a local asset by DeviceId as the external
        /// ID and handed on for the OU check. Every device counts toward progress, matched or not.
        /// An exception stops the rest of the page but not later pages.
        /// </summary>
        private void UpdateOUOfDevicesInGoogle(IList<ChromeOsDevice> chromeDevicesPage, ProgressOfItemsProcessed processProgress)
        {
            try
            {
                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                foreach (ChromeOsDevice device in chromeDevicesPage)
                {
                    DtsRecord assetRec = projAssets.Records.GetRecordWithExternalID(device.DeviceId);

                    UpdateOUDeviceInGoogle(device, assetRec);

                    processProgress.LastItemProcessed = device.SerialNumber;
                    processProgress.TotalProcessed++;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Compares the device's Google OU with the local asset's OU and, if they differ, tries to
        /// move the device in Google to the local OU. The local side wins in this direction.
        /// Devices with no local asset record are skipped.
        /// </summary>
        private void UpdateOUDeviceInGoogle(ChromeOsDevice device, DtsRecord assetRec)
        {
            try
            {
                string googleOU = device.OrgUnitPath;

                if (assetRec != null)
                {
                    string vzOU = assetRec.GetFieldValueS(Asset.DtsFields.Organizational_Unit);
                    // The comparison goes through DtsField_Text.Equal instead of ==, so what
                    // counts as equal is decided by that helper.
                    if (!DtsField_Text.Equal(googleOU, vzOU))
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in MITEVIO:\n" + vzOU +
                            " but the OU in Google is:\n" + googleOU, MqEventLog.EventLogLevel.Minimal_Logging);

                        Asset asset = new Asset(assetRec);
                        ((AssetBase)asset).ExternalID = device.DeviceId;

                        UpdateOUOfDeviceInGoogleIfAllowed(asset, vzOU);
                    }
                    else
                    {
                        MqEventLog.LogInformation("Asset ID:" + assetRec.ID + " has an OU in MITEVIO:\n" + vzOU +
                            " and it is in sync with the OU in Google.", MqEventLog.EventLogLevel.Normal_Logging);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Moves the device only if its asset record is in project query 95, which the code uses as
        /// the gate for which assets may be changed in Google. Otherwise it returns false and makes
        /// no API call. The asset's ExternalID must already hold the Google DeviceId.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogleIfAllowed(Asset asset, string newOU)
        {
            bool success = false;
            VNQuery query = asset.DtsRecAsset.Project.Queries.Get(95);
            if (asset.DtsRecAsset.InQuery(query))
            {
                string knownID = ((AssetBase)asset).ExternalID; // really is the DeviceId
                success = UpdateOUOfDeviceInGoogle(knownID, newOU);
            }

            return success;
        }

        /// <summary>
        /// Sends a MoveDevicesToOu call for one device ID to newOU under the rule's tenant. It
        /// returns true only when the call returns an empty string. A non-empty reply is logged as
        /// an error, and exceptions are logged, both returning false. It does nothing when the rule
        /// is null.
        /// </summary>
        public bool UpdateOUOfDeviceInGoogle(string deviceID, string newOU)
        {
            bool success = false;

            MqEventLog.LogInformation("Moving Google device:" + deviceID + " to OU:" + newOU, MqEventLog.EventLogLevel.High_Logging);
            try
            {
                if (_importRule != null)
                {
                    ChromeOsMoveDevicesToOu request = new ChromeOsMoveDevicesToOu();
                    request.DeviceIds = new string[] { deviceID };

                    string result = _directoryService
                        .Chromeosdevices
                        .MoveDevicesToOu(request, _importRule.TenantID, newOU)
                        .Execute();

                    // Output an empty string if the request is successful.
                    if (string.IsNullOrEmpty(result))
                    {
                        success = true;
                    }
                    else
                    {
                        MqEventLog.LogError("Error: " + result);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }


        /// <summary>
        /// Pushes local OUs to Google for this rule's assets updated at or after the given time
        /// that also pass query 95. Each asset's device is looked up in Google by serial number.
        /// Assets not found in Google are skipped.
        /// </summary>
        public void UpdateOUOfDevicesInGoogle_ModifiedSince(DateTime modifiedSinceTS)
        {
            try
            {
                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                ConditionExpressionCollection cond = new ConditionExpressionCollection();
                cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);
                cond.AndGTE(projAssets.Fields.GetField(Asset.DtsFields.UpdatedDate), modifiedSinceTS);

                // A cloned copy of query 95's conditions is added in parentheses and joined with
                // AND, so its own OR terms cannot widen the source and date filters.
                ConditionExpressionCollection chkQuery = projAssets.Queries.Get(95).ConditionExpressions.Clone();
                cond.AppendWithParentheses(chkQuery);

                int total = 0;
                // All matching records are loaded into memory at once. Each one then needs its own
                // Google lookup, so large windows mean many API calls.
                List<DtsRecord> items = projAssets.Records.GetRecords(cond, 0, false);
                if (items != null && items.Count > 0)
                {
                    total = items.Count;
                }
 
                MqEventLog.LogInformation("Starting to update the OU of devices in Google for assets modified since " +
                    modifiedSinceTS + ". Number of assets to check:" + total, MqEventLog.EventLogLevel.High_Logging);

                if(total > 0)
                {
                    foreach (DtsRecord assetRec in items)
                    {
                        ChromeOsDevice googleDevice = GetDeviceDetailsFromGoogle(assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber));
                        if (googleDevice != null)
                        {
                            UpdateOUDeviceInGoogle(googleDevice, assetRec);
                        }
                    }
                }
                
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Handles assets marked lost. If the rule has no LostOU, the device is disabled through a
        /// new GoogleActionExecuter. Otherwise the asset's OU field is set to LostOU. Assets that
        /// cannot be loaded are skipped. The result reflects the last asset handled.
        /// </summary>
        public bool OnLostDevices(int[] assetIDs)
        {
            bool success = false;
            try
            {
                MqEventLog.LogInformation("For assset id:" + string.Join(",", assetIDs), MqEventLog.EventLogLevel.High_Logging);

                if (assetIDs != null && assetIDs.Count() > 0)
                {
                    VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                    foreach (int assetID in assetIDs)
                    {
                        DtsRecord assetRec = projAssets.Records.GetRecord(assetID);
                        if (assetRec != null)
                        {                            
                            string newOU = _importRule.LostOU;
                            // Only ExternalID is loaded, because the disable action needs just the
                            // Google device ID.
                            AssetBase asset = new AssetBase(assetRec, Asset.DtsFields.ExternalID);

                            if (string.IsNullOrEmpty(newOU))
                            {
                                MqEventLog.LogInformation("Disabling device:" + asset.ExternalID, MqEventLog.EventLogLevel.High_Logging);

                                GoogleActionExecuter gactionExec = new GoogleActionExecuter(this, _session);

                                // An empty field-value set for the assets project is passed to the
                                // action, and the disable action may add values to it.
                                FieldValueCollection vals = projAssets.FieldValuesToSave();
                                if (gactionExec.Execute(asset, Asset.Action.DisableDeviceOnLost, vals))
                                {
                                    success = true;
                                }
                            }
                            else
                            {
                                // This only changes the local OU field. As the inline note says,
                                // moving the device in Google depends on other code reacting to
                                // this local change for assets in the allowed query.
                                success = assetRec.UpdateField(Asset.DtsFields.Organizational_Unit, newOU); // if this asset is in the query associated with allowed moving, it will move the OU in Google too
                                success = true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// Re-syncs a single asset from Google. A blank serial number is filled from a full load of
        /// the asset. The trimmed serial is then passed to SyncDevices as ImportItemOnly with no
        /// start time, so the device query becomes an id: lookup.
        /// </summary>
        public void SyncDevice(AssetBase asset)
        {
            try
            {
                // Trim is called on SerialNumber directly, so a null serial throws here and is
                // logged, and nothing is synced.
                if (string.IsNullOrWhiteSpace(asset.SerialNumber.Trim()))
                {
                    Asset fullAsset = new Asset(_session.Projects.Get(VNProject.ProjTemplate.Assets), asset.ID);
                    asset.SerialNumber = fullAsset.SerialNumber;
                }

                _importRule.Logger.LogInformation("Synchronizing with Google: asset " + asset.ID + " with SN:" + asset.SerialNumber);
                ImportProcessParameters parameters = new ImportProcessParameters()
                {
                    ImportFromTS = DateTime.MinValue,
                    ImportItemOnly = asset.SerialNumber.Trim()
                };

                SyncDevices(parameters);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Runs a device import with the given parameters through GoogleAssetImporter and then
        /// finalizes the rule. For full runs, where ImportItemOnly is empty, OU choices are
        /// refreshed from Google first, so OUs on imported devices already exist as choices.
        /// </summary>
        public void SyncDevices(ImportProcessParameters parameters)
        {
            try
            {
                MqEventLog.LogInformation("Starting to sync devices with Google.");
                if (_importRule != null)
                {
                    if (parameters != null && string.IsNullOrEmpty(parameters.ImportItemOnly)) // if it is null or if a specific item is being manually synced, skip
                    {
                        SyncOUs();
                    }

                    GoogleAssetImporter importer = new GoogleAssetImporter(_directoryService, _session, _importRule);
                    // Import continuation is turned off on the caller's parameters object, so this
                    // run does not resume from where an earlier run stopped.
                    parameters.UseImportContinuation = false; // we do not need to process older items, and this is just a re-sync so should not break it.
                    importer.Import(parameters);

                    // FinalizeImport runs only if the import returns without throwing. Exceptions
                    // go straight to the catch below.
                    _importRule.FinalizeImport(2);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Selects assets with status Lost that were updated at or after the given time and pass
        /// query 95, then processes them with OnLostDevices. The result follows that method's rule.
        /// </summary>
        public bool OnLostAllDevices(DateTime onlyIfModifiedSince)
        {
            bool success = false;

            try
            {
                MqEventLog.LogInformation("Processing all the assets that are in status Lost, modified since:" + onlyIfModifiedSince, MqEventLog.EventLogLevel.High_Logging);

                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                ConditionExpressionCollection cond = new ConditionExpressionCollection();
                cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.Status), Asset.AssetStatus.Lost);
                cond.AndGTE(projAssets.Fields.GetField(Asset.DtsFields.UpdatedDate), onlyIfModifiedSince);
                ConditionExpressionCollection chkQuery = projAssets.Queries.Get(95).ConditionExpressions.Clone();
                cond.AppendWithParentheses(chkQuery);

                int[] ids = projAssets.Records.GetIDs(cond);

                success = OnLostDevices(ids);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// Mirrors every Google org unit path into the choice list of the assets project's
        /// Organizational_Unit field. Missing paths are added to the database, and existing ones
        /// get their imported timestamp refreshed. Choices no longer present in Google are left as
        /// they are. No page token is followed here, so only the units in the single response are
        /// mirrored.
        /// </summary>
        public void SyncOUs()
        {
            try
            {
                _importRule.Logger.LogInformation("Starting to synchronize OUs for tenant ID:" + _importRule.TenantID + " at " + DateTime.Now, MqEventLog.EventLogLevel.Normal_Logging);


                OrgunitsResource.ListRequest request = _directoryService.Orgunits.List(_importRule.TenantID);
                request.Type = OrgunitsResource.ListRequest.TypeEnum.All; // ALL gets the child OUs


                OrgUnits orgUnits = request.Execute();
                IList<OrgUnit> ouChildren = orgUnits.OrganizationUnits;

                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                ChoiceTable ouChoices = projAssets.Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues;
                foreach (OrgUnit ou in ouChildren)
                {
                    string ouName = ou.OrgUnitPath;
                    // Choices are matched by full OrgUnitPath, e.g. "/Students/Grade5", so units
                    // with the same name under different parents stay separate.
                    ChoiceValue choice = ouChoices.GetChoice(ouName);

                    if (choice == null)
                    {
                        ouChoices.AddChoiceToDB(ouName);
                    }
                    else
                    {
                        choice.SetImportedTS(ouChoices); //will upate timestamp
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Runs a reconciliation of Google devices against local assets. Existing assets are
        /// reconciled and linked to Google, missing ones may be added, and no detailed report is
        /// produced. The matching itself happens inside GoogleAssetImporter.
        /// </summary>
        public void ReconcileGoogleDevicesWithVZAssets()
        {
            try
            {
                GoogleAssetImporter ga = new GoogleAssetImporter(_directoryService, _session, _importRule);

                GoogleAssetImporter.ReconciliationParams recon = new GoogleAssetImporter.ReconciliationParams()
                {
                    ReconcileExistingAssets = true,
                    LinkAssetWithGoogle = true,
                    ReportDetails = false
                };

                ga.ReconcileAndAddIfMissing(recon);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Overwrite values in the google record; unless already has a value and the flag is set not to overwrite.
        /// </summary>
        /// <param name="assetRec"></param>
        /// <param name="onlyUpdateIfGoogleValueEmpty"></param>
        /// <param name="checkAssetIsInAllowedQuery"></param>
        /// <returns></returns>
        public bool UpdateDeviceInGoogle(DtsRecord assetRec, bool onlyUpdateIfGoogleValueEmpty, bool checkAssetIsInAllowedQuery)
        {
            bool success = false;

            try
            {
                if (assetRec != null)
                {
                    // Only the listed fields are loaded into the AssetBase, and ExternalID must be
                    // among them because it identifies the Google device in the log and in the
                    // update.
                    AssetBase asset = new AssetBase(assetRec,
                        Asset.DtsFields.Location,
                        Asset.DtsFields.Allocated_To_Person,
                        Asset.DtsFields.AssetTag,
                        Asset.DtsFields.Notes,
                        Asset.DtsFields.Primary_User,
                        Asset.DtsFields.Top_Console_User,
                        Asset.DtsFields.SerialNumber,
                        Asset.DtsFields.ExternalID);

                    MqEventLog.LogInformation("Device with Google id:" + asset.ExternalID);

                    bool canChangeIt = true;
                    if (checkAssetIsInAllowedQuery)
                    {
                        VNQuery query = assetRec.Project.Queries.Get(95);
                        canChangeIt = assetRec.InQuery(query);
                    }

                    if (canChangeIt)
                    {
                        // If the serial number was not filled from the listed fields, it is read
                        // from the record directly, since the Google lookup below matches by
                        // serial.
                        if (string.IsNullOrEmpty(asset.SerialNumber))
                        {
                            asset.SerialNumber = assetRec.GetFieldValueS(Asset.DtsFields.SerialNumber);
                        }

                        ChromeOsDevice googleDevice = null;
                        // Without the compare flag no Google read happens, and GoogleDevice is
                        // built from null, so the local values are applied without checking what
                        // Google holds.
                        if (onlyUpdateIfGoogleValueEmpty)
                        {
                            googleDevice = GetDeviceDetailsFromGoogle(asset.SerialNumber);
                        }

                        GoogleDevice device = new GoogleDevice(googleDevice, _importRule, _session);
                        // The update is sent only when LoadFromAsset_ToUpdateInGoogle returns
                        // true. Otherwise no call is made and the result stays false.
                        if (device.LoadFromAsset_ToUpdateInGoogle(asset, true, onlyUpdateIfGoogleValueEmpty))
                        {    
                            // The device is addressed by the DeviceId held in the GoogleDevice
                            // after it loads from the asset, under the rule's tenant.
                            ChromeOsDevice updatedDevice = _directoryService.Chromeosdevices
                                .Update(device.Device, _importRule.TenantID, device.Device.DeviceId)
                                .Execute();
                            if (updatedDevice != null)
                            {
                                success = true;
                                MqEventLog.LogWarning("Updated Device with Google id:" + asset.ExternalID, MqEventLog.EventLogLevel.Normal_Logging);
                            }
                            else
                            {
                                MqEventLog.LogError("Could not update Device with Google id:" + asset.ExternalID);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// Bulk version of UpdateDeviceInGoogle. It only runs when the rule's SyncCustomFields
        /// setting is 1, and then walks every asset from this integration that passes query 95.
        /// </summary>
        public void UpdateDevicesInGoogle(bool onlyUpdateIfGoogleValueEmpty)
        {
            try
            {
                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);

                if (MqCenUtils.IfNullL(_importRule.DtsRecord.GetFieldValue(ConfigurationItem.DtsFields.SyncCustomFields.ID)) == 1)
                {
                    // The condition already contains query 95, so each record is updated with the
                    // query check turned off to avoid testing it a second time.
                    ConditionExpressionCollection cond = projAssets.Queries.Get(95).ConditionExpressions.Clone();
                    cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.IntegrationSource), _importRule.ID);

                    foreach (DtsRecord assetRec in new DtsRecordEnumerator(projAssets, cond))
                    {
                        UpdateDeviceInGoogle(assetRec, onlyUpdateIfGoogleValueEmpty, false); 
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Looks up users whose email matches the given value and returns each one as
        /// display-formatted JSON, with blank lines between them. Only the first page of up to 100
        /// is read, through ExecuteRequest with retries. Any failure returns whatever text was
        /// built before it, which may be empty.
        /// </summary>
        public string GetUserDetailsFromGoogle(string emailPartialMatch)
        {
            string info = "";
            try
            {
                MqEventLog.LogInformation("Getting user with email: " + emailPartialMatch + " from the integrationID ID:" + _importRule.ID);

                ImportProcessParameters parameters = new ImportProcessParameters();
                parameters.ImportItemOnly = emailPartialMatch;

                var request = GetUsersRequest("", parameters, UsersResource.ListRequest.ProjectionEnum.Full);

                // GetUsersRequest returns null if building the request failed. That null is then
                // passed on here, and the resulting exception is logged by the catch below.
                Users users = ExecuteRequest(request, _importRule);
                if (users != null)
                {
                    foreach (User u in users.UsersValue)
                    {
                        info = info + VNString.JSON_Serialize_ForDisplay(u) + "\n\n";
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return info;
        }

        /// <summary>
        /// Builds a user list request for the tenant: admin view, 100 per page, ordered by email.
        /// The query is the rule's configured Filter, then isArchived=false, then an optional
        /// orgUnitPath clause and an optional email clause. It returns null if setup throws.
        /// </summary>
        private UsersResource.ListRequest GetUsersRequest(string forOrgUnit, ImportProcessParameters parameters, UsersResource.ListRequest.ProjectionEnum projection)
        {
            UsersResource.ListRequest usersRequest = null;
            string query = "";
            string logMsg = DateTime.Now + ": Querying users from the Google tenant:" + _importRule.TenantID;
            try
            {
                usersRequest = _directoryService.Users.List();
                usersRequest.ViewType = UsersResource.ListRequest.ViewTypeEnum.AdminView;
                usersRequest.Customer = _importRule.TenantID;
                usersRequest.MaxResults = 100;
                usersRequest.OrderBy = UsersResource.ListRequest.OrderByEnum.Email;
                usersRequest.Projection = projection;
                
                query = _importRule.DtsRecord.GetFieldValueS(ConfigurationItem.DtsFields.Filter);
                if (!string.IsNullOrEmpty(query))
                {
                    query += " ";
                }
                // isArchived=false is always present, so archived users are never listed, whatever
                // the configured filter says.
                query += "isArchived=false";

                if (!string.IsNullOrWhiteSpace(forOrgUnit))
                {
                    // Only trailing slashes are removed, unlike the device requests. User OU paths
                    // keep their leading slash, e.g. "/Staff/" becomes "/Staff" before it is
                    // wrapped with SurroundSingleQuote.
                    forOrgUnit = forOrgUnit.TrimEnd(new char[] { '/' });
                    query += " orgUnitPath=" + VNString.SurroundSingleQuote(forOrgUnit);
                }

                if (!string.IsNullOrEmpty(parameters.ImportItemOnly))
                {
                    // The email value is appended as-is, unquoted, after the other clauses.
                    query = query +" email=" + parameters.ImportItemOnly;
                }

                usersRequest.Query = query;

                logMsg += ", With the query for Google: '" + query + "'  (Times are UTC). Other filters might be applied after on the BRAVOVIO side.";
                _importRule.Logger.LogInformation(logMsg);
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
            return usersRequest;
        }

        /// <summary>
        /// Lists users page by page in an OU and its child OUs, returning CSV lines of "email,OU".
        /// It can also reconcile each user into MITEVIO along the way. A failed page ends the loop
        /// with the lines collected so far.
        /// </summary>
        public string GetUsersInOUandChildOUs(string ou, bool reconcileUpdateVZ, bool full = false)
        {
            string results = "";
            try
            {
                MqEventLog.LogInformation("Getting users in OU: " + ou + " from the integrationID ID:" + _importRule.ID);

                ImportProcessParameters parameters = new ImportProcessParameters();
                
                UsersResource.ListRequest.ProjectionEnum proj = UsersResource.ListRequest.ProjectionEnum.Basic;
                if (full)
                {
                    proj = UsersResource.ListRequest.ProjectionEnum.Full;
                }
                var request = GetUsersRequest(ou, parameters, proj);
                
                // ExecuteRequest returns null after a non-retryable error or when the retries run
                // out, which ends the loop below with the lines collected so far.
                Users users = ExecuteRequest(request, _importRule);
                int page = 1;
                while (users != null)
                {
                    // Results are built by repeated string concatenation, so very large OUs make
                    // this step slower as the text grows.
                    foreach (User u in users.UsersValue)
                    {
                        results = results + u.PrimaryEmail + "," + u.OrgUnitPath + Environment.NewLine;

                        if (reconcileUpdateVZ)
                        {
                            // Reconciling happens inline for each user, before the next page is
                            // requested, so a slow local update also slows the paging.
                            ReconcileUser_AddIfMissing(u);
                        }
                    }
                    
                    // The request object is reused with the new page token, so later pages keep
                    // the same query and projection.
                    if (!string.IsNullOrEmpty(users.NextPageToken))
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + page + ". There are more users to sync.");
                        request.PageToken = users.NextPageToken;
                        users = ExecuteRequest(request, _importRule);
                    }
                    else
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Finish synchronizing page " + page + ". No more users");
                        users = null;
                        break;
                    }
                    page++;
                }                              
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return results;
        }

        /// <summary>
        /// Reconcile a Google user with a MITEVIO user; will add if not exists or update the OU if changed.
        /// </summary>
        /// <param name="gUser"></param>
        private void ReconcileUser_AddIfMissing(User gUser)
        {
            try
            {
                string logInfo = "";
                if(_importRule.Logger.ExtraLogging)
                {
                    logInfo += "Verifying if Google user " + gUser.PrimaryEmail +
                        " exists in MITEVIO ";
                }
                // Users are matched by email only. If several local accounts share the email,
                // FirstWithEmail decides which one is used.
                UserAccount vzUser = _session.UserAccounts.FirstWithEmail(gUser.PrimaryEmail);
                if(vzUser != null)
                {
                    string ou = vzUser.DtsRecUser.GetFieldValueS(UserAccount.DtsFields.Organizational_Unit);
                    if(gUser.OrgUnitPath == ou)
                    {
                        if(_importRule.Logger.ExtraLogging)
                        {
                            logInfo += "...user exists and has the same OU";
                        }
                    }
                    else
                    {
                        logInfo += "...user exists but the OU in Google is " + gUser.OrgUnitPath +
                            " and in MITEVIO is " + ou;
                        // Here Google wins: the local OU field is overwritten with the Google
                        // path, the reverse of the device OU sync.
                        vzUser.DtsRecUser.UpdateField(UserAccount.DtsFields.Organizational_Unit, gUser.OrgUnitPath);
                    }
                }
                else
                {
                    logInfo += "...user does not exist and will add it to MITEVIO.";
                    // Note: Only email and OU are synchronized here to be light weight - 
                    // the rest get sync through the regular users' importer.
                    GoogleUserImporter importer = new GoogleUserImporter(_directoryService, _session, _importRule);
                    importer.SyncOneUser(gUser);
                }
                _importRule.Logger.LogInformation(logInfo);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }


        /// <summary>
        /// Reconcile all the users that have a valid OU in BRAVOVIO with Google, 
        /// for all the children OUs defined in BRAVOVIO as valid OU.
        /// </summary>        
        public void ReconcileUsersFromOUsAndChildren()
        {
            try
            {
                IEnumerable<string> externalOUs = _importRule.MappedGroups.GetExternalOUs();
                if (externalOUs != null)
                {
                    foreach (string ou in externalOUs)
                    {
                        _importRule.Logger.LogInformation(DateTime.Now + ": Reconciling all users from the OU and children OUs: " + ou);

                        GetUsersInOUandChildOUs(ou, true, false);

                        _importRule.CommitLog(1);
                    }
                }
            }
            catch(Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        /// <summary>
        /// Runs the same reconciliation as ReconcileGoogleDevicesWithVZAssets, with identical
        /// settings. The deprovisionedOUName argument is not passed to the importer.
        /// </summary>
        public void ReconcileGoogleDeprovisionedDevices(string deprovisionedOUName)
        {
            try
            {
                GoogleAssetImporter ga = new GoogleAssetImporter(_directoryService, _session, _importRule);

                GoogleAssetImporter.ReconciliationParams recon = new GoogleAssetImporter.ReconciliationParams()
                {
                    ReconcileExistingAssets = true,
                    LinkAssetWithGoogle = true,
                    ReportDetails = false
                };

                ga.ReconcileAndAddIfMissing(recon);
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
