using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.Mvc;
using Google.Apis.Auth.OAuth2.Responses;
using GSuiteAPI;

namespace ServiceCensusCore.Controllers
{
    /// <summary>Where Google's consent comes back to with the authorization code.</summary>
    public class AuthCallbackController : Google.Apis.Auth.Mvc.AuthCallbackController
    {
        private readonly FlowMetadata _flowData = new GSuiteFlowMetadata();

        protected override FlowMetadata FlowData => _flowData;

        public override async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            ActionResult rv = await base.IndexAsync(authorizationCode, taskCancellationToken);

            // Back to the page that asked for consent, marked as a re-entry so that it keeps the new token.
            RedirectResult back = rv as RedirectResult;
            return back == null ? rv : Redirect(back.Url.Contains("?") ? back.Url.Replace("?", "?reent=1&") : back.Url + "?reent=1&");
        }
    }
}
