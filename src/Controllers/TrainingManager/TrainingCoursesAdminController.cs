/*
 * Serves the admin pages for training courses, their keywords and their expiry extension rules.
 * Course create and edit posts run Validate to add or drop ModelState entries, then rebuild the
 * view model through the base controller and save the course. After that they open a second
 * database context to write a maximum expiry value and unit into a separate extended course row.
 * Keyword actions page, edit, flag and delete keyword rows through a keywords context, while
 * extension actions return HTML fragments or JSON for client script. Outcome messages cross
 * redirects in TempData, and Index and Keywords copy the ones they display into ViewData.
 */
using SYNEMEX.PDL.Keywords.Dao;
using PagedList;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.ViewModels;
using TrainingManager.Utilities;
using SYNEMEX.Database.DAO.Components.Courses.Models;
using SYNEMEX.PDL.Keywords.Domain;
using Course = SYNEMEX.Courses.Domain.Course;
using ExpiryUnit = SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit;
using SelectListItem = System.Web.WebPages.Html.SelectListItem;

namespace TrainingManager.Controllers.TrainingManager
{
    /// <summary>
    /// Most actions first check a role and redirect to the site root when it is missing. Course
    /// actions use BR_AdminManageTrainingCoursesAccess and keyword actions use
    /// BR_AdminManageKeywordsAccess. GetExtensions and EditExtension have no such check.
    /// </summary>
    public class TrainingCoursesAdminController : BaseController
    {
        /// <summary>
        /// Metadata keys stored against an organisation; TrainingProvider is the key
        /// GetTrainingProviderStatus passes to MetaDataItem.GetByKeyForObject.
        /// </summary>
        public enum Keys
        {
            TrainingProvider,
            Corporate
        }

        // GET: TrainingCoursesAdmin
        public ActionResult Index(int? page, string sortOrder, string currentFilter, string searchCriteriaStatus, string searchCriteriaOrganisation,
                                    string searchCriteriaIncludeChildren, string searchCriteriaCategory, string searchCriteriaName, string layout = "", List<SelectListItem> trainingCourseCategories = null)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            // initialise list required for courses summary
            List<TrainingCoursesSearchViewModel> trainingCoursesSearchViewModels;

            // assign tempdata to viewdata if not null
            if (TempData["EditSuccess"] != null)
                ViewData["EditSuccess"] = TempData["EditSuccess"];
            // Actions that redirect here leave their outcome text in TempData, and it is moved
            // into ViewData so the view reads every message from one place on this request.
            if (TempData["DeleteSuccess"] != null)
                ViewData["DeleteSuccess"] = TempData["DeleteSuccess"];
            if (TempData["CreateSuccess"] != null)
                ViewData["CreateSuccess"] = TempData["CreateSuccess"];
            if (TempData["ActionNotes"] != null)
                ViewData["ActionNotes"] = TempData["ActionNotes"];
            if (TempData["MakeUnavailableSuccess"] != null)
                ViewData["MakeUnavailableSuccess"] = TempData["MakeUnavailableSuccess"];

            // Check for temp errors
            var keywordsError = TempData["KeywordsError"] as List<string>;
            // The as cast gives null when KeywordsError holds anything other than a list of
            // strings, so such a value is ignored. Each entry is followed by a newline, so the
            // entries "a" and "b" become "a", newline, "b", newline.
            if (keywordsError != null && keywordsError.Any())
            {
                var errors = keywordsError.Aggregate("", (current, keywordError) => current + $"{keywordError}{Environment.NewLine}");
                if (!string.IsNullOrEmpty(errors))
                    ViewData["KeywordsError"] = errors;
            }

            // set viewbag to required view state
            ViewBag.Message = "Manage Users";

            ViewBag.Layout = layout;

            ViewBag.CurrentSort = sortOrder;
            // Both sort parameters depend only on whether sortOrder is empty. With no sort they
            // become name_desc and organisation_desc; with any sort set both become empty, so the
            // next header click returns to the default order.
            ViewBag.NameSortParm = String.IsNullOrEmpty(sortOrder) ? "name_desc" : "";
            ViewBag.OrganisationSortParm = String.IsNullOrEmpty(sortOrder) ? "organisation_desc" : "";

            ViewData.Add("SearchCriteriaStatus", searchCriteriaStatus);
            // Only a case-insensitive "true" turns on child organisations. Null, empty or any
            // other text, such as "on", leaves the flag false.
            var searchOrgIncludeKids = false;
            if (string.IsNullOrEmpty(searchCriteriaIncludeChildren))
            {
                searchOrgIncludeKids = false;
            }
            else if (searchCriteriaIncludeChildren.Equals("true", StringComparison.OrdinalIgnoreCase))
            {
                searchOrgIncludeKids = true;
            }
            ViewData.Add("SearchCriteriaOrganisation", searchCriteriaOrganisation);
            ViewData.Add("SearchCriteriaIncludeChildren", searchOrgIncludeKids);
            ViewData.Add("SearchCriteriaCategory", searchCriteriaCategory);
            ViewData.Add("SearchCriteriaName", searchCriteriaName);

            // The logged-in user's organisation is passed with every posted criterion and the sort
            // order to GetCoursesSummaryData, which builds the result list.
            var organisationForSearch = GetOrganisation(GetCurrentLoggedInUser());
            trainingCoursesSearchViewModels = GetCoursesSummaryData(searchCriteriaOrganisation, searchOrgIncludeKids, organisationForSearch, searchCriteriaName, searchCriteriaCategory, searchCriteriaStatus, sortOrder);

            var user = GetCurrentLoggedInUser();
            var organisations = GetOrganisationsForUserAsSelectList(GetUsersOrganisation(user));

            // An empty result gets one placeholder model flagged IsDefaultModel that carries the
            // organisation list, so the view always has a first element to hang the shared lists
            // on. It also means the Any check below is always true.
            if (trainingCoursesSearchViewModels.Count == 0)
            {
                trainingCoursesSearchViewModels.Add(new TrainingCoursesSearchViewModel() { IsDefaultModel = true, OrganisationsForUser = organisations });
            }

            int pageToShow = page ?? 1;

