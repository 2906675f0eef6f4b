/*
 * Renders a single page through ASP.NET MVC's default view lookup.
 */
using System.Web.Mvc;

namespace TrainingManager.Controllers.TrainingManager
{
    public class TrainingManagerController : Controller
    {
        public ActionResult Index()
        {
            // With no view name given, MVC renders the view named after this action.
            return View();
        }
    }
}
