using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using TrainingManager.ScheduleHandlers;

namespace TrainingManager
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>Runs the expiry notifications soon after start, then once a day; kept alive here.</summary>
        private static Timer _expiryTimer;

        protected void Application_Start()
        {
            // Every page needs a signed-in user; the sign-in page itself allows anonymous users.
            GlobalFilters.Filters.Add(new System.Web.Mvc.AuthorizeAttribute());

            GlobalConfiguration.Configure(config => config.MapHttpAttributeRoutes());

            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            RouteTable.Routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "TrainingManager", action = "Index", id = UrlParameter.Optional });

            SYNEMEX.Library.Domain.IoC.RegisterDefaults();

            _expiryTimer = new Timer(_ => SendExpiryNotifications(), null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(24));
        }

        private static void SendExpiryNotifications()
        {
            try
            {
                // The timer's thread takes the site's culture (system.web/globalization), as requests do.
                var globalization = (GlobalizationSection)WebConfigurationManager.GetSection("system.web/globalization");
                Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo(globalization.Culture);
                new ScheduledExpirationHandler().SendExpiryNotifications();
            }
            catch (Exception e)
            {
                Trace.TraceError("Expiry notifications failed: " + e);
            }
        }
    }
}
