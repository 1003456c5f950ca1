using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;

namespace RecordImporter
{
    /// <summary>
    /// A Chrome OS device as it is sent to Google, filled from an asset.
    /// </summary>
    public class GoogleDevice
    {
        private ImportRule _importRule = null;
        private MqCensusSessionCore _session = null;

        /// <summary>
        /// googleDevice is the device as Google has it, or null when it was not fetched.
        /// </summary>
        public GoogleDevice(ChromeOsDevice googleDevice, ImportRule importRule, MqCensusSessionCore session)
        {
            Device = googleDevice ?? new ChromeOsDevice();
            _importRule = importRule;
            _session = session;
        }

        public ChromeOsDevice Device { get; private set; }

        /// <summary>
        /// Fills the device's annotated fields from the fields loaded in the asset: Location, the
        /// allocated person as user (with useOtherUsersIfNotAllocated, else the primary user, else the
        /// top console user), asset tag and notes. Returns true when there is something to send.
        /// </summary>
        public bool LoadFromAsset_ToUpdateInGoogle(AssetBase asset, bool useOtherUsersIfNotAllocated, bool onlyUpdateIfGoogleValueEmpty)
        {
            bool changed = false;
            if (string.IsNullOrEmpty(Device.DeviceId))
            {
                Device.DeviceId = asset.ExternalID;
            }

            string user = asset.GetLoadedValue(Asset.DtsFields.Allocated_To_Person);
            if (useOtherUsersIfNotAllocated && string.IsNullOrEmpty(user))
            {
                user = asset.GetLoadedValue(Asset.DtsFields.Primary_User);
                if (string.IsNullOrEmpty(user))
                {
                    user = asset.GetLoadedValue(Asset.DtsFields.Top_Console_User);
                }
            }

            Device.AnnotatedUser = Pick(Device.AnnotatedUser, user, onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.AnnotatedLocation = Pick(Device.AnnotatedLocation, asset.GetLoadedValue(Asset.DtsFields.Location), onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.AnnotatedAssetId = Pick(Device.AnnotatedAssetId, asset.GetLoadedValue(Asset.DtsFields.AssetTag), onlyUpdateIfGoogleValueEmpty, ref changed);
            Device.Notes = Pick(Device.Notes, asset.GetLoadedValue(Asset.DtsFields.Notes), onlyUpdateIfGoogleValueEmpty, ref changed);

            if (_importRule.Logger.ExtraLogging)
            {
                _importRule.Logger.LogInformation("Device " + Device.DeviceId + (changed ? " has values to update in Google." : " has nothing to update in Google."));
            }
            return changed && !string.IsNullOrEmpty(Device.DeviceId);
        }

        /// <summary>
        /// The asset's value, unless it is empty, is already Google's, or Google's value must be kept.
        /// </summary>
        private static string Pick(string googleValue, string assetValue, bool onlyIfGoogleValueEmpty, ref bool changed)
        {
            if (string.IsNullOrEmpty(assetValue) || assetValue == googleValue ||
                (onlyIfGoogleValueEmpty && !string.IsNullOrEmpty(googleValue)))
            {
                return googleValue;
            }
            changed = true;
            return assetValue;
        }
    }
}
