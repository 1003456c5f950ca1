/*
 * Carries out the device actions that are pending on asset records, through the Google Directory
 * service of the connector's integration. ExecutePendingActions selects the assets whose
 * IntegrationSource is the connector's import rule, parses each one's pending action and hands it
 * to Execute. Execute sends the request and, when it succeeds, clears the pending action on the
 * record. Failures are logged and count as not done, so a failed action stays pending on its
 * asset.
 */
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Carries out in Google the actions requested on assets, such as disabling a lost device.
    /// </summary>
    public class GoogleActionExecuter
    {
        private GoogleConnector _connector = null;
        private MqCensusSessionCore _session = null;

        public GoogleActionExecuter(GoogleConnector connector, MqCensusSessionCore session)
        {
            _connector = connector;
            _session = session;
        }

        /// <summary>
        /// Runs the action on the asset's device. On success the asset's pending action is cleared and
        /// vals is saved on the asset.
        /// </summary>
        public bool Execute(AssetBase asset, Asset.Action action, FieldValueCollection vals)
        {
            bool success = false;
            try
            {
                // Only DisableDeviceOnLost is carried out, and only for an asset with a device ID;
                // any other action leaves success false, so nothing is saved and the action stays
                // pending.
                if (action == Asset.Action.DisableDeviceOnLost && !string.IsNullOrEmpty(asset.ExternalID))
                {
                    ChromeOsDeviceAction request = new ChromeOsDeviceAction { Action = "disable" };
                    string result = _connector.DirectoryService
                        .Chromeosdevices
                        .Action(request, _connector.ImportRule.TenantID, asset.ExternalID)
                        .Execute();
                    // An empty answer from Google counts as success; any text back counts as
                    // failure.
                    success = string.IsNullOrEmpty(result);
                }

                if (success)
                {
                    // Emptying PendingAction keeps the next ExecutePendingActions run from sending
                    // the action again.
                    vals.Add(Asset.DtsFields.PendingAction, "");
                    _session.Projects.Get(VNProject.ProjTemplate.Assets).Records.GetRecord(asset.ID).Update(vals, false);
                    MqEventLog.LogInformation("Executed " + action + " on device " + asset.ExternalID, MqEventLog.EventLogLevel.High_Logging);
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
            return success;
        }

        /// <summary>
        /// Runs the actions pending on the assets of this integration; returns how many ran.
        /// </summary>
        public int ExecutePendingActions()
        {
            int done = 0;
            try
            {
                VNProject projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
                ConditionExpressionCollection cond = new ConditionExpressionCollection();
                cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.IntegrationSource), _connector.ImportRule.ID);

                foreach (DtsRecord assetRec in new DtsRecordEnumerator(projAssets, cond))
                {
                    Asset.Action action;
                    // An empty or unknown PendingAction fails to parse, and the asset is skipped
                    // with no call to Google.
                    if (Enum.TryParse(assetRec.GetFieldValueS(Asset.DtsFields.PendingAction), out action) &&
                        Execute(new AssetBase(assetRec, Asset.DtsFields.ExternalID), action, projAssets.FieldValuesToSave()))
                    {
                        done++;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception here ends the walk, and the count of actions done so far is still
                // returned.
                MqEventLog.LogError(e);
            }
            return done;
        }
    }
}