            if (trainingCoursesSearchViewModels.Any())
            {
                // A null or empty category list passed in is reloaded from CategoryProvider. The
                // lists go only onto the first model and into ViewBag, and both hold the same list
                // instance.
                if (trainingCourseCategories == null)
                    trainingCourseCategories = CategoryProvider.GetTrainingCourseCategoriesAsSelectList();

                if (trainingCourseCategories != null && !trainingCourseCategories.Any())
                {
                    trainingCourseCategories = CategoryProvider.GetTrainingCourseCategoriesAsSelectList();
                }
                trainingCoursesSearchViewModels.FirstOrDefault().TrainingCourseCategory = trainingCourseCategories;
                ViewBag.TrainingCourseCategories = trainingCourseCategories;

                // Trims the Accredited or Other entry from the first model's category list
                // according to IsSystemAdmin. Because the list is shared,
                // ViewBag.TrainingCourseCategories loses the same entry.
                trainingCoursesSearchViewModels[0] = OrganiseTrainingCourseCategories(trainingCoursesSearchViewModels.FirstOrDefault(), "Accredited", "Other");
            }

            ViewBag.CanManageKeywords = User.IsInRole("BR_AdminManageKeywordsAccess");

            // Ten courses per page, and page defaults to 1 when absent. A non-empty layout is
            // passed to View as the master page name.
            return !string.IsNullOrEmpty(layout) ? View("Index", layout, trainingCoursesSearchViewModels.ToPagedList(pageToShow, 10)) : View("Index", trainingCoursesSearchViewModels.ToPagedList(pageToShow, 10));
        }

