using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;
using System.Collections.Generic;
using VNDBUtils;

namespace RecordImporter
{
    /// <summary>
    /// Imports the Chrome OS devices of a Google tenant as assets: one asset record per device,
    /// matched by the device ID kept in the asset's ExternalID, else by serial number on an asset with no device ID yet.
    /// </summary>
    public class GoogleAssetImporter
    {
        private DirectoryService _directoryService = null;
        private MqCensusSessionCore _session = null;
        private ImportRule _importRule = null;
        private VNProject _projAssets = null;

        public class ReconciliationParams
        {
            public bool ReconcileExistingAssets { get; set; }
            public bool LinkAssetWithGoogle { get; set; }
            public bool ReportDetails { get; set; }
        }

        public GoogleAssetImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
            _projAssets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
        }

        /// <summary>
        /// Pages through the devices of each OU in Source_Filter_1 (the whole tenant when there is none)
        /// and adds or updates their assets. Stops once MaxToProcess devices were processed (0 = no limit).
        /// </summary>
        public void Import(ImportProcessParameters parameters)
        {
            GoogleConnector connector = new GoogleConnector(_importRule, _directoryService);
            List<string> ous = new MultiChoiceValues(_importRule.Source_Filter_1).Values;
            if (ous.Count == 0)
            {
                ous.Add("");
            }

            ProgressOfItemsProcessed processProgress = new ProgressOfItemsProcessed { CurrentPage = 0, LastItemProcessed = "", PageSize = 100, TotalProcessed = 0 };
            foreach (string ou in ous)
            {
                if (LimitReached(processProgress))
                {
                    break;
                }
                ChromeosdevicesResource.ListRequest request = connector.GetDevicesRequest(ou, ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL, parameters, true);
                foreach (IList<ChromeOsDevice> page in Pages(request))
                {
                    processProgress.CurrentPage++;
                    foreach (ChromeOsDevice device in page)
                    {
                        if (LimitReached(processProgress))
                        {
                            break;
                        }
                        SaveAsset(device, _projAssets.Records.GetRecordWithExternalID(device.DeviceId) ?? GetAssetWithSerialNumber(device, true));
                        processProgress.LastItemProcessed = device.SerialNumber;
                        processProgress.TotalProcessed++;
                    }
                    processProgress.OnPageComplete("Import Google devices", _importRule);

                    if (LimitReached(processProgress))
                    {
                        break;
                    }
                }
            }
            _importRule.TotalProcessed = processProgress.TotalProcessed;
        }

        /// <summary>
        /// Each page of the request's devices, sent with the connector's retries. Ends after the last page
        /// or a failed request; the next page is only fetched when the caller asks for it.
        /// </summary>
        private IEnumerable<IList<ChromeOsDevice>> Pages(ChromeosdevicesResource.ListRequest request)
        {
            for (ChromeOsDevices devices = GoogleConnector.ExecuteRequest(request, _importRule);
                devices != null && devices.Chromeosdevices != null;
                devices = GoogleConnector.ExecuteRequest(request, _importRule))
            {
                yield return devices.Chromeosdevices;
                if (string.IsNullOrEmpty(devices.NextPageToken))
                {
                    yield break;
                }
                request.PageToken = devices.NextPageToken;
            }
        }

        private bool LimitReached(ProgressOfItemsProcessed processProgress)
        {
            return _importRule.MaxToProcess > 0 && processProgress.TotalProcessed >= _importRule.MaxToProcess;
        }

        /// <summary>
        /// Walks every device of the tenant. A device with no asset linked by device ID is matched by
        /// serial number: the asset found is linked to the device (when asked to), else a new asset is added.
        /// </summary>
        public void ReconcileAndAddIfMissing(ReconciliationParams recon)
        {
            try
            {
                GoogleConnector connector = new GoogleConnector(_importRule, _directoryService);
                ChromeosdevicesResource.ListRequest request = connector.GetAllDevicesRequest("", ChromeosdevicesResource.ListRequest.ProjectionEnum.FULL, true, false);
                foreach (IList<ChromeOsDevice> page in Pages(request))
                {
                    foreach (ChromeOsDevice device in page)
                    {
                        ReconcileDevice(device, recon);
                    }
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }

        private void ReconcileDevice(ChromeOsDevice device, ReconciliationParams recon)
        {
            if (_projAssets.Records.GetRecordWithExternalID(device.DeviceId) != null)
            {
                return; // already linked
            }

            DtsRecord found = GetAssetWithSerialNumber(device, false);
            if (found == null)
            {
                SaveAsset(device, null);
                if (recon.ReportDetails)
                {
                    _importRule.Logger.LogInformation("Added the missing asset for device SN:" + device.SerialNumber);
                }
            }
            else if (recon.ReconcileExistingAssets && recon.LinkAssetWithGoogle)
            {
                FieldValueCollection vals = _projAssets.FieldValuesToSave();
                vals.Add(Asset.DtsFields.ExternalID, device.DeviceId);
                vals.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
                found.Update(vals, false);
                _importRule.TotalSynchronized++;
                if (recon.ReportDetails)
                {
                    _importRule.Logger.LogInformation("Linked asset " + found.ID + " with device SN:" + device.SerialNumber);
                }
            }
        }

        /// <summary>The first asset with the device's serial number; with unlinkedOnly, one that holds no device ID yet.</summary>
        private DtsRecord GetAssetWithSerialNumber(ChromeOsDevice device, bool unlinkedOnly)
        {
            ConditionExpressionCollection cond = new ConditionExpressionCollection();
            cond.AndEquals(_projAssets.Fields.GetField(Asset.DtsFields.SerialNumber), device.SerialNumber);
            if (unlinkedOnly)
            {
                cond.AndEquals(_projAssets.Fields.GetField(Asset.DtsFields.ExternalID), "");
            }
            List<DtsRecord> found = _projAssets.Records.GetRecords(cond, 1, false);
            return found.Count == 0 ? null : found[0];
        }

        private void SaveAsset(ChromeOsDevice device, DtsRecord assetRec)
        {
            try
            {
                FieldValueCollection vals = _projAssets.FieldValuesToSave();
                vals.Add(Asset.DtsFields.ExternalID, device.DeviceId);
                vals.Add(Asset.DtsFields.SerialNumber, device.SerialNumber);
                vals.Add(Asset.DtsFields.Organizational_Unit, device.OrgUnitPath);
                vals.Add(Asset.DtsFields.State, device.Status == "DEPROVISIONED" ? Asset.AssetState.Retired : Asset.AssetState.Active);
                vals.Add(Asset.DtsFields.IntegrationSource, _importRule.ID);
                vals.Add(Asset.DtsFields.UpdatedDate, DateTime.Now);

                if (assetRec == null)
                {
                    _projAssets.Records.AddRecord(vals);
                    _importRule.TotalAdded++;
                }
                else
                {
                    assetRec.Update(vals, false);
                    _importRule.TotalSynchronized++;
                }
            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
            }
        }
    }
}
