/*
 * Gives access to the signed-in web user: the name in the current HTTP context is looked up as a
 * User, and SetThreadPrincipal puts that name and the user's id, as a Sid claim, on the current
 * thread's principal with no roles.
 */
using System;
using System.Security.Claims;
using SYNEMEX.PDL.Users.Domain;

namespace TrainingManager.Utilities
{
    public class UserUtilities
    {
        public static User CurrentUser
        {
            get { return User.GetByUserName(System.Web.HttpContext.Current.User.Identity.Name); }
        }

        public static Guid? CurrentUserId
        {
            get { return CurrentUser.Id; }
        }

        public static void SetThreadPrincipal()
        {
            var claimsIdentity = new ClaimsIdentity(new System.Security.Principal.GenericIdentity(System.Web.HttpContext.Current.User.Identity.Name));
            claimsIdentity.AddClaim(new Claim(ClaimTypes.Sid, CurrentUserId.ToString()));

            var principal = new System.Security.Principal.GenericPrincipal(claimsIdentity, new string[] { });
            System.Threading.Thread.CurrentPrincipal = principal;
        }
    }
}
