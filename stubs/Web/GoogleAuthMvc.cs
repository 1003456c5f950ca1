// Stand-in for Google.Apis.Auth.Mvc (not served): the flow's metadata, the MVC authorization app and the
// OAuth callback controller. The OAuth work itself is the served Google.Apis.Auth's AuthorizationCodeWebApp
// and flow. Only the members the product calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Mvc;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Auth.OAuth2.Web;

namespace Google.Apis.Auth.Mvc
{
    public abstract class FlowMetadata
    {
        /// <summary>The path of the callback that Google returns to with the authorization code.</summary>
        public virtual string AuthCallback => "/AuthCallback/IndexAsync";
        public abstract IAuthorizationCodeFlow Flow { get; }
        public abstract string GetUserId(Controller controller);
    }

    /// <summary>Asks for consent with the callback of this site and comes back to the page being shown.</summary>
    public class AuthorizationCodeMvcApp : AuthorizationCodeWebApp
    {
        private readonly Controller _controller;
        private readonly FlowMetadata _flowData;

        public AuthorizationCodeMvcApp(Controller controller, FlowMetadata flowData)
            : base(flowData.Flow, new Uri(controller.Request.Url, flowData.AuthCallback).ToString(), controller.Request.Url.ToString())
        {
            _controller = controller;
            _flowData = flowData;
        }

        public Task<AuthResult> AuthorizeAsync(CancellationToken taskCancellationToken) =>
            AuthorizeAsync(_flowData.GetUserId(_controller), taskCancellationToken);
    }

    /// <summary>Trades the authorization code for a token, stores it, and goes back to the page that asked.</summary>
    public abstract class AuthCallbackController : Controller
    {
        protected abstract FlowMetadata FlowData { get; }

        public virtual async Task<ActionResult> IndexAsync(AuthorizationCodeResponseUrl authorizationCode, CancellationToken taskCancellationToken)
        {
            if (string.IsNullOrEmpty(authorizationCode.Code))
            {
                return new HttpStatusCodeResult(400, authorizationCode.Error);
            }
            string userId = FlowData.GetUserId(this);
            await FlowData.Flow.ExchangeCodeForTokenAsync(userId, authorizationCode.Code, Request.Url.GetLeftPart(UriPartial.Path), taskCancellationToken);
            return Redirect(await AuthWebUtility.ExtracRedirectFromState(FlowData.Flow.DataStore, userId, authorizationCode.State));
        }
    }
}