        // GET: TrainingCoursesAdmin/Details/5
        public ActionResult Details(int id)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            return View();
        }

        /// <summary>
        /// Returns true only when the organisation's first TrainingProvider metadata item holds
        /// text that bool.TryParse reads as true. A null organisation, null or empty metadata, or
        /// text bool.TryParse rejects all give false. For example "True" returns true, while "1" or
        /// "yes" returns false.
        /// </summary>
        public static bool GetTrainingProviderStatus(Organisation organisation)
        {
            if (organisation == null)
            {
                return false;
            }

            var metaDatas = MetaDataItem.GetByKeyForObject(organisation, Keys.TrainingProvider);
            if (metaDatas == null)
            {
                return false;
            }

            var metaData = metaDatas.FirstOrDefault();
            if (metaData == null)
            {
                return false;
            }

            bool result;
            if (bool.TryParse(metaData.Value, out result))
            {
                return result;
            }
            return false;
        }

        // GET: TrainingCoursesAdmin/Create
        public ActionResult Create()
        {
            #region Permission Check

            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");

            #endregion Permission Check

            // The training-provider flag comes from the user's own organisation, and the two
            // ViewBag switches come from the organisation the built view model reports.
            var user = GetCurrentLoggedInUser();
            var organisation = GetUsersOrganisation(user);

            ViewData["isTrainingProvider"] = GetTrainingProviderStatus(organisation);

            // initialise the view model as its the data driven view
            var viewModel = base.GetTrainingCourseViewModel(organisation, null);


            ViewBag.OrgApiUpdateEnabled = GetAllowUpdateForOrganisation(viewModel.UsersOrganisation);
            ViewBag.AllowValidityPeriods = GetAllowValidityPeriods(viewModel.UsersOrganisation);

            // set a client side flag and initial value for the drop down list
            viewModel.LinkedOrganisation = viewModel.UsersOrganisation;

            // New courses start with the expiry limit on, matching the default that Edit applies
            // when a stored flag is null.
            viewModel.ExpiryLimitEnabled = true;

            viewModel.OrganisationsForUser = GetOrganisationsForUserAsSelectList(viewModel.UsersOrganisation);

            // organise the course categories for the drop down
            viewModel = OrganiseTrainingCourseCategories(viewModel, "Accredited", "Other");

            // A CreateWarning placed in TempData by an earlier request is shown once on this form.
            object createWarning = TempData["CreateWarning"];
            if (createWarning != null)
                ViewData["CreateWarning"] = createWarning;

            // return the data driven UI
            return View(viewModel);
        }

        // POST: TrainingCoursesAdmin/Create
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(TrainingCourseViewModel viewModel)
        {
            #region Permission Check

            // When User is null the role check is skipped and the action carries on.
            if (User != null && !User.IsInRole("BR_AdminManageTrainingCoursesAccess")) return Redirect("~/");

            #endregion Permission Check

            // Validation runs on the posted model before the base controller rebuilds it. It
            // checks the expiry value, name and status, then removes the drop-down and
            // ChangeComment entries from ModelState.
            Validate(viewModel);

            // reconstruct the view model as this is posting back
            viewModel = base.GetTrainingCourseViewModel(null, null, "", "", "", viewModel);

            // if the view data is invalid
            if (!ModelState.IsValid)
            {
                // On failure the form is shown again instead of redirecting, so the ViewBag flags
                // and the provider flag must be set again. Only the first error of each ModelState
                // entry is kept, and each gets a ", " prefix, so errors A and B read "There was a
                // problem creating the course: , A, B".
                ViewBag.OrgApiUpdateEnabled = GetAllowUpdateForOrganisation(viewModel.UsersOrganisation);
                ViewBag.AllowValidityPeriods = GetAllowValidityPeriods(viewModel.UsersOrganisation);
                ViewData["isTrainingProvider"] = GetTrainingProviderStatus(viewModel.LinkedOrganisation);
                // gather the errors
                var errors = from pair in ModelState
                             select pair.Value.Errors;

                // aggregate the error messages
                var aggregatedErrors = errors.Select(modelStateError => modelStateError.FirstOrDefault()).Where(error => error != null).Aggregate("", (current, error) => current + $", {error.ErrorMessage}");

                // show the aggregated errors
                ViewBag.CreateError = "There was a problem creating the course: " + aggregatedErrors;

                // set client side persistence flag and associated value for drop down list
                viewModel.LinkedOrganisation = viewModel.UsersOrganisation;
                // Select lists are not posted back, so the organisation list is rebuilt from the
                // user's organisation before the form is shown again.
                viewModel.OrganisationsForUser = GetOrganisationsForUserAsSelectList(viewModel.UsersOrganisation);

                // organise the course categories for the drop down
                viewModel = OrganiseTrainingCourseCategories(viewModel, "Accredited", "Other");

                // return the data driven UI
                return View(viewModel);
            }

            // The base controller saves the course. Its maximum expiry fields live in a separate
            // extended row keyed by CourseId, and they are written afterwards in their own
            // context.
            var course = SaveTrainingCourse(viewModel);

            // write max expiry into CourseExtended
            using (var ctx = new SYNEMEXContext())
            {
                // Nothing is written when no extended row matches the saved course's id.
                var extendedCourse = ctx.Courses.FirstOrDefault(a => a.CourseId == course.Id);

                if (extendedCourse != null)
                {
                    // A value that does not parse as an integer leaves the stored MaxExpiryValue
                    // unchanged. For example "12" stores 12, while "" or "abc" keeps whatever was
                    // there.
                    int maxExpiryValue;
                    if (Int32.TryParse(viewModel.MaxExpiryValue, out maxExpiryValue))
                    {
                        extendedCourse.MaxExpiryValue = maxExpiryValue;
                    }

                    // Units are stored as text codes: Day becomes "0", Month "1" and Year "2", and
                    // Edit GET maps them back. A unit posted without a value, or unit text outside
                    // those three, leaves the stored unit unchanged.
                    if (!String.IsNullOrEmpty(viewModel.SelectedTrainingCourseMaxExpiryUnit) &&
                        !string.IsNullOrEmpty(viewModel.MaxExpiryValue))
                    {
                        if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Day")
                        {
                            extendedCourse.MaxExpiryUnit = "0";
                        }
                        else if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Month")
                        {
                            extendedCourse.MaxExpiryUnit = "1";
                        }
                        else if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Year")
                        {
                            extendedCourse.MaxExpiryUnit = "2";
                        }
                    }

                    // An empty unit clears the stored unit even when a value is still saved, so
                    // posting 12 with no unit stores 12 with a null unit.
                    if (string.IsNullOrEmpty(viewModel.SelectedTrainingCourseMaxExpiryUnit))
                    {
                        extendedCourse.MaxExpiryUnit = null;
                    }

                    ctx.SaveChanges();
                }
            }

            // The message survives the redirect in TempData, and Index copies CreateSuccess into
            // ViewData for display.
            if (course != null)
                TempData["CreateSuccess"] = string.Format("The course: {0}, was successfully created", course.Title);
            else
                TempData["CreateError"] = "There was a problem creating the course";

            return RedirectToAction("Index");
        }

        // GET: TrainingCoursesAdmin/Edit/5
        public ActionResult Edit(Guid id)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            var user = GetCurrentLoggedInUser();
            // An id with no course skips the whole form setup and falls through to the redirect at
            // the end.
            var course = Course.GetById(id);

            if (course != null)
            {
                // get the view model
                var viewModel = GetTrainingCourseViewModel(null, course);

                // The owning organisation and category come from TrainingCoursesProvider. When
                // either is null, the matching selection keeps whatever GetTrainingCourseViewModel
                // set, and isTrainingProvider is not put in ViewData.
                var organisation = TrainingCoursesProvider.GetCourseOrganisation(course);

                // TP is always false on this GET, while the invalid Edit post sets it from
                // GetTrainingProviderStatus.
                ViewBag.TP = false;
                ViewBag.OrgApiUpdateEnabled = GetAllowUpdateForOrganisation(viewModel.UsersOrganisation);
                ViewBag.AllowValidityPeriods = GetAllowValidityPeriods(viewModel.UsersOrganisation);

                if (organisation != null)
                {
                    viewModel.SelectedOrganisation = organisation.Id.Value;
                    viewModel.LinkedOrganisation = organisation;

                    ViewData["isTrainingProvider"] = GetTrainingProviderStatus(organisation);
                }

                var category = TrainingCoursesProvider.GetCourseCategory(course);

                if (category != null)
                {
                    viewModel.SelectedTrainingCourseCategory = category.Id.Value;
                }

                // Only positive expiry values are copied into the form. Zero or null leaves
                // ExpiryValue as the view model builder set it.
                if (course.ExpiryPeriodValue > 0 && course.ExpiryPeriodValue != null)
                {
                    viewModel.ExpiryValue = course.ExpiryPeriodValue.ToString();
                }

                if (course.ExpiryPeriodUnit != null)
                {
                    viewModel.SelectedTrainingCourseExpiryUnit = course.ExpiryPeriodUnit.ToString();
                }

                // load data for the course built in metadata

                // group, sub group and corporate training
                viewModel.GroupName = course.GroupName;
                // Null stored flags fall back to defaults: API updates off, and the expiry limit
                // on as in Create.
                viewModel.ApiUpdateEnabled = course.AllowApiUpdate ?? false;
                viewModel.ExpiryLimitEnabled = course.ExpiryLimit ?? true;
                viewModel.SubGroupName = course.SubGroupName;

                // organise the course categories for the drop down
                viewModel.OrganisationsForUser = this.GetOrganisationsForUserAsSelectList(this.GetUsersOrganisation(user));
                viewModel = OrganiseTrainingCourseCategories(viewModel, "Accredited", "Other");

                // Live courses cannot be archived, and every other status can.
                if (course.Status == CourseStatus.Live)
                {
                    viewModel.IsArchivable = false;
                }
                else
                {
                    viewModel.IsArchivable = true;
                }

                viewModel.SelectedStatus = course.Status.ToString();

                viewModel.ExposeToExternal = GetExposure(id);

                viewModel.Code = course.Code;

                // Both settings flags go to the view, and the Edit post checks
                // AllowUpdateTrainingRecordExpiryDates again before it calls the expiry update
                // API.
                ViewBag.AllowUpdateTrainingRecordExpiryDates = AllowUpdateTrainingRecordExpiryDates;
                ViewBag.AuditingCourseCommentEnabled = AuditingCourseCommentEnabled;

                // max expiry select
                using (var ctx = new SYNEMEXContext())
                {
                    // Reverses the mapping the posts use: "0" gives Day, "1" Month and "2" Year.
                    // Any other stored text, including null, leaves the unit unselected, while a
                    // stored value is still shown.
                    var extendedCourse = ctx.Courses.FirstOrDefault(a => a.CourseId == course.Id);

                    if (extendedCourse != null)
                    {
                        if (extendedCourse.MaxExpiryValue != null)
                        {
                            viewModel.MaxExpiryValue = extendedCourse.MaxExpiryValue.ToString();
                        }

                        if (extendedCourse.MaxExpiryUnit == "0")
                        {
                            viewModel.SelectedTrainingCourseMaxExpiryUnit = "Day";
                        }

                        if (extendedCourse.MaxExpiryUnit == "1")
                        {
                            viewModel.SelectedTrainingCourseMaxExpiryUnit = "Month";
                        }

                        if (extendedCourse.MaxExpiryUnit == "2")
                        {
                            viewModel.SelectedTrainingCourseMaxExpiryUnit = "Year";
                        }
                    }
                }

                return View("Edit", viewModel);
            }

            ViewBag.UserNotFound = "The selected course could not be edited.";

            return RedirectToAction("Index", "TrainingCoursesAdmin");
        }

        // POST: TrainingCoursesAdmin/Edit/5
        [HttpPost]
        public ActionResult Edit(TrainingCourseViewModel viewModel)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            // As in Create, validation runs on the posted values before GetTrainingCourseViewModel
            // rebuilds the model from them.
            Validate(viewModel);

            viewModel = GetTrainingCourseViewModel(viewModel);

            if (!ModelState.IsValid)
            {
                // Unlike the invalid Create, this redisplay takes its flags from
                // LinkedOrganisation and sets ViewBag.TP instead of ViewData isTrainingProvider.
                ViewBag.OrgApiUpdateEnabled = GetAllowUpdateForOrganisation(viewModel.LinkedOrganisation);
                ViewBag.AllowValidityPeriods = GetAllowValidityPeriods(viewModel.LinkedOrganisation);
                ViewBag.TP = GetTrainingProviderStatus(viewModel.LinkedOrganisation);
                return View(viewModel);
            }

            // A missing Id is looked up as Guid.Empty. When no course comes back, nothing is saved
            // and the action redirects without any message.
            var course = Course.GetById(viewModel.Id ?? Guid.Empty);

            if (course != null)
            {
                // Runs before SaveTrainingCourse so the save takes place under the principal
                // UserUtilities sets on the thread.
                UserUtilities.SetThreadPrincipal();

                course = SaveTrainingCourse(viewModel, course);

                // save max expiry into CourseExtended
                using (var ctx = new SYNEMEXContext())
                {
                    // Same maximum expiry mapping as Create: unparsable values keep the stored
                    // number, Day, Month and Year become "0", "1" and "2", and an empty unit
                    // clears the unit.
                    var extendedCourse = ctx.Courses.FirstOrDefault(a => a.CourseId == course.Id);

                    if (extendedCourse != null)
                    {
                        int maxExpiryValue;
                        if (Int32.TryParse(viewModel.MaxExpiryValue, out maxExpiryValue))
                        {
                            extendedCourse.MaxExpiryValue = maxExpiryValue;
                        }

                        if (!String.IsNullOrEmpty(viewModel.SelectedTrainingCourseMaxExpiryUnit) &&
                            !string.IsNullOrEmpty(viewModel.MaxExpiryValue))
                        {
                            if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Day")
                            {
                                extendedCourse.MaxExpiryUnit = "0";
                            }
                            else if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Month")
                            {
                                extendedCourse.MaxExpiryUnit = "1";
                            }
                            else if (viewModel.SelectedTrainingCourseMaxExpiryUnit == "Year")
                            {
                                extendedCourse.MaxExpiryUnit = "2";
                            }
                        }

                        if (string.IsNullOrEmpty(viewModel.SelectedTrainingCourseMaxExpiryUnit))
                        {
                            extendedCourse.MaxExpiryUnit = null;
                        }

                        ctx.SaveChanges();
                    }
                }

                // The results of the optional expiry updates below are appended to this message
                // before Index shows it.
                TempData["EditSuccess"] = string.Format("The course: {0}, was successfully updated", course.Title);

                // update training records expiry dates api
                if (AllowUpdateTrainingRecordExpiryDates && viewModel.UpdateTrainingRecords)
                {
                    try
                    {
                        var task = UpdateTrainingRecordExpiryDates(viewModel.SelectedOrganisation, course.Id.GetValueOrDefault(), viewModel.OverrideManualTrainingRecords);
                        // Double quotes are stripped from the body, so a JSON string response such
                        // as "\"Done\"" is appended as Done.
                        var result = task != null ? task.Result.Replace("\"", "") : "Training records were not updated due to an internal error";
                        TempData["EditSuccess"] += $"- {Environment.NewLine}{result}";
                    }
                    catch (Exception e)
                    {
                        TempData["EditSuccess"] += $", but there was a problem updating associated training record expiry dates: {e.Message}";
                    }
                }

                if (viewModel.MaxUpdateTrainingRecords)
                {
                    try
                    {
                        var task = UpdateTrainingRecordExpiryDatesMax(viewModel.SelectedOrganisation, course.Id.GetValueOrDefault(), viewModel.MaxOverrideManualTrainingRecords);
                        var result = task != null ? task.Result.Replace("\"", "") : "Training records were not updated due to an internal error";
                        TempData["EditSuccess"] += $"- {Environment.NewLine}{result}";
                    }
                    catch (Exception e)
                    {
                        TempData["EditSuccess"] += $", but there was a problem updating associated training record expiry dates: {e.Message}";
                    }
                }
            }

            return RedirectToAction("Index");
        }

        /// <summary>
        /// Builds the address from SystemUrl and the configured controller and method names, for
        /// example {SystemUrl}{controller}/{organisationId}/{method}/{courseId}, with
        /// /ManualOverride added when exludeOverride is true. It then sends a GET and waits for the
        /// body. The task it returns is already complete, so a caller reading Result does not wait
        /// again.
        /// </summary>
        private Task<string> UpdateTrainingRecordExpiryDates(Guid organisationId, Guid courseId, bool exludeOverride = false)
        {
            var url = $"{SystemUrl}{TrainingRecordUpdateExpiryApiController}/{organisationId}/{TrainingRecordUpdateExpiryApiMethod}/{courseId}";
            if (exludeOverride)
            {
                url = $"{SystemUrl}{TrainingRecordUpdateExpiryApiController}/{organisationId}/{TrainingRecordUpdateExpiryApiMethod}/{courseId}/ManualOverride";
            }

            // The client and the response are disposed when the method returns, which happens only
            // after the body has been read into a string.
            using var httpClient = new HttpClient();

            using var response = httpClient.GetAsync(url).Result;
            return Task.FromResult(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Same request as UpdateTrainingRecordExpiryDates, except that a Max segment follows the
        /// controller name: {SystemUrl}{controller}/Max/{organisationId}/{method}/{courseId}, with
        /// /ManualOverride added when exludeOverride is true.
        /// </summary>
        private Task<string> UpdateTrainingRecordExpiryDatesMax(Guid organisationId, Guid courseId, bool exludeOverride = false)
        {
            var url = $"{SystemUrl}{TrainingRecordUpdateExpiryApiController}/Max/{organisationId}/{TrainingRecordUpdateExpiryApiMethod}/{courseId}";
            if (exludeOverride)
            {
                url = $"{SystemUrl}{TrainingRecordUpdateExpiryApiController}/Max/{organisationId}/{TrainingRecordUpdateExpiryApiMethod}/{courseId}/ManualOverride";
            }

            using var httpClient = new HttpClient();

            using var response = httpClient.GetAsync(url).Result;
            return Task.FromResult(response.Content.ReadAsStringAsync().Result);
        }

        // GET: TrainingCoursesAdmin/Delete/5
        public ActionResult Delete(Guid id)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            // The base controller deletes the course and returns it, or null. The result is then
            // unlinked from its master course.
            var course = DeleteTrainingCourse(id);

            CoursesProvider.DeleteCourseFromMasterCourse(course);

            // Both outcomes use the DeleteSuccess key, so Index shows the failure text in the same
            // place as a success.
            if (course == null)
                TempData["DeleteSuccess"] = "Unable to complete the course delete";
            else
                TempData["DeleteSuccess"] = string.Format("The course: {0}, was successfully deleted", course.Title);

            return RedirectToAction("Index");
        }

        // POST: TrainingCoursesAdmin/Delete/5
        [HttpPost]
        public ActionResult Delete(Guid id, TrainingCourseViewModel viewModel)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            return View();
        }

        /// <summary>
        /// Copies the id, name, description and both master course selections from an edit model
        /// into a search model, creating the search model when none is given. It also fills the
        /// category, master course and descriptor lists. A null edit model returns the search model
        /// without any of these set.
        /// </summary>
        public TrainingCoursesSearchViewModel MapDataToSearchViewModel(TrainingCourseViewModel viewModel, TrainingCoursesSearchViewModel searchViewModel, Course course)
        {
            if (searchViewModel == null)
                searchViewModel = new TrainingCoursesSearchViewModel();

            if (viewModel == null)
                return searchViewModel;

            searchViewModel.TrainingCourseCategorySelectList = CategoryProvider.GetTrainingCourseCategoriesAsSelectList();
            searchViewModel.TrainingCourseCategories = CategoryProvider.GetTrainingCourseCategories();

            // set the master course select lists
            searchViewModel.MasterNsaApprovedTrainingCourses = MasterNsaApprovedCoursesSelectList;
            searchViewModel.MasterQualificationTrainingCourses = MasterQualificationCoursesSelectList;

            // set the special category text descriptors
            searchViewModel.NsaApprovedCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.National_Governing_Body_NGB_Approved_Course];
            searchViewModel.QualificationCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Professional_Registration_Qualification_Course];
            searchViewModel.OtherCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Other_Course];

            if (viewModel.Id != null)
            {
                searchViewModel.Id = viewModel.Id.GetValueOrDefault();
            }

            // set the defaults here
            searchViewModel.Name = viewModel.Name;
            searchViewModel.Description = viewModel.Description;
            searchViewModel.SelectedNsaMasterCourse = viewModel.SelectedNsaMasterCourse;
            searchViewModel.SelectedQualificationMasterCourse = viewModel.SelectedQualificationMasterCourse;

            return searchViewModel;
        }

        /// <summary>
        /// Lists keywords a page at a time, ordered by text. A non-empty searchTerm keeps keywords
        /// that contain it, ignoring case because both sides are lowered, so "Fire" matches
        /// "firearms".
        /// </summary>
        public ActionResult Keywords(string searchTerm = "", int page = 1, int pageSize = 10)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            IPagedList<Keywords> keywordsPage;

            // ToPagedList runs the count and page queries at once, so the page is fully loaded
            // before the context is disposed.
            using (var ctx = new KeywordsContext())
            {
                if (!string.IsNullOrEmpty(searchTerm))
                    keywordsPage = ctx.Keywords.Where(keywords => keywords.Keyword.ToLower().Contains(searchTerm.ToLower()))
                                          .OrderBy(keywords => keywords.Keyword)
                                          .ToPagedList(page, pageSize);
                else
                    keywordsPage = ctx.Keywords
                                    .OrderBy(keywords => keywords.Keyword)
                                    .ToPagedList(page, pageSize);
            }

            // Only DeleteSuccess and DeleteError are shown on this page, and ToggleMasterKeyword
            // also reports its result through DeleteSuccess.
            ViewData["DeleteSuccess"] = TempData["DeleteSuccess"];
            ViewData["DeleteError"] = TempData["DeleteError"];
            ViewBag.ProvidersCanAddCourses = ProvidersCanAddCourses;

            var viewModel = new KeywordsListViewModel
            {
                Keywords = keywordsPage,
                SearchTerm = searchTerm,
                PageNum = page,
                PageSize = pageSize
            };

            return View(viewModel);
        }

        /// <summary>
        /// Sets Protected to the posted value instead of flipping it, so posting twice leaves the
        /// same state, and an unknown id changes nothing. The search term and paging are passed
        /// back so the list reopens where the user was.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ToggleKeywordAdminOnly(Guid id, bool adminOnly, string searchTerm = "", int page = 1, int pageSize = 10)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            using (var ctx = new KeywordsContext())
            {
                var keyword = ctx.GetKeywordsById(id);
                if (keyword != null)
                {
                    keyword.Protected = adminOnly;
                    ctx.SaveChanges();

                    TempData["UpdateSuccess"] = keyword.Protected ? "Keyword set to admin only" : "Keyword set as available to all";
                }
            }

            return RedirectToAction("Keywords", new { searchTerm = searchTerm, page = page, pageSize = pageSize });
        }

        /// <summary>
        /// Unlike the admin-only toggle, this inverts the current Master value, so each post
        /// switches it. First needs a keyword with this id to exist.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult ToggleMasterKeyword(Guid id, string searchTerm = "", int page = 1, int pageSize = 10)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            using (var ctx = new KeywordsContext())
            {
                var keyword = ctx.Keywords.First(k => k.Id == id);
                keyword.Master = !keyword.Master;
                ctx.SaveChanges();

                TempData["DeleteSuccess"] = keyword.Master ? "Keyword added to wheel" : "Keyword removed from wheel";
            }

            return RedirectToAction("Keywords", new { searchTerm = searchTerm, page = page, pageSize = pageSize });
        }

        /// <summary>
        /// Shows the keyword form, or returns to the list with EditError when no keyword has this
        /// id.
        /// </summary>
        public ActionResult EditKeyword(Guid id)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            using (var ctx = new KeywordsContext())
            {
                var keyword = ctx.GetKeywordsById(id);

                if (keyword != null)
                    return View(keyword);

                TempData["EditError"] = "That keyword doesn't exist";
                return RedirectToAction("Keywords");
            }
        }

        /// <summary>
        /// Attaching the posted keyword with state Modified makes Entity Framework update every
        /// mapped column from the posted object, not only the ones that changed. Any exception from
        /// the save is caught and reported through EditError.
        /// </summary>
        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult EditKeyword(Keywords keywords)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            try
            {
                using (var ctx = new KeywordsContext())
                {
                    ctx.Entry(keywords).State = EntityState.Modified;
                    ctx.SaveChanges();
                }
            }
            catch (Exception exception)
            {
                TempData["EditError"] = $"Keyword was not edited: {exception.Message}";
                return RedirectToAction("Keywords");
            }

            TempData["EditSuccess"] = "Keyword successfully edited";
            return RedirectToAction("Keywords");
        }

        /// <summary>
        /// Removes the keyword's link rows and then the keyword through the same context. Any
        /// exception is turned into a DeleteError message.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteKeyword(Guid id)
        {
            #region Permission Checks

            if (!User.IsInRole("BR_AdminManageKeywordsAccess"))
                return Redirect("~/");

            #endregion Permission Checks

            try
            {
                using (var ctx = new KeywordsContext())
                {
                    // Link rows that reference the keyword are removed first, so no link is left
                    // pointing at the deleted keyword.
                    var links = ctx.KeyWordLinkObject.Where(l => l.KeyWordId == id).ToList();
                    ctx.KeyWordLinkObject.RemoveRange(links);

                    var keyword = ctx.Keywords.First(k => k.Id == id);
                    if (keyword == null)
                        throw new Exception("Keyword does not exist");

                    ctx.DeleteKeyword(keyword);
                }
            }
            catch (Exception ex)
            {
                TempData["DeleteError"] = ex.Message;
                return RedirectToAction("Keywords");
            }

            TempData["DeleteSuccess"] = "Keyword successfully deleted";

            return RedirectToAction("Keywords");
        }

        //Organise training course categories for training course view model
        private TrainingCourseViewModel OrganiseTrainingCourseCategories(TrainingCourseViewModel viewModel, string approvedShortCode, string otherShortCode)
        {

            // retrieve the approved course select list item
            var nsaApprovedCategory = CategoryProvider.GetCategoryByShortCode(approvedShortCode);
            // Every call in this controller passes "Accredited" and "Other" as the two short
            // codes.
            var otherCategory = CategoryProvider.GetCategoryByShortCode(otherShortCode);

            var categories = viewModel.TrainingCourseCategorySelectList;
            SelectListItem nsaApprovedCategoryItem = null;
            SelectListItem otherCategoryItem = null;

            // Each item's Value is parsed with new Guid, so an item whose Value is not Guid text
            // throws FormatException during Find.
            if (categories != null)
            {
                if (nsaApprovedCategory != null)
                    nsaApprovedCategoryItem = categories.Find(item => nsaApprovedCategory.Id.Equals(new Guid(item.Value)));

                if (otherCategory != null)
                    otherCategoryItem = categories.Find(item => otherCategory.Id.Equals(new Guid(item.Value)));
            }

            // System admins lose the Other entry and everyone else loses the Accredited entry.
            // When the chosen entry was not found, the list is left as it is.
            SelectListItem itemToRemove = otherCategoryItem;
            if (!viewModel.IsSystemAdmin)
            {
                itemToRemove = nsaApprovedCategoryItem;
            }

            if (itemToRemove != null)
                viewModel.TrainingCourseCategorySelectList.Remove(itemToRemove);

            return viewModel;
        }

        /// <summary>
        /// Same trimming as the edit overload, applied to the search model's TrainingCourseCategory
        /// list. Index puts that same list in ViewBag, so the removal shows there too.
        /// </summary>
        private TrainingCoursesSearchViewModel OrganiseTrainingCourseCategories(TrainingCoursesSearchViewModel viewModel, string approvedShortCode, string otherShortCode)
        {
            // retrieve the approved course select list item
            var nsaApprovedCategory = CategoryProvider.GetCategoryByShortCode(approvedShortCode);
            var otherCategory = CategoryProvider.GetCategoryByShortCode(otherShortCode);

            var categories = viewModel.TrainingCourseCategory;
            SelectListItem nsaApprovedCategoryItem = null;
            SelectListItem otherCategoryItem = null;

            if (categories != null)
            {
                if (nsaApprovedCategory != null)
                    nsaApprovedCategoryItem = categories.Find(item => nsaApprovedCategory.Id.Equals(new Guid(item.Value)));

                if (otherCategory != null)
                    otherCategoryItem = categories.Find(item => otherCategory.Id.Equals(new Guid(item.Value)));
            }

            SelectListItem itemToRemove = otherCategoryItem;
            if (!viewModel.IsSystemAdmin)
            {
                itemToRemove = nsaApprovedCategoryItem;
            }
            if (itemToRemove != null)
                viewModel.TrainingCourseCategory.Remove(itemToRemove);

            return viewModel;
        }

        /// <summary>
        /// Runs the three field checks first, then removes the two master course drop-downs and
        /// ChangeComment from ModelState. Because the removal comes last, any error on those keys,
        /// added by binding or by the checks, is cleared and never blocks a save.
        /// </summary>
        private void Validate(TrainingCourseViewModel viewModel)
        {
            ValidateExpiryPeriod(viewModel);
            ValidateName(viewModel);
            ValidateStatus(viewModel);

            // must remove the drop down validation for re-population of model
            ModelState.Remove("SelectedNsaMasterCourse");
            ModelState.Remove("SelectedQualificationMasterCourse");

            // for reasons unknown, model is invalid here
            ModelState.Remove("ChangeComment");
        }

        /// <summary>
        /// Adds an error only for a negative whole number, so -1 fails and 0 passes. Blank text is
        /// skipped, and text Convert.ToInt32 cannot read, such as "abc" or "99999999999", adds no
        /// error here because the exception is swallowed.
        /// </summary>
        private void ValidateExpiryPeriod(TrainingCourseViewModel viewModel)
        {
            if (!string.IsNullOrWhiteSpace(viewModel.ExpiryValue))
            {
                try
                {
                    var expiryValue = Convert.ToInt32(viewModel.ExpiryValue);
                    if (expiryValue < 0)
                    {
                        ModelState.AddModelError("ExpiryValue", "* 0 is the minimum value");
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Duplicate names are checked only for courses in the Other category, by comparing the
        /// selected organisation's course titles with the posted name. Any other category removes
        /// the Name entry from ModelState, which drops binding errors on Name. An empty category,
        /// or no Other category found, returns without touching ModelState.
        /// </summary>
        private void ValidateName(TrainingCourseViewModel viewModel)
        {
            // special case: where the course is in the others category, we should check for duplicate names
            var courseCategory = viewModel.SelectedTrainingCourseCategory;
            var otherCategory = CategoryProvider.GetCategoryByShortCode("Other");

            // if the course category is empty, we should just bypass checks
            if (courseCategory == Guid.Empty || otherCategory == null) return;

            if (courseCategory.Equals(otherCategory.Id))
            {
                var organisation = new Organisation();
                var organisations = new List<Organisation>();
                var courses = new List<Course>();

                // An exception from Organisation.GetById is swallowed and leaves the organisation
                // list empty, which skips the duplicate search.
                try
                {
                    organisation = Organisation.GetById(viewModel.SelectedOrganisation);

                    if (organisation != null)
                        organisations.Add(organisation);

                }
                catch (Exception)
                {
                    organisation = null;
                }

                if (organisations.Count > 0)
                    courses = TrainingCoursesProvider.GetCoursesForOrganisation(organisations);

                if (courses.Count > 0)
                {
                    // Only spaces are trimmed and the comparison is case-sensitive, so " Safety "
                    // matches "Safety" but "safety" does not. A null name never matches, and only
                    // the first matching title is examined.
                    var course = courses.Find(x =>
                    {
                        var title = x.Title.Trim(' ');
                        return title.Equals(viewModel.Name != null ? viewModel.Name.Trim(' ') : viewModel.Name);
                    });

                    if (course != null)
                    {
                        // if the hidden field id tag for the view model is populated,
                        // then its an edit and we just need to check its not the same course
                        if (viewModel.Id != null)
                        {
                            // On edit, the match counts as a duplicate only when it is a different
                            // course or has no id. On create, any match counts as a duplicate.
                            if ((course.Id == null) || (viewModel.Id != null && course.Id != viewModel.Id))
                            {
                                ModelState.AddModelError("Name", "* Course already exists");
                                return;
                            }
                        }
                        else
                        {
                            ModelState.AddModelError("Name", "* Course already exists");
                            return;
                        }
                    }
                }
            }
            else
            {
                // remove the training course name from the modelstate if the special case doesnt apply
                ModelState.Remove("Name");
            }
        }

        /// <summary>
        /// A status is required only when Id is set; a model with no Id never gets this error.
        /// </summary>
        private void ValidateStatus(TrainingCourseViewModel viewModel)
        {
            // only relevant for an edit
            if ((viewModel.Id != null) && string.IsNullOrWhiteSpace(viewModel.SelectedStatus))
            {
                ModelState.AddModelError("SelectedStatus", "* Required");
            }
        }

        #region Extensions

        /// <summary>
        /// Returns an HTML table fragment listing the course's extension rules that pass
        /// HideDeleted, ordered by reason, for client script to insert. With no rules the fragment
        /// holds one "No results found" row. Only the reason is HTML-encoded, and the other cells
        /// come from enum, number and Guid fields.
        /// </summary>
        [HttpPost]
        public ActionResult GetExtensions(Guid courseId)
        {
            string template = string.Empty;
            using var ctx = new SYNEMEXContext();

            var topTemp = "<table class='table'><thead><tr><th>Reason</th><th>Validation Period</th><th>Number</th><th></th></tr></thead><tbody id='tableBody'>";
            var bottomTemp = "</tbody></table>";

            var extensionRules = ctx.ExtensionRule.HideDeleted()
                                .Where(a => a.CourseId == courseId)
                                .OrderBy(a => a.Reason).ToList();

            template = topTemp + "<tr><td colspan='4'>No results found</td></tr>" + bottomTemp;

            if (extensionRules.Any())
            {
                template = topTemp;

                foreach (var extensionRule in extensionRules)
                {
                    // Converts the stored unit through its name into the aliased ExpiryUnit type,
                    // so the cell shows the member name.
                    var type = (ExpiryUnit)Enum.Parse(typeof(ExpiryUnit),
                                    extensionRule.ExpiryPeriodUnit.ToString());
                    template += "<tr>";
                    var reasonCell = $"<td><strong>{HttpUtility.HtmlEncode(extensionRule.Reason)}</strong></td>";
                    var unitCell = $"<td>{type}</td>";
                    var periodCell = $"<td>{extensionRule.ExpiryPeriodValue}</td>";
                    // The Edit link carries the rule id in eId, and Delete calls the page's
                    // DeleteExtension script function with the same id.
                    var actionsCell = $"<td><a  href='/TrainingCoursesAdmin/EditExtension/{courseId}/?eId={extensionRule.Id}' id='lnkEditFB' id='lnkEditFB' title='Edit this record'><i class='fa fa-pencil'></i> Edit</a>  <a href = 'javascript:void(0);' onclick=\"DeleteExtension('{extensionRule.Id}')\" id='lnkDeleteFB' title='Delete this extension'><i class='fa fa-times-circle'></i> Delete</a></td>";
                    template += $"{reasonCell}{unitCell}{periodCell}{actionsCell}";
                    template += "</tr>";
                }

                template += bottomTemp;
            }

            return Content(template);
        }

        /// <summary>
        /// With an eId the rule is loaded into the model; without one, extensionId stays null,
        /// marking a new rule. eId must be Guid text, or new Guid throws.
        /// </summary>
        public ActionResult EditExtension(Guid id, string eId = "")
        {
            var result = new ExtensionModel();
            result.courseId = id;

            if (!string.IsNullOrEmpty(eId))
            {
                using var ctx = new SYNEMEXContext();
                var extensionId = new Guid(eId);
                var extensionRule = ctx.ExtensionRule
                    .FirstOrDefault(a => a.Id == extensionId);

                result.extensionId = extensionRule.Id;
                result.Reason = extensionRule.Reason;
                result.PeriodUnit = extensionRule.ExpiryPeriodUnit.ToString();
                result.Periodvalue = extensionRule.ExpiryPeriodValue;
            }
            else
            {
                result.extensionId = null;
            }

            // The unit choices are the member names of the domain ExpiryUnit enum, while
            // UpdateExtension parses the posted name with the aliased ExpiryUnit. The two enums
            // therefore need matching member names.
            List<string> expiryUnits = Enum.GetNames(typeof(SYNEMEX.Courses.Domain.ExpiryUnit)).ToList();

            ViewBag.ExtensionList = expiryUnits;

            return View(result);
        }

        /// <summary>
        /// Soft-deletes the rule by setting DeletedOn in UTC and DeletedBy to the current user
        /// instead of removing the row. An unknown id still returns true, and id text that is not a
        /// Guid throws from new Guid.
        /// </summary>
        public ActionResult DeleteExtension(string id)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            using var ctx = new SYNEMEXContext();
            var extensionId = new Guid(id);
            var extensionRule = ctx.ExtensionRule
                .FirstOrDefault(a => a.Id == extensionId);

            if (extensionRule != null)
            {
                extensionRule.DeletedOn = DateTime.UtcNow;
                extensionRule.DeletedBy = GetCurrentLoggedInUser().Id;
                ctx.SaveChanges();
            }

            return Json(true, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Creates a rule when id is null, and otherwise updates unit, value and reason on the
        /// existing rule; CreatedOn and CreatedBy are set only on creation. periodUnit must name an
        /// ExpiryUnit member exactly, or Enum.Parse throws before any change. A null periodvalue
        /// converts to 0, and non-numeric text throws.
        /// </summary>
        public ActionResult UpdateExtension(Guid? id, Guid courseId, string reason, string periodUnit, string periodvalue)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            using var ctx = new SYNEMEXContext();
            var expiryUnit = (ExpiryUnit)Enum.Parse(typeof(ExpiryUnit), periodUnit);
            var period = Convert.ToInt32(periodvalue);

            if (id == null)
            {
                var newExtensionRule = new ExtensionRule();
                newExtensionRule.CourseId = courseId;
                newExtensionRule.ExpiryPeriodUnit = expiryUnit;
                newExtensionRule.ExpiryPeriodValue = period;
                newExtensionRule.CreatedOn = DateTime.UtcNow;

                // Leading and trailing white space is trimmed, so " Illness " is stored as
                // "Illness".
                newExtensionRule.Reason = reason.Trim();
                newExtensionRule.CreatedBy = GetCurrentLoggedInUser().Id;
                ctx.ExtensionRule.Add(newExtensionRule);
            }
            else
            {
                var existing = ctx.ExtensionRule
                    .FirstOrDefault(a => a.Id == id.Value);

                existing.ExpiryPeriodUnit = expiryUnit;
                existing.ExpiryPeriodValue = period;

                existing.Reason = reason.Trim();
            }

            ctx.SaveChanges();

            return Json(true, JsonRequestBehavior.AllowGet);
        }

        #endregion Extensions

        /// <summary>
        /// Removes one course's availability for one organisation. Empty ids, or an unknown course
        /// or organisation, skip the change and still redirect, with a message only on success.
        /// </summary>
        public ActionResult MakeUnavailable(Guid id, Guid orgId)
        {
            #region Permission Check
            if (!User.IsInRole("BR_AdminManageTrainingCoursesAccess"))
                return Redirect("~/");
            #endregion Permission Check

            if (id != Guid.Empty && orgId != Guid.Empty)
            {
                var course = CoursesProvider.GetCourseById(id);
                var organisation = Organisation.GetById(orgId);

                if (course != null && organisation != null)
                {
                    DeleteAvailabilityForCourse(course, null, organisation);
                    TempData["MakeUnavailableSuccess"] = course.Title + " has been made unavailable for the organisation " + organisation.Name;
                }
            }
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Looks up the view model's selected organisation, deletes the course's availability entry
        /// for it and then makes the course available. Because of that order the course ends up
        /// available whatever state it had. Nothing happens when the organisation or the course is
        /// null.
        /// </summary>
        public void SetAvailabilityForCourse(TrainingCourseViewModel viewModel, Course course, bool available = true)
        {
            var organisation = Organisation.GetById(viewModel.SelectedOrganisation);

            if ((organisation != null) && (course != null))
            {
                // remove any banned status for this course
                CoursesProvider.DeleteAvailability(course, organisation);

                CoursesProvider.MakeAvailable(course, organisation);
            }
        }

        /// <summary>
        /// Uses the given organisation, or the view model's selected organisation when none is
        /// passed. A caller that passes no organisation must therefore pass a view model.
        /// </summary>
        public void DeleteAvailabilityForCourse(Course course, TrainingCourseViewModel viewModel, Organisation organisation = null)
        {
            if (organisation == null)
            {
                organisation = Organisation.GetById(viewModel.SelectedOrganisation);
            }

            // organisation cant have been null here, but we check it anyway for back compat
            if (organisation != null)
            {
                CoursesProvider.DeleteAvailability(course, organisation);
            }
        }

        /// <summary>
        /// Always drops any existing master link first. A course marked IsMasterCourse is made a
        /// master and linked to nothing else. Otherwise its master status is removed, and when its
        /// category yields a selected master course, the course is linked to that master.
        /// </summary>
        public void SetMasterCourseLinkForCourse(TrainingCourseViewModel viewModel, Course course)
        {
            // remove the link between this course and its master course
            CoursesProvider.DeleteCourseFromMasterCourse(course);

            if (viewModel.IsMasterCourse)
            {
                SetAsMaster(viewModel, course);
                return;
            }

            RemoveMasterStatus(course);

            // get the course category
            var category = CategoryProvider.GetCategory(viewModel.SelectedTrainingCourseCategory);

            if (category != null)
            {
                var masterCourse = GetSelectedMasterCourse(category, viewModel);
                if (masterCourse != null)
                {
                    // where there is a master course, assign the course to it
                    CoursesProvider.LinkCourseToMaster(course, masterCourse);
                }
            }
        }

        /// <summary>
        /// Chooses the master id by comparing the category name with the view model's two
        /// descriptor texts. If both texts equal the name, the qualification choice wins because it
        /// is checked second. Any other category, or an empty selection, returns null.
        /// </summary>
        public Course GetSelectedMasterCourse(Category category, TrainingCourseViewModel viewModel)
        {
            Course masterCourse = null;
            Guid masterCourseGuid = Guid.Empty;

            // is the training course a nsa course
            if (category.Name.Equals(viewModel.NsaApprovedCategoryText))
            {
                masterCourseGuid = viewModel.SelectedNsaMasterCourse;
            }
            if (category.Name.Equals(viewModel.QualificationCategoryText))
            {
                masterCourseGuid = viewModel.SelectedQualificationMasterCourse;
            }

            // we have found the course above, so get it
            if (masterCourseGuid != Guid.Empty)
            {
                masterCourse = CoursesProvider.GetCourseById(masterCourseGuid);
            }

            return masterCourse;
        }

        public Course GetMasterCourseForCourse(Course course)
        {
            return CoursesProvider.GetMasterCourseForCourse(course);
        }

        /// <summary>
        /// Carries one extension rule between EditExtension and its view; a null extensionId means
        /// the rule is new.
        /// </summary>
        public class ExtensionModel
        {
            public Guid courseId { get; set; }

            /// <summary>
            /// A reason longer than 100 characters fails model validation with this message.
            /// </summary>
            [StringLength(100, ErrorMessage = "Reason cannot be longer than 100 characters.")]
            public string Reason { get; set; }

            public Guid? extensionId { get; set; }

            [StringLength(3, ErrorMessage = "Period cannot be longer than 3 characters.")]
            public int Periodvalue { get; set; }

            public string PeriodUnit { get; set; }
        }
    }
}
