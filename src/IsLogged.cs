/*
 * An action filter that sets a redirect to Home/Index when the session has no MagicUser value,
 * which stops the marked action before it runs. The file also holds a request extension for the
 * caller's address.
 */
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Dorrabex.QMagic.WebTerminal
{
    // Oturumda kullanıcı yoksa giriş sayfasına gönderir.
    public class IsLoggedAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.Session["MagicUser"] == null)
            {
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary(new { controller = "Home", action = "Index" }));
            }
        }
    }

    public static class RequestExtensions
    {
        // İsteği yapanın adresi
        public static string GetIpAddress(this HttpRequestBase request)
        {
            return request.UserHostAddress;
        }
    }
}
