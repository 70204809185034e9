using System.Web.Mvc;

namespace GateKeeper.Filters
{
    /// <summary>
    /// Lets a request through only in a signed-in session (User/Login puts the user name in the session); others are
    /// sent to the login page, which brings them back after signing in.
    /// </summary>
    public class AuthFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.Session?["Username"] == null)
            {
                filterContext.Result = new RedirectToRouteResult(new System.Web.Routing.RouteValueDictionary
                {
                    { "controller", "User" },
                    { "action", "Login" },
                    { "ReturnUrl", filterContext.HttpContext.Request.RawUrl }
                });
                return;
            }
            base.OnActionExecuting(filterContext);
        }
    }
}
