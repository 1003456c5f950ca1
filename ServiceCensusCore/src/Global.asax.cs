/*
 * Maps URLs as controller/action/optional id; controller and action have no defaults, so both must
 * appear.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace ServiceCensusCore
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { id = UrlParameter.Optional });
        }
    }
}
