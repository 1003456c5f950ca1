// Stand-in for the platform's web parts of MqCenCore (MqCenCore.API, MqCenCore.WebRequestEntity and the request
// and sign-in types): a plain sign-in that finds the user account with the e-mail of the Google sign-in in the
// data file and stamps its LastSignIn. Only the members the product calls.
using System;
using System.Web;
using MqUtilsNET;

namespace MqCenCore
{
    public class ExternalLogonInfo
    {
        public string Email { get; set; }
        public string Name { get; set; }
        public string ExternalID { get; set; }
    }

    public class AssetRequest
    {
        public int ID { get; set; }
        public string ExternalID { get; set; }
    }
}

namespace MqCenCore.WebRequestEntity
{
    public class RequestSetDevicesOU
    {
        public int[] AssetIDs { get; set; }
        public string OU { get; set; }
    }
}

namespace MqCenCore.API
{
    public static class WebSessionHelper
    {
        public static void OnRequestLogVerbose(HttpRequestBase request) =>
            MqEventLog.LogInformation(request.HttpMethod + " " + request.Url, MqEventLog.EventLogLevel.High_Logging);
    }

    public class ExternalLogon
    {
        public ExternalLogon(HttpRequestBase request) { }

        /// <summary>The platform's logon page; a signed-in user's page is appended to it.</summary>
        public static string GetDefaultLogonURL(HttpRequestBase request) => "/connect/";

        public bool SignIn(ExternalLogonInfo logonInfo, out string redirectURL)
        {
            redirectURL = "";
            if (string.IsNullOrEmpty(logonInfo?.Email))
            {
                return false;
            }
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            if (!session.OpenTrustedSession(logon.User, logon.CenSessionFile, "TRUSTED_SESSION_KEY_PLACEHOLDER"))
            {
                return false;
            }
            UserAccount user = session.UserAccounts.FirstWithEmail(logonInfo.Email);
            if (user != null)
            {
                user.DtsRecUser.UpdateField(new DtsField("LastSignIn"), DateTime.Now);
                redirectURL = "Home.htm?user=" + user.ID;
            }
            session.CloseSession();
            return user != null;
        }
    }
}
