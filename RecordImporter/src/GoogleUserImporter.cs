/*
 * Creates one platform user account for a Google directory user, then writes the user's OU path
 * onto the new record in the UserAccounts project and logs the new ID.
 */
using Google.Apis.Admin.Directory.directory_v1;
using Google.Apis.Admin.Directory.directory_v1.Data;
using MqCenCore;
using MqUtilsNET;
using System;

namespace RecordImporter
{
    /// <summary>
    /// Imports Google users into the platform's user accounts.
    /// </summary>
    public class GoogleUserImporter
    {
        private DirectoryService _directoryService = null;
        private MqCensusSessionCore _session = null;
        private ImportRule _importRule = null;

        public GoogleUserImporter(DirectoryService directoryService, MqCensusSessionCore session, ImportRule importRule)
        {
            _directoryService = directoryService;
            _session = session;
            _importRule = importRule;
        }

        /// <summary>
        /// Adds the Google user as a user account: email, name, external ID (the Google user ID) and OU.
        /// </summary>
        public void SyncOneUser(User gUser)
        {
            try
            {
                UserAccountBase user = new UserAccountBase
                {
                    Email = gUser.PrimaryEmail,
                    Name = gUser.Name?.FullName ?? gUser.PrimaryEmail,
                    ExternalID = gUser.Id
                };
                int userID = _session.UserAccounts.Create(user);

                // The OU is a second write on the record whose ID Create returned; if this write
                // throws, the account stays created without the OU.
                _session.Projects.Get(VNProject.ProjTemplate.UserAccounts).Records.GetRecord(userID)
                    .UpdateField(UserAccount.DtsFields.Organizational_Unit, gUser.OrgUnitPath);

                _importRule.Logger.LogInformation("Added user " + userID + " for Google user " + gUser.PrimaryEmail, MqEventLog.EventLogLevel.Normal_Logging);
            }
            catch (Exception e)
            {
                // Any exception is logged here and not rethrown, and the success line is skipped.
                MqEventLog.LogError(e);
            }
        }
    }
}
