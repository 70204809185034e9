using System.Net;
using System.Web.Mvc;

namespace GateKeeper.Filters
{
    /// <summary>
    /// Guards the user accounts: a session that has not signed in goes to the login page, and one whose user is not an
    /// admin (User/Login keeps IsAdmin in the session) is refused.
    /// </summary>
    public class LoginFilter : AuthFilter
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            if (filterContext.Result == null && !(filterContext.HttpContext.Session["IsAdmin"] as bool? ?? false))
            {
                filterContext.Result = new HttpStatusCodeResult((int)HttpStatusCode.Forbidden, "Only an admin may manage users.");
            }
        }
    }
}
