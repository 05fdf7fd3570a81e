/*
 * Maps one route at start-up, so / opens Home/Index and the id segment may be left out.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Dorrabex.QMagic.WebTerminal
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }
}
