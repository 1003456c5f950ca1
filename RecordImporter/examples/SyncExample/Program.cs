/*
 * Console tool that opens a trusted session from the service logon file and loads the integration
 * whose ID is the second argument. It runs a device sync through a Directory client built on the
 * base URI in the first argument. It then prints the sync totals and every asset whose
 * IntegrationSource equals that integration's ID, and closes the session last. It returns 1 when
 * the session does not open or no integration has that ID, and 0 otherwise.
 */
using System;
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Services;
using MqCenCore;
using RecordImporter;
using VNDBUtils;

namespace SyncExample
{
    /// <summary>
    /// Syncs the devices of one Google integration into the assets of the data file that the logon file
    /// (setting MQ_LOGON_FILE) names. Usage: SyncExample.exe GOOGLE_BASE_URI INTEGRATION_ID
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logonInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logonInfo.User, logonInfo.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                return 1;
            }

            // Fewer than two arguments throw IndexOutOfRangeException, and an ID that is not a
            // number throws FormatException from int.Parse.
            ImportRule importRule = ImportRuleCollection.Get(int.Parse(args[1]), session);
            if (importRule == null)
            {
                Console.WriteLine("There is no integration " + args[1] + ".");
                return 1;
            }
            DirectoryService directoryService = new DirectoryService(new BaseClientService.Initializer { BaseUri = args[0], ApplicationName = "SyncExample" });
            GoogleConnector connector = new GoogleConnector(importRule, directoryService);

            connector.SyncDevices(new ImportProcessParameters());
            Console.WriteLine("Processed " + importRule.TotalProcessed + ", added " + importRule.TotalAdded + ", synchronized " + importRule.TotalSynchronized);

            VNProject projAssets = session.Projects.Get(VNProject.ProjTemplate.Assets);
            ConditionExpressionCollection cond = new ConditionExpressionCollection();
            cond.AndEquals(projAssets.Fields.GetField(Asset.DtsFields.IntegrationSource), importRule.ID);
            foreach (DtsRecord asset in new DtsRecordEnumerator(projAssets, cond))
            {
                Console.WriteLine("Asset " + asset.ID + ": SN " + asset.GetFieldValueS(Asset.DtsFields.SerialNumber) +
                    ", device " + asset.GetFieldValueS(Asset.DtsFields.ExternalID) + ", OU " + asset.GetFieldValueS(Asset.DtsFields.Organizational_Unit));
            }

            // The session is closed only after the asset listing, because the enumeration reads
            // through this session.
            session.CloseSession();
            return 0;
        }
    }
}
