/*
 * Serves the MVC pages for listing, viewing, creating, editing, verifying and deleting a user's
 * training records, which are stored as evidence records linked to accredited training courses.
 * Most GET actions load a view model through base-controller helpers, put display flags into
 * ViewBag, and render either the default layout or the named layout passed in. POST actions save,
 * verify or delete through those same helpers. On success they redirect to Index, and on failure
 * they re-render the form with the error. Archived history comes from TrainingRecordChange rows
 * read through the SYNEMEXContext, plus a raw SQL join in GetHistory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web.Mvc;
using System.Web.WebPages.Html;
using SYNEMEX.Courses;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.ActivityLog.Models;
using SYNEMEX.Data;
using SYNEMEX.PDL.Alerts.Dao;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.Emails.Domain;
using SYNEMEX.Evidence.Domain;
using TrainingManager.ViewModels;
using SYNEMEX.Categories.Domain;
using SelectListItem = System.Web.WebPages.Html.SelectListItem;


namespace TrainingManager.Controllers.TrainingManager
{
    [Authorize]
    public class TrainingRecordsController : BaseController
    {
      
        /// <summary>
        /// Re-resolved from the base controller on every access, so each use inside an action is a
        /// separate lookup.
        /// </summary>
        protected User CurrentUser
        {
            get { return this.GetCurrentLoggedInUser(); }
        }

        /// <summary>
        /// Enriches a posted list of training records for display. The owner of the first record is
        /// treated as the owner of the whole list. Their change history is loaded once and then
        /// checked per record.
        /// </summary>
        public ActionResult Index(TrainingRecordsResultsViewModel viewModel, bool editViaAjax = false,
            bool deleteViaAjax = false, string layout = "", bool displayFullDetails = false, bool allowEditing = true)
        {
            if (editViaAjax)
            {
                ViewBag.EditViaAjax = true;

            }
            if (deleteViaAjax)
            {
                ViewBag.DeleteViaAjax = true;
            }
            ViewBag.Layout = layout;
            ViewBag.DisplayFullDetails = displayFullDetails;
            ViewBag.AllowEditing = allowEditing;
            ViewBag.SystemUrl = SystemUrl;

            using var db = new SYNEMEXContext();
            var userRecordHistory = new List<TrainingRecordChange>();
            var updatedViewModel = new TrainingRecordsResultsViewModel();
            // With a null view model, an empty TrainingRecordsResultsViewModel is rendered and no
            // ViewBag.IsOwnTrainingRecord is set.
            if (viewModel != null)
            {
              
                if (viewModel.TrainingRecordViewModels != null &&
                    viewModel.TrainingRecordViewModels.Any())
                {
                    updatedViewModel = viewModel;

                    // This is simply the first record in the list, and it is not filtered by
                    // OwnerId. Its OwnerId sets UserId and the history query for every record.
                    var firstTrainingRecordViewModelWithAnOwnerId =
                        viewModel.TrainingRecordViewModels.FirstOrDefault();

                    if (firstTrainingRecordViewModelWithAnOwnerId != null)
                    {
                        var id = firstTrainingRecordViewModelWithAnOwnerId.OwnerId;
                        updatedViewModel.UserId = id;


                        var user = SYNEMEX.PDL.Users.Domain.User.GetById(id);
                        if (user != null)
                        {
                            updatedViewModel.UserName = user.UserName;
                        }

                        // The user's full change history is pulled into memory once, so the
                        // per-record loop below can filter it without running a query for each
                        // course.
                        userRecordHistory =
                            db.TrainingRecordChange.Where(a => a.UserId == id).ToList();
                    }
                    foreach (var trainingRecordViewModel in updatedViewModel.TrainingRecordViewModels)
                    {
                        // The course is attached to each record before the checks below, because
                        // HasHistory and the extension reason are only resolved when a course is
                        // found.
                        var course = GetAssociatedTrainingCourse(trainingRecordViewModel);
                        trainingRecordViewModel.AccreditedTrainingCourse = course;

                        if (course != null)
                        {
                            // HasHistory is true only if this user has a change of type "Archived
                            // Record" for this record's course. For example, one archived change
                            // for course A marks every listed record of course A, and none of
                            // course B.
                            var hasRecordChange =
                                userRecordHistory.Where(
                                    a => a.CourseId == course.Id && a.Type == "Archived Record").Any();
                            trainingRecordViewModel.HasHistory = hasRecordChange;

                            // ExtensionReason holds an ExtensionRule id. If no rule matches,
                            // ExtensionReasonString stays unset instead of raising an error.
                            var extensionId = trainingRecordViewModel.ExtensionReason;
                            if (extensionId != null)
                            {
                                var extensionRule =
                                    db.ExtensionRule.FirstOrDefault(
                                        a => a.Id == trainingRecordViewModel.ExtensionReason);
                                if (extensionRule != null)
                                    trainingRecordViewModel.ExtensionReasonString = extensionRule.Reason;
                            }
                        }
                    }
                }
                var firstTrainingRecordViewModel = updatedViewModel.TrainingRecordViewModels?.FirstOrDefault();


                if (firstTrainingRecordViewModel != null)
                {
                    // A missing current-user id becomes Guid.Empty, so the comparison with the
                    // first record's OwnerId is then false.
                    ViewBag.IsOwnTrainingRecord = this.CurrentUser.Id.GetValueOrDefault()
                        .Equals(firstTrainingRecordViewModel.OwnerId);
                    // Id here is set to the owner's id, not to a record id.
                    updatedViewModel.Id = firstTrainingRecordViewModel.OwnerId;
                }
            }

            // A non-empty layout is passed as the master page name. An empty one uses the view's
            // default layout.
            if (!String.IsNullOrEmpty(layout))
            {
                return View("Index", layout, updatedViewModel);
            }
            return View(updatedViewModel);
        }



        /// <summary>
        /// Shows one training record by evidence id. The owner of the evidence record sets the
        /// top-level organisation, and archived history is flagged only when the record has a
        /// course with an id.
        /// </summary>
        public ActionResult Details(Guid id, string layoutString = "", bool isUnverifiedRecord = false, bool isAlreadyExpired = false, string selectedType = "")
        {
            using var db = new SYNEMEXContext();

            // When no evidence record is found, Guid.Empty is passed to User.GetById.
            var user = SYNEMEX.PDL.Users.Domain.User.GetById(EvidenceRecord.GetById(id)?.OwnerId ?? Guid.Empty);
            base.SetTopLevelOrg(user);
            ViewBag.UnverifiedRecord = isUnverifiedRecord;
            ViewBag.AlreadyExpired = isAlreadyExpired;
            ViewBag.SelectedTypeInitial = selectedType;
            var userHistory = new List<TrainingRecordChange>();
            var viewModel = this.RetrieveTrainingRecordViewModelByEvidenceId(id);
            
            if (viewModel.AccreditedTrainingCourse != null)
            {
                if (viewModel.AccreditedTrainingCourse.Id != null)
                {
                     // The ViewBag layout is cleared only on this path; layoutString still picks
                     // the master page further down.
                     ViewBag.Layout = "";
                    userHistory = db.TrainingRecordChange.Where(a => a.UserId == viewModel.OwnerId).ToList();

                    viewModel.SelectedCourseId = viewModel.AccreditedTrainingCourse.Id.Value;

                    var hasRecordChange =
                        userHistory.Where(a => a.CourseId == viewModel.AccreditedTrainingCourse.Id && a.Type == "Archived Record").Any();
                    viewModel.HasHistory =  hasRecordChange;
                }
               
            }


            if (!string.IsNullOrEmpty(layoutString))
            {
                return View("Details", layoutString, viewModel);
            }
            return View(viewModel);
        }

        /// <summary>
        /// Builds an empty create form. It targets the user given by userId when that is set and
        /// resolves to a user, and the logged-in user otherwise.
        /// </summary>
        public ActionResult Create(bool submitViaAjax = false, string layoutString = "", Guid? userId = null, string refreshLinkId = "")
        {
            // These TempData messages are copied into ViewBag only when present, so one round trip
            // shows them once.
            var successEdit = TempData["CreateSuccessTrainingRecord"];
            if (successEdit != null) ViewBag.CreateSuccessTrainingRecord = successEdit;
            var errorEdit = TempData["CreateErrorTrainingRecord"];
            if (errorEdit != null) ViewBag.CreateErrorTrainingRecord = errorEdit;

            ViewBag.Layout = layoutString;
            ViewBag.refreshLinkId = refreshLinkId;

            if (submitViaAjax)
            {
                ViewBag.SubmitViaAjax = true;
            }

            var userName = "";
            var userGuid = Guid.Empty;
            var user = GetCurrentLoggedInUser();
            // This compares against the requested userId before that user is loaded. A null userId
            // is never equal to a Guid, so BelongsToCurrentUser is false when no userId is given.
            var hasCurrentUser = user.Id.GetValueOrDefault().Equals(userId);

            if (user != null)
            {
                userName = user.UserName;
                userGuid = user.Id.GetValueOrDefault();
            }
            // Guid.Empty is treated like null, and the logged-in user's name and id are kept. The
            // same applies when the id matches no user.
            if (userId != null && userId != Guid.Empty)
            {
                user = SYNEMEX.PDL.Users.Domain.User.GetById(userId.Value);
                if (user != null)
                {
                    userName = user.UserName;
                    userGuid = user.Id.GetValueOrDefault();
                }
            }
            var categories = CategoryProvider.GetTrainingCourseCategoriesAsSelectListWithShortnames();
            var viewModel = new TrainingRecordViewModel
            {
                UserId = userGuid,
                UserName = userName,
                ItemTypesAsSelectList = categories,
                IsIndividualContractor = IndividualsProvider.UserIsAnIndividualContractor(user),
                Organisation = this.GetUsersOrganisation(user),
                BelongsToCurrentUser = hasCurrentUser
            };
            viewModel = this.SetupCategoryNames(viewModel);
            if (!String.IsNullOrEmpty(layoutString))
            {
                return View("Create", layoutString, viewModel);
            }
            return View(viewModel);
        }

        /// <summary>
        /// Renders the Edit view in verify mode with no model. The record and user ids are passed
        /// only through ViewBag.
        /// </summary>
        public ActionResult Verify(Guid id, Guid userId, bool editViaAjax = false, string layoutString = "", string origin = "")
        {
            ViewBag.EditViaAjax = editViaAjax;
            ViewBag.Origin = origin;
            ViewBag.Verify = true;
            ViewBag.RecordId = id;
            ViewBag.UserId = userId;
            if (!String.IsNullOrEmpty(layoutString))
            {
                return View("Edit", layoutString);
            }
            return View();
        }

        [HttpPost]
        public ActionResult Verify(IdModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model", "must not be null");
            }

            try
            {
                VerifyTrainingRecord(model.Id);
                return View();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Appends the short code of every training-course category to CategoryShortcodes, creating
        /// the list when it is null. Existing entries are kept, so the list grows each time this is
        /// called on the same model.
        /// </summary>
        private TrainingRecordViewModel SetupCategoryNames(TrainingRecordViewModel viewModel)
        {
            var categories = CategoryProvider.GetTrainingCourseCategories();
            if (viewModel.CategoryShortcodes == null)
            {
                viewModel.CategoryShortcodes = new List<string>();
            }
            foreach (var category in categories)
            {
                viewModel.CategoryShortcodes.Add(category.ShortCode);
            }
            return viewModel;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(TrainingRecordViewModel viewModel, bool submitViaAjax = false)
        {
            if (submitViaAjax)
            {
                ViewBag.SubmitViaAjax = true;
            }

            try
            {
                var user = this.GetUserFromUserId(viewModel.UserId);
                // OwnerId is set only when the user is found; otherwise it keeps its bound value.
                if (user != null) viewModel.OwnerId = user.Id.Value;

                var categories = CategoryProvider.GetTrainingCourseCategoriesAsSelectListWithShortnames();

                // CurrentAdminUser is dereferenced without a null check here, so if it is missing
                // the call throws and the catch block handles it.
                var hasCurrentUser = viewModel.CurrentAdminUser.Id.GetValueOrDefault().Equals(viewModel.UserId);

                viewModel.ItemTypesAsSelectList = categories;
                viewModel.BelongsToCurrentUser = hasCurrentUser;
                viewModel = this.SetupCategoryNames(viewModel);

                this.SaveTrainingRecord(viewModel, "");

                TempData["CreateSuccessTrainingRecord"] = String.Format(NotificationSuccessMessage, NotificationCreatedText,
                                                          "'" + viewModel.Name + "'");
                return RedirectToAction("Index", viewModel);
            }
            catch (Exception ex)
            {
                // The message combines the shared error template, the record name in quotes, and
                // the exception message on a new line.
                TempData["CreateErrorTrainingRecord"] = String.Format(NotificationErrorMessage, NotificationCreatingText, "'" + viewModel.Name + "'") + ": " +
                                                        Environment.NewLine + ex.Message;
                return View("Create", "_BlankNo_HeadLogoToolbar", viewModel);
            }
        }

        /// <summary>
        /// Loads an existing record for editing. Extension reasons are offered only when the record
        /// has a course with an id; otherwise ExtensionReasons is not set here.
        /// </summary>
        public ActionResult Edit(Guid id, bool editViaAjax = false, string layoutString = "", string origin = "", bool verify = false, Guid? trainingRecordId = null)
        {
            if (editViaAjax)
            {
                ViewBag.EditViaAjax = true;
            }
            ViewBag.Origin = origin;
            ViewBag.Verify = verify;
            ViewBag.RecordId = trainingRecordId;

            // Resolves the owner only to show their user name. A missing evidence record falls
            // back to Guid.Empty.
            var user = SYNEMEX.PDL.Users.Domain.User.GetById(EvidenceRecord.GetById(id)?.OwnerId ?? Guid.Empty);
            if (user != null)
            {
                ViewBag.UserName = user.UserName;
            }

            var viewModel = this.RetrieveTrainingRecordViewModelByEvidenceId(id);
            
            
            if (viewModel.AccreditedTrainingCourse != null)
            {
                if (viewModel.AccreditedTrainingCourse.Id != null)
                {
                    viewModel.SelectedCourseId = viewModel.AccreditedTrainingCourse.Id.Value;

                    // setup extension reasons
                    using var db = new SYNEMEXContext();
                    // Only extension rules for this course, filtered through HideDeleted, are
                    // listed, sorted by reason text.
                    var extensionReasons = db.ExtensionRule.HideDeleted().Where(a => a.CourseId == viewModel.AccreditedTrainingCourse.Id)
                        .OrderBy(a => a.Reason).ToList();
                    var selectList = extensionReasons.Select(a => new SelectListItem
                                                        {
                                                            Text = a.Reason, 
                                                            Value = a.Id.ToString(),
                                                        }).ToList();
                    // The placeholder sits at index 0 with an empty value, so leaving it selected
                    // posts no extension rule id.
                    selectList.Insert(0, new SelectListItem {Text = "Please Select...", Value = string.Empty});
                    viewModel.ExtensionReasons = selectList;

                }
            }
            viewModel.ItemTypesAsSelectList = CategoryProvider.GetTrainingCourseCategoriesAsSelectListWithShortnames();
            viewModel = this.SetupCategoryNames(viewModel);
            

            if (!String.IsNullOrEmpty(layoutString))
            {
                return View("Edit", layoutString, viewModel);
            }
            return View(viewModel);
        }

        [ValidateAntiForgeryToken]
        [HttpPost]
        public ActionResult Edit(TrainingRecordViewModel viewModel)
        {
            try
            {
                if (viewModel.Verify)
                {
                    VerifyTrainingRecord(viewModel.Id.GetValueOrDefault());
                }

                this.SaveTrainingRecord(viewModel, "");

                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View(viewModel);
            }
        }

        /// <summary>
        /// Shows the delete confirmation for one evidence record. ViewBag.Reasons is always false
        /// on this page.
        /// </summary>
        public ActionResult Delete(Guid id, bool deleteViaAjax = false, string layoutString = "", string origin = "")
        {
            if (deleteViaAjax)
            {
                ViewBag.DeleteViaAjax = true;
            }
            ViewBag.Origin = origin;


            var viewModel = RetrieveTrainingRecordViewModelByEvidenceId(id);
            ViewBag.Reasons = false;
            if (!String.IsNullOrEmpty(layoutString))
            {
                return View("Delete", layoutString, viewModel);
            }
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(Guid id, FormCollection collection)
        {
            try
            {
                var evidenceRecord = EvidenceRecord.GetById(id);
                if (evidenceRecord != null && !CurrentUser.Id.Equals(evidenceRecord.OwnerId) && !User.IsInRole("BR_EmployerAdmin"))
                    return Redirect("~/");

                // The second argument is passed as true. Its meaning is defined by
                // DeleteTrainingRecord.
                DeleteTrainingRecord(evidenceRecord, true);

                return RedirectToAction("Index");
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                return View();
            }
        }

        public ActionResult DeleteAllForUser(Guid userGuid)
        {
            ViewBag.UserId = userGuid;
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteAllForUser(Guid userGuid, FormCollection formCollection)
        {
            if (!CurrentUser.Id.Equals(userGuid) && !User.IsInRole("BR_EmployerAdmin"))
                return Redirect("~/");
            try
            {
                TrainingRecordsProvider.DeleteAllTrainingRecordsForUser(userGuid);
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
                // UserId is set again because the re-rendered confirmation view still needs it.
                ViewBag.UserId = userGuid;
                return View();
            }
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Shows the files attached to one evidence record. Deletion is allowed for
        /// BR_EmployerAdmin members or when the logged-in user's id equals userGuid. When the
        /// record is not found, the default view is returned with no model.
        /// </summary>
        public ActionResult SupportingFiles(Guid id, Guid? userGuid = null, bool allowUpload = true, string layoutString = "", string json = "", int page = 1, DateTime? recordExpiryDate = null, bool? AllowEditing = true)
        {
            ViewBag.Layout = layoutString;
            ViewBag.JsonResult = json;
            ViewBag.AllowUpload = allowUpload;
            // The user is looked up by the authenticated identity name, not through CurrentUser,
            // and is then dereferenced to compare ids.
            var permittedUser = SYNEMEX.PDL.Users.Domain.User.GetByUserName(base.User.Identity.Name);
            ViewBag.AllowDelete = base.User.IsInRole("BR_EmployerAdmin") || permittedUser.Id.Equals(userGuid);
            ViewBag.EvidenceBookPage = page;
            ViewBag.AllowEditing = AllowEditing;
            var record = TrainingRecordsProvider.RetrieveEvidenceById(id);
            if (record != null)
            {
                var viewModel = new TrainingRecordViewModel
                {
                    Id = record.Id,
                    UserId = userGuid.GetValueOrDefault(),
                    SupportingFiles = SupportingFilesProvider.GetItemsAssociatedWithTrainingRecord(record).ToList(),
                    Name = record.Name,
                    Description = record.Description
                };
                ViewBag.TimestampedNames = DaoAddsTimestamp();
                ViewBag.RecordExpiryDate = recordExpiryDate;
                
                // Here layoutString is always passed as the master name, even when it is empty.
                return View("SupportingFiles", layoutString, viewModel);
            }
            return View();
        }
        

        /// <summary>
        /// Returns void, so whatever is sent to the client comes from
        /// DownloadSupportingFileResource.
        /// </summary>
        public void DownloadSupportingFileByResourceId(Guid resourceId)
        {
            SupportingFilesProvider.DownloadSupportingFileResource(resourceId);
        }

        /// <summary>
        /// Shows the archived history of one record's course for the record's owner. Both the
        /// record and its course must exist, because the code reads record.OwnerId and
        /// course.Id.Value.
        /// </summary>
        public ActionResult History(Guid id)
        {
            using var context = new SYNEMEXContext();
            var recordHistories = new List<HistoryModel>();
            var record = EvidenceRecord.GetById(id);
            var course = GetAssociatedTrainingCourse(record);

            ViewBag.Course = course;
            ViewBag.EvidenceRecord = record;

            recordHistories = GetHistory(record.OwnerId, course.Id.Value);

            ViewBag.History = recordHistories;


            return View();
        }
        /// <summary>
        /// One archived version of a training record, built row by row in GetHistory.
        /// </summary>
        public class HistoryModel
        {
            public DateTime DateComplete { get; set; }
            public DateTime? ExpiryDate { get; set; }
            public string TrainingProvider { get; set; }
            public DateTime DateArchived { get; set; }
            public DateTime? EffectiveDate { get; set; }
            public String Reason { get; set; }
            public String UsersName { get; set; }
            public string Application { get; set; }
        }

        /// <summary>
        /// Reads, newest first by archive time, every evidence record of this owner linked to this
        /// course that has an "Archived Record" change. A record with several such changes produces
        /// one row per change. Because the WHERE clause tests columns from the left-joined course
        /// and change tables, records without those links are left out.
        /// </summary>
        private List<HistoryModel> GetHistory(Guid ownerId, Guid courseId)
        {
            var recordHistories = new List<HistoryModel>();
            var getQuery = new SqlCommand(
                 @"SELECT [evidenceRecordId],
ev.[name],
[completedDate],
[createdByUserId],
[createdDate],
[source],
oc.name as OrganisationName
,[isActive],
[expiryDate],
[externalIdentifier],
[source],
[expiryDateOverride],
[ExtensionReason]
,[Detail], 
tr.CreatedOn, 
tr.Reason, 
tr.CreatedBy,
ev.CreatedBy, ev.Source
  FROM [dbo].[er_evidenceRecord]  as ev
   LEFT OUTER JOIN tbl_relationshipLinks as er2c on er2c.linkName = 'TrainingRecordToCourse' and er2c.sourceObjectID = ev.evidenceRecordId
  LEFT OUTER JOIN cour_course as c on er2c.targetObjectID = c.courseId
     LEFT OUTER JOIN tbl_relationshipLinks as er2co on er2co.linkName = 'TrainingRecordToOrganisation' and er2co.sourceObjectId = ev.evidenceRecordId
  LEFT OUTER JOIN tbl_organisations as oc on er2co.targetObjectId = oc.id
LEFT OUTER JOIN [dbo].[ef_TrainingRecordChange] as tr on ev.[evidenceRecordId] = tr.EvidenceRecordGuidId

  WHERE ownerId = @UserId AND c.CourseId = @CourseId AND tr.Type='Archived Record'
  ORDER BY tr.CreatedOn DESC
");
            // Both values are bound as typed uniqueidentifier parameters instead of being built
            // into the SQL text.
            getQuery.Parameters.Add("@CourseId", SqlDbType.UniqueIdentifier).Value = courseId;
            getQuery.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier).Value = ownerId;

            using (var reader = DB.ExecuteReader(getQuery))
            {
                while (reader.Read())
                {
                    var history = new HistoryModel();
                    // Column positions follow the SELECT list, starting from 0: 8 is expiryDate,
                    // 16 is tr.CreatedBy and 17 is ev.CreatedBy. Reordering the SELECT list would
                    // break the numeric reads below.
                    history.Reason = reader["Reason"].ToString();
                    // CreatedOn and completedDate are converted without a null check, so a NULL in
                    // either column makes Convert.ToDateTime fail on the empty string it receives.
                    history.DateArchived = Convert.ToDateTime(reader["CreatedOn"].ToString());
                    history.DateComplete = Convert.ToDateTime(reader["completedDate"].ToString());
                    history.ExpiryDate = !reader.IsDBNull(8) ? Convert.ToDateTime(reader["expiryDate"].ToString()) : (DateTime?)null;
                    history.TrainingProvider = reader["Source"].ToString() ;
                    // Application takes the evidence record's own CreatedBy column, by position.
                    history.Application = reader[17].ToString();
                    

                    // A NULL in column 16 gives no user name. A Guid.Empty value is also skipped,
                    // so no user lookup is made for it.
                    Guid? userId = !reader.IsDBNull(16) ? new Guid(reader["CreatedBy"].ToString()) : (Guid?)null;
                    if (userId != null && userId != Guid.Empty)
                    {
                        var user = SYNEMEX.PDL.Users.Domain.User.GetById(userId.Value);
                        // The returned user is dereferenced directly, so a creator id that matches
                        // no user throws at this line.
                        history.UsersName = user.FirstName + " " + user.LastName;
                    }
                    recordHistories.Add(history);
                }
                reader.Close();
            }
            // The connection is closed explicitly after the reader is disposed, because
            // DB.ExecuteReader supplies the connection on the command.
            DB.CloseConnection(getQuery.Connection);
            return recordHistories;
        }
    }
}
