/*
 * Handles sign-in, sign-out and the JSON user-management calls. Login checks the posted username
 * and password against users not soft-deleted, stores the name and admin flag in session, and sets
 * an encrypted forms-authentication cookie whose user data is admin or user. The management
 * actions carry LoginFilter and share the controller's one context; create and edit refuse a
 * username already held by another user.
 */
using GateKeeper.Filters;
using GateKeeper.Models;
using GateKeeper.Utils;
using GateKeeper.ViewModels;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace GateKeeper.Controllers
{
    public class UserController : BaseController
    {
        /// <summary>
        /// Shared by the management actions and released in Dispose; Login opens its own
        /// short-lived context instead.
        /// </summary>
        GateKeeperContext db = new GateKeeperContext();

        public ActionResult Login()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Login(LoginViewModel model)
        {
            if (ModelState.IsValid)
            {
                using (GateKeeperContext context = new GateKeeperContext())
                {
                    // Both username and password must match, and soft-deleted accounts cannot sign
                    // in.
                    var user = context.Users.FirstOrDefault(X => X.Username == model.Username && X.Password == model.Password && X.IsDeleted == false);
                    if (user != null)
                    {
                        // Session values are set alongside the cookie; Logout clears both.
                        Session["Username"] = user.Username;
                        Session["IsAdmin"] = user.IsAdmin;

                        // A version 1 ticket issued now and expiring in 30 days, persistent when
                        // RememberMe is set, carrying the role string as user data.
                        var ticket = new FormsAuthenticationTicket(
                            1,
                            model.Username,
                            DateTime.Now,
                            DateTime.Now.AddDays(30),
                            model.RememberMe,
                            user.IsAdmin ? "admin" : "user"
                        );

                        string encryptedTicket = FormsAuthentication.Encrypt(ticket);
                        // With RememberMe off, DateTime.MinValue leaves the cookie without an
                        // expiry, so it lasts only for the browser session; with it on, the cookie
                        // lives until the ticket's 30-day expiration.
                        var authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, encryptedTicket)
                        {
                            HttpOnly = true,
                            Expires = model.RememberMe ? ticket.Expiration : DateTime.MinValue
                        };
                        Response.Cookies.Add(authCookie);

                        // GetRedirectUrl returns the ReturnUrl from the request when present,
                        // otherwise the configured default URL.
                        return Redirect(FormsAuthentication.GetRedirectUrl(model.Username, model.RememberMe));
                    }

                    // The same message covers a wrong username and a wrong password.
                    TempData["Mesaj"] = "invalid username or password";
                    return View();
                }
            }

            // Reached only when model validation failed.
            TempData["Mesaj"] = "Username and Password is required.";
            return View();
        }

        public ActionResult Logout()
        {
            Session.Abandon();
            FormsAuthentication.SignOut();
            return RedirectToAction("Login", "User");
        }

        [LoginFilter]
        public ActionResult Index()
        {
            return View();
        }

        [HttpGet]
        [LoginFilter]
        public ActionResult GetList()
        {
            try
            {
                // Lists every user, soft-deleted ones included, sorted by username.
                var userlist = db.Users.OrderBy(x => x.Username).ToList();
                return Json(userlist, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return Json(new { success = false, Error = ex.GetBaseException().Message });
            }
        }

        [LoginFilter]
        public ActionResult Edit(int? id)
        {
            // Returns the stored user as JSON, or success false when no user has that id.
            User dbItem = db.Users.Find(id); if (dbItem == null) { return Json(new { success = false, Error = "Userd not found." }, JsonRequestBehavior.AllowGet); }
            return Json(new { success = true, Item = dbItem }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [LoginFilter]
        public JsonResult Edit(User model)
        {

            if (ModelState.IsValid)
            {
                var dbItem = db.Users.Find(model.Id);

                if (dbItem == null)
                    return Json(new { success = false, error = "User not found." });

                // The check skips this user's own row, so keeping the same username passes.
                var aynisi = db.Users.FirstOrDefault(u => u.Username == model.Username && u.Id != model.Id);
                if (aynisi != null)
                {
                    return Json(new { success = false, error = "User already exists with another id." });
                }

                dbItem.Username = model.Username;
                // Password is overwritten with whatever was posted, so an edit must resend it to
                // keep the stored value.
                dbItem.Password = model.Password;
                dbItem.IsAdmin = model.IsAdmin;
                dbItem.IsDeleted = model.IsDeleted;
                dbItem.UpdatedDate = DateTime.Now;

                db.SaveChanges();
                return Json(new { success = true, error = "User updated successfully." });
            }
            else
            {
                // Each field name maps to its array of validation messages.
                var s = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                return Json(new { success = false, errors = s });
            }
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [LoginFilter]
        public JsonResult Create(User model)
        {

            if (ModelState.IsValid)
            {
                // Soft-deleted users are not excluded, so their usernames stay taken.
                var aynisi = db.Users.FirstOrDefault(u => u.Username == model.Username);
                if (aynisi != null)
                {
                    return Json(new { success = false, error = "User with this username already exists." });
                }

                DateTime now = DateTime.Now;
                // New users are always active; both timestamps share one DateTime.Now.
                var i = new User
                {
                    Username = model.Username,
                    Password = model.Password,
                    IsAdmin = model.IsAdmin,
                    CreatedDate = now,
                    UpdatedDate = now,
                    IsDeleted = false
                };

                db.Users.Add(i);
                db.SaveChanges();

                return Json(new { success = true, error = "User created successfully." });
            }
            else
            {
                var s = ModelState.ToDictionary(x => x.Key, x => x.Value.Errors.Select(y => y.ErrorMessage).ToArray());
                return Json(new { success = false, errors = s });
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
