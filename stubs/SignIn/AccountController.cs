// Stand-in for the platform's sign-in service, which is not rebuilt here: a plain page at ~/Account/Login
// that signs in a user name found in aspnet_Users with the ASP.NET Forms authentication cookie.
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;

namespace TrainingManager.Stubs.SignIn
{
    [AllowAnonymous]
    public class AccountController : Controller
    {
        [HttpGet]
        public ActionResult Login(string returnUrl)
        {
            return LoginPage(returnUrl, null);
        }

        [HttpPost]
        public ActionResult Login(string userName, string returnUrl)
        {
            var name = FindUserName(userName);
            if (name == null)
                return LoginPage(returnUrl, "Unknown user name.");

            // Any user name stored in aspnet_Users signs in; this stub asks for no password and
            // checks none.
            FormsAuthentication.SetAuthCookie(name, false);
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return Redirect(returnUrl);
            return Redirect("~/");
        }

        public ActionResult Logout()
        {
            FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }

        /// <summary>The user name as stored, or null when no user has that name (compared case-insensitively).</summary>
        private static string FindUserName(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName)) return null;
            using (var connection = SqliteDatabase.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT UserName FROM aspnet_Users WHERE UserName = @name COLLATE NOCASE LIMIT 1";
                command.Parameters.AddWithValue("@name", userName.Trim());
                return command.ExecuteScalar() as string;
            }
        }

        private ContentResult LoginPage(string returnUrl, string message)
        {
            var html = "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Sign in</title></head><body>\n"
                + "<h1>Sign in</h1>\n"
                + (message == null ? "" : "<p class=\"error\">" + HttpUtility.HtmlEncode(message) + "</p>\n")
                + "<form method=\"post\" action=\"" + HttpUtility.HtmlAttributeEncode(Url.Action("Login")) + "\">\n"
                + "<input type=\"hidden\" name=\"returnUrl\" value=\"" + HttpUtility.HtmlAttributeEncode(returnUrl ?? "") + "\">\n"
                + "<label>User name <input type=\"text\" name=\"userName\" autofocus></label>\n"
                + "<button type=\"submit\">Sign in</button>\n"
                + "</form>\n</body></html>";
            return Content(html, "text/html");
        }
    }
}
