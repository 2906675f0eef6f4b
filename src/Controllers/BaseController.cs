/*
 * Supplies the shared helpers that training-manager controllers use to create, verify, archive and
 * display training records and training courses, and the AJAX actions that answer with hand-built
 * JSON text. A typical save goes from AddTrainingRecordViaAjax through validation and
 * SetExpiryIfRequired into SaveTrainingRecord. SaveTrainingRecord then uses
 * SetEvidenceDataFromViewModel, adds the record through TrainingRecordsProvider, links it to an
 * organisation and course, and calls ArchiveCourses to deactivate the owner's older records for
 * that course. Course lists come from a recursive SQL query over organisation Parent links in
 * GetCoursesSummaryData and are grouped by category for the client. Providers are resolved lazily
 * and kept per instance, configuration is read when the instance is built, and TopLevelOrg is
 * cached once set. Mapping records to view models reads TopLevelOrg, so SetTopLevelOrg or a course
 * lookup has to run first.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Database.DAO.Components.ObjectMetaData.Models;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Alerts.Dao;
using SYNEMEX.PDL.Alerts.Domain;
using SYNEMEX.PDL.Emails.Domain;
using SYNEMEX.PDL.EmailGeneration.Domain;
using SYNEMEX.PDL.InputOutput.Domain;
using SYNEMEX.PDL.Keywords.Dao;
using SYNEMEX.PDL.Keywords.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.Validation;
using TrainingManager.ViewModels;
using System.Data.SqlClient;
using SYNEMEX.Data;
using MoreLinq;
using SYNEMEX.PDL.TrainingManager.Dao;


namespace TrainingManager.Controllers
{
    /// <summary>
    /// Every provider, setting, cached organisation and message text here is an instance field, so
    /// each controller instance reads configuration and resolves providers on its own;
    /// SkillsRecordHolderRoleName is the only static member.
    /// </summary>
    public class BaseController : Controller {
        #region Providers

        /// <summary>
        /// Each provider property resolves its interface from the IoC container on first read and
        /// keeps it in the backing field, so later reads on the same instance reuse that object;
        /// nothing is resolved until a helper touches the property.
        /// </summary>
        private ITrainingCategoriesProvider _categoryProvider;
        protected ITrainingCategoriesProvider CategoryProvider {
            get { return _categoryProvider ?? (_categoryProvider = SYNEMEX.Library.Domain.IoC.Resolve<ITrainingCategoriesProvider>()); }
        }

        /// <summary>
        /// Used by GetCoursesSummaryData to open the "defaultDatabase" connection that runs the
        /// hand-written course query.
        /// </summary>
        private IDatabaseProvider _databaseProvider;
        protected IDatabaseProvider DatabaseProvider {
            get { return _databaseProvider ?? (_databaseProvider = SYNEMEX.Library.Domain.IoC.Resolve<IDatabaseProvider>()); }
        }

        /// <summary>
        /// Answers contractor questions: whether a user is an individual contractor, and which lead
        /// organisation their records and course lists should use instead of their own.
        /// </summary>
        private IIndividualContractorsStrategy _individualsProvider;
        protected IIndividualContractorsStrategy IndividualsProvider {
            get { return _individualsProvider ?? (_individualsProvider = SYNEMEX.Library.Domain.IoC.Resolve<IIndividualContractorsStrategy>()); }
        }

        /// <summary>
        /// PostSupportingFiles calls it to attach each accepted upload to a training record.
        /// </summary>
        private ISupportingFilesProvider _supportingFilesProvider;
        protected ISupportingFilesProvider SupportingFilesProvider {
            get { return _supportingFilesProvider ?? (_supportingFilesProvider = SYNEMEX.Library.Domain.IoC.Resolve<ISupportingFilesProvider>()); }
        }

        /// <summary>
        /// Supplies master-course lists, availability links and master relationship links; the
        /// master course properties call it again on every read.
        /// </summary>
        private ICoursesProvider _coursesProvider;
        protected ICoursesProvider CoursesProvider {
            get { return _coursesProvider ?? (_coursesProvider = SYNEMEX.Library.Domain.IoC.Resolve<ICoursesProvider>()); }
        }

        /// <summary>
        /// Persists evidence records: reference ids, adds, organisation and course links,
        /// archiving, file removal and the expiry calculation used when capping dates.
        /// </summary>
        private ITrainingRecordsProvider _trainingRecordsProvider;
        protected ITrainingRecordsProvider TrainingRecordsProvider {
            get { return _trainingRecordsProvider ?? (_trainingRecordsProvider = SYNEMEX.Library.Domain.IoC.Resolve<ITrainingRecordsProvider>()); }
        }

        /// <summary>
        /// Looks up courses per organisation and a course's category and owning organisation;
        /// GetTrainingProviderName and the top-level Nsa course filters depend on it.
        /// </summary>
        private ITrainingCoursesProvider _trainingCoursesProvider;
        protected ITrainingCoursesProvider TrainingCoursesProvider {
            get { return _trainingCoursesProvider ?? (_trainingCoursesProvider = SYNEMEX.Library.Domain.IoC.Resolve<ITrainingCoursesProvider>()); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// A missing setting gives false; a present value goes through Convert.ToBoolean, which
        /// accepts only "true" or "false" in any letter case and throws FormatException otherwise,
        /// during construction of the controller.
        /// </summary>
        protected bool ProvidersCanAddCourses = ConfigurationManager.AppSettings["TrainingProviders.ManageCourses.ProvidersCanAddCourses"] != null && Convert.ToBoolean(ConfigurationManager.AppSettings["TrainingProviders.ManageCourses.ProvidersCanAddCourses"]);
        /// <summary>
        /// Compared with a course category's ShortCode in GetTrainingProviderName; the default
        /// equals the "TrainingProvider" node name that JoinCourseJsonObjects switches on.
        /// </summary>
        protected string TrainingProviderCategoryShortCode = ConfigurationManager.AppSettings["TrainingProviders.TrainingProviderCategory.ShortCode"] ?? "TrainingProvider";
        /// <summary>
        /// No fallback, so this is null when the setting is absent.
        /// </summary>
        protected string SystemUrl = ConfigurationManager.AppSettings["SystemUrl"];

        #region For updating training records when expiry dates change

        /// <summary>
        /// Same absent-means-false rule as ProvidersCanAddCourses.
        /// </summary>
        protected bool AllowUpdateTrainingRecordExpiryDates = ConfigurationManager.AppSettings["TrainingCourses.UpdateTrainingRecords.Expiry.Enabled"] != null && Convert.ToBoolean(ConfigurationManager.AppSettings["TrainingCourses.UpdateTrainingRecords.Expiry.Enabled"]);
        /// <summary>
        /// Route segments for the expiry-update API call, each falling back to its literal default
        /// when the setting is missing.
        /// </summary>
        protected string TrainingRecordUpdateExpiryApiController = ConfigurationManager.AppSettings["TrainingCourses.UpdateTrainingRecords.Expiry.Api.Controller"] ?? "api/trainingupdates";
        protected string TrainingRecordUpdateExpiryApiMethod = ConfigurationManager.AppSettings["TrainingCourses.UpdateTrainingRecords.Expiry.Api.Method"] ?? "updateexpirydatesbycourse";

        #endregion


        /// <summary>
        /// Absent-means-false toggle, read once when the instance is built.
        /// </summary>
        protected bool AuditingCourseCommentEnabled = ConfigurationManager.AppSettings["Auditing.TrainingCourses.Comment.Enabled"] != null && Convert.ToBoolean(ConfigurationManager.AppSettings["Auditing.TrainingCourses.Comment.Enabled"]);

        /// <summary>
        /// Two-slot templates: slot 0 takes one of the verb texts below and slot 1 the item name,
        /// so "saved" with "First aid" gives "Successfully saved First aid". Catch blocks append
        /// exception text to NotificationErrorMessage, so on one instance an earlier failure's text
        /// stays in later error messages.
        /// </summary>
        protected string NotificationSuccessMessage = "Successfully {0} {1}";
        protected string NotificationErrorMessage = "There was a problem {0} {1}";
        /// <summary>
        /// Past-tense texts feed success messages and the -ing texts feed error messages; created,
        /// updated and added all read "saved", and deleting is worded as archiving.
        /// </summary>
        protected string NotificationCreatedText = "saved";
        protected string NotificationUpdatedText = "saved";
        protected string NotificationDeletedText = "archived";
        protected string NotificationAddedText = "saved";
        protected string NotificationCreatingText = "creating";
        protected string NotificationUpdatingText = "editing";
        protected string NotificationDeletingText = "archiving";
        protected string NotificationAddingText = "adding";

        #region ValidationResult

        /// <summary>
        /// AddTrainingRecordViaAjax calls ValidateViewModel on this instance with the view model
        /// and the raw date strings.
        /// </summary>
        protected ValidationResultObject ValidationResultObject = new ValidationResultObject();

        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Static, so it is read once per application domain; the literal is the role name used
        /// when the setting is absent.
        /// </summary>
        public static string SkillsRecordHolderRoleName = ConfigurationManager.AppSettings["SkillsRecordHolderRoleName"] != null
            ? Convert.ToString(ConfigurationManager.AppSettings["SkillsRecordHolderRoleName"])
            : "BR_MySkillsPassportAccess";

        private List<EvidenceRecord> _evidenceRecords;

        /// <summary>
        /// Loaded by EvidenceRecord.GetAll on first read and kept for the life of the instance, so
        /// records saved later on the same instance are not reflected.
        /// </summary>
        protected List<EvidenceRecord> EvidenceRecords {
            get {
                if (_evidenceRecords == null) {
                    return _evidenceRecords = EvidenceRecord.GetAll();
                }
                return _evidenceRecords;
            }
        }
        /// <summary>
        /// Highest organisation above the user; it stays null until SetTopLevelOrg or
        /// GetTrainingCoursesSearchViewModels fills it, and record-to-view-model mapping reads it.
        /// </summary>
        protected Organisation TopLevelOrg { get; set; }

        /// <summary>
        /// No caching: each read queries CoursesProvider, and GetMasterCourses and AddMasterCourses
        /// read this and MasterQualificationCourses once per call.
        /// </summary>
        public List<Course> MasterNsaApprovedCourses {
            get {
                return CoursesProvider.GetAllMasterNsaApprovedCourses();
            }
        }

        public List<Course> MasterQualificationCourses {
            get {
                return CoursesProvider.GetAllMasterQualificationCourses();
            }
        }

        /// <summary>
        /// Maps each master course to Text = title and Value = Id text; a null or empty provider
        /// result yields null rather than an empty list, and the course form builder stores that
        /// null as it is.
        /// </summary>
        public List<SelectListItem> MasterNsaApprovedCoursesSelectList {
            get {
                var masterNsaApprovedCourses = CoursesProvider.GetAllMasterNsaApprovedCourses();
                if (masterNsaApprovedCourses != null && masterNsaApprovedCourses.Any()) {
                    return  masterNsaApprovedCourses.Select(course => new SelectListItem {
                        Text = course.Title,
                        Value = course.Id.ToString()
                    }).ToList();
                }

                return null;
            }
        }

        /// <summary>
        /// Same mapping and null-when-empty rule as MasterNsaApprovedCoursesSelectList, for the
        /// qualification masters.
        /// </summary>
        public List<SelectListItem> MasterQualificationCoursesSelectList {
            get {
                var masterQualificationCourses = CoursesProvider.GetAllMasterQualificationCourses();
                if (masterQualificationCourses != null && masterQualificationCourses.Any()) {
                    var selectList = masterQualificationCourses.Select(course => new SelectListItem {
                        Text = course.Title,
                        Value = course.Id.ToString()
                    }).ToList();

                    return selectList;
                }

                return null;
            }
        }

        #endregion

        #region General

        /// <summary>
        /// Returns false when no record has the id; otherwise marks it verified, stamps LastUpdated
        /// with local time and saves it. Save failures are rethrown to the caller, and
        /// EditTrainingRecordViaAjax turns the bool into its verify-mode JSON.
        /// </summary>
        public bool VerifyTrainingRecord(Guid id) {
            try {
                var evidenceRecord = TrainingRecordsProvider.GetById(id);
                if (evidenceRecord == null) {
                    return false;
                }
                evidenceRecord.IsVerified = true;
                evidenceRecord.LastUpdated = DateTime.Now;
                evidenceRecord.Save();
                return true;
            } catch (Exception e) {
                throw e;
            }
        }


        #region Training Records Models

        /// <summary>
        /// Creates a record for viewModel.OwnerId and throws UnauthorizedAccessException unless the
        /// creator is the owner or UserCanVerifyTrainingRecords is set. It overwrites
        /// ExternalIdentifier with a fresh reference id, builds the EvidenceRecord, decides
        /// verification, adds it, then links organisation and course; method is passed on to pick
        /// the archive log reason.
        /// </summary>
        public EvidenceRecord SaveTrainingRecord(TrainingRecordViewModel viewModel, string method = "") {
            if (!viewModel.OwnerId.Equals(viewModel.CreatedByUserId) && !viewModel.UserCanVerifyTrainingRecords) {
                throw new UnauthorizedAccessException("You may not save training records for this user");
            }
            var referenceId = TrainingRecordsProvider.GenerateReferenceId();
            viewModel = SetViewModelReferenceId(viewModel, referenceId);
            var evidenceRecord = SetEvidenceDataFromViewModel(viewModel);

            #region Set Verified for when users log their own records
            //if the owner is the creator then then record needs verifying
            if (viewModel.OwnerId.Equals(viewModel.CreatedByUserId)) {
                evidenceRecord.IsVerified = false;
            }
            else {
                // Reaching this branch implies UserCanVerifyTrainingRecords is true, because the
                // check at the top threw otherwise, so a record logged for another user is always
                // saved verified.
                evidenceRecord.IsVerified = viewModel.UserCanVerifyTrainingRecords || viewModel.IsVerified;
            }
            #endregion

            try {
                // The organisation link below is only attempted when evidenceRecord.Id has a value
                // after this add.
                TrainingRecordsProvider.AddWithReturn(evidenceRecord, viewModel.UserName);
                #region Relationship link to training provider
                if (viewModel.Organisation != null) {
                    if (evidenceRecord.Id.HasValue) {
                        // An organisation link is added only when the record has none yet, so an
                        // existing link is never replaced.
                        if (!TrainingRecordsProvider.GetRecordToOrgLinks(evidenceRecord).Any()) {
                            TrainingRecordsProvider.LinkRecordToOrg(evidenceRecord, viewModel.Organisation);
                        }
                    }
                }
                #endregion
                #region Relationship link to Accredited Training Course
                if (viewModel.AccreditedTrainingCourse != null) {
                    // A course view model without an Id looks up Guid.Empty; when Course.GetById
                    // returns null, both the course link and the archiving are skipped.
                    var id = viewModel.AccreditedTrainingCourse.Id ?? Guid.Empty;
                    var course = Course.GetById(id);
                    if (course != null) {
                        TrainingRecordsProvider.RelationshipLinkTrainingRecordWithTrainingCourse(evidenceRecord, course);
                        // After linking, the owner's other active records for the same course are
                        // deactivated; createdByUserId is passed as null, so the log author is the
                        // logged-in user when one can be resolved.
                        ArchiveCourses(evidenceRecord, course, viewModel.Organisation, null, method);
                    }
                }
                #endregion

            } catch (Exception e) {
                throw e;
            }
            return evidenceRecord;
        }

        /// <summary>
        /// Deactivates the owner's other active records for the course and writes one
        /// TrainingRecordChange row for each. When evidence.Id is null nothing is excluded, so
        /// every matching active record is archived.
        /// </summary>
        public void ArchiveCourses(EvidenceRecord evidence, Course course, Organisation organisation, Guid? createdByUserId = null, string method = "") {
            // GetEvidenceCourses returns this owner's records for the course, newest completion
            // first; the filter drops the record that started the archive.
            var records = GetEvidenceCourses(course.Id.Value, evidence.OwnerId).Where(a => evidence.Id == null || a.EvidenceRecordId != evidence.Id).ToList();

            if (records.Count > 0)
            {
                // The context exists only when there is something to archive and is disposed when
                // this block ends.
                using var context = new SYNEMEXContext();
                var userId = createdByUserId;
                try
                {
                    // The logged-in user's id replaces createdByUserId when it can be read; any
                    // exception while reading it is swallowed and the passed value is kept.
                    userId = GetCurrentLoggedInUser().Id;
                }
                catch { }

                foreach (var rec in records)
                {
                    var evidenceRecord = EvidenceRecord.GetById(rec.EvidenceRecordId);
                    // Inactive or missing records are skipped, so a repeated call writes no extra
                    // log rows for records already archived.
                    if (evidenceRecord != null && evidenceRecord.IsActive)
                    {
                        evidenceRecord.IsActive = false;
                        evidenceRecord.Save();
                        #region Change log
                        // The log row's UserId is the record owner, while CreatedBy holds the
                        // acting user id and OrganisationId is null when no organisation was
                        // passed.
                        var change = new SYNEMEX.Database.DAO.Components.ActivityLog.Models.TrainingRecordChange
                        {
                            CreatedOn = DateTime.UtcNow,
                            DevelopmentKey = "",
                            OrganisationId = organisation?.Id,
                            EvidenceRecordGuidId = evidenceRecord.Id.Value,
                            Type = "Archived Record",
                            UserId = evidence.OwnerId,
                            BeforeValue = "Active",                         
                            AfterValue = "InActive",
                            CourseId = course.Id,
                            CreatedBy = userId                            
                        };
                        // Only "Edit" and "Add" set a Reason; any other method value leaves it
                        // unset.
                        if (method == "Edit")
                        {
                            change.Reason = "Expiry date amended by SkillsID";
                        }
                        else if (method == "Add")
                        {
                            change.Reason = "New record created by SkillsID";
                        }
                        context.TrainingRecordChange.Add(change);
                        // SaveChanges runs once per archived record, after that record's own Save,
                        // so a failure partway leaves the earlier records archived and logged.
                        context.SaveChanges();
                        #endregion
                    }
                }
            }


        }

        /// <summary>
        /// Reloads by Id through the provider; null input or a record without an Id gives null.
        /// </summary>
        public EvidenceRecord RetrieveTrainingRecord(EvidenceRecord evidence) {
            if (evidence != null && evidence.Id != null) {
                return TrainingRecordsProvider.RetrieveEvidenceById(evidence.Id.Value);
            }
            return null;
        }

        public TrainingRecordViewModel RetrieveTrainingRecordViewModelByEvidenceId(Guid id) {
            // Maps using whatever TopLevelOrg holds at the time; calling SetTopLevelOrg first
            // makes the parent-organisation fields relative to the user's top organisation.
            return SetViewModelDataFromEvidenceRecord(TrainingRecordsProvider.RetrieveEvidenceById(id), TopLevelOrg);
        }

        /// <summary>
        /// Reloads the record by the view model's Id and hands it to the EvidenceRecord overload; a
        /// null model, missing Id or unknown record does nothing.
        /// </summary>
        public void DeleteTrainingRecord(TrainingRecordViewModel viewModel, bool deactivateOnly) {
            if (viewModel != null) {
                if (viewModel.Id != null) {
                    var evidence = TrainingRecordsProvider.RetrieveEvidenceById(viewModel.Id.Value);
                    if (evidence != null) {
                        DeleteTrainingRecord(evidence, deactivateOnly);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the sequence to a list, then removes each entry through the view-model overload,
        /// so every record is looked up again by its Id.
        /// </summary>
        public void DeleteTrainingRecords(IEnumerable<TrainingRecordViewModel> records, bool deactivateOnly) {
            if (records.Any()) {
                var visibleRecords = records.ToList();
                foreach (var record in visibleRecords) {
                    DeleteTrainingRecord(record, deactivateOnly);
                }
            }
        }

        /// <summary>
        /// With deactivateOnly the provider only archives; otherwise its associated files and
        /// relationship links are removed after the record itself.
        /// </summary>
        public void DeleteTrainingRecord(EvidenceRecord evidence, bool deactivateOnly) {
            if (evidence != null) {
                TrainingRecordsProvider.DeleteTrainingRecord(evidence, deactivateOnly);
                if (!deactivateOnly) {
                    TrainingRecordsProvider.DeleteAssociatedFilesAndLinks(evidence);
                }
            }
        }

        #endregion

        #endregion

        #region Training Course Models 

        /// <summary>
        /// Builds and saves a new active course, then links it to one organisation and one
        /// category. ExpiryValue goes through Convert.ToInt32, so null gives 0 and non-numeric text
        /// throws FormatException; the unit name must match an ExpiryUnit member exactly, because
        /// this Enum.Parse call is case-sensitive.
        /// </summary>
        public Course CreateTrainingCourse(TrainingCourseViewModel viewModel) {
            var course = new Course();
            course.Status = CourseStatus.Active;
            // Trim(' ') removes spaces only, not tabs or line breaks.
            course.Title = viewModel.Name.Trim(' ');
            course.Description = viewModel.Description;
            course.ExpiryPeriodValue = Convert.ToInt32(viewModel.ExpiryValue);
            if (viewModel.SelectedTrainingCourseExpiryUnit != null) {
                course.ExpiryPeriodUnit =
                    (ExpiryUnit)
                    Enum.Parse(typeof (ExpiryUnit), viewModel.SelectedTrainingCourseExpiryUnit);
            }
            // The course is saved before its organisation and category links are written.
            course.Save();
            //link course to providing organisation
            SetOrganisation(course, viewModel.SelectedOrganisation);
            //link course to category
            SetCategory(course,
                        Category.GetById(viewModel.SelectedTrainingCourseCategory));
            return course;
        }

        /// <summary>
        /// Asks TrainingManagerContext whether the course is exposed; SetExposure writes that same
        /// state.
        /// </summary>
        protected bool GetExposure(Guid courseId) {
            using (var trainingManagerContext = new TrainingManagerContext()) {
                return trainingManagerContext.CourseIsExposed(courseId);
            }
        }

        /// <summary>
        /// Creates or updates a course from the form. Status text is parsed without regard to case
        /// and falls back to Active when it fails. Expiry is cleared and reparsed, the course is
        /// saved, then the organisation link is rewritten, the category replaced when found,
        /// keywords saved and exposure set.
        /// </summary>
        public Course SaveTrainingCourse(TrainingCourseViewModel viewModel, Course course = null) {
            if (course == null) {
                course = new Course();
            }
            var status = CourseStatus.Active;
            if (viewModel.SelectedStatus != null) {
                try {
                    // The third argument makes the match case-insensitive, so "deleted" maps to
                    // Deleted; unknown text throws and is caught below.
                    status = (CourseStatus) Enum.Parse(typeof (CourseStatus), viewModel.SelectedStatus, true);
                } catch (Exception) {
                    status = CourseStatus.Active;
                }
            }

            course.Status = status;
            course.Title = viewModel.Name.Trim(' ');
            course.Description = viewModel.Description;
            course.GroupName = viewModel.GroupName;
            course.SubGroupName = viewModel.SubGroupName;
            course.AllowApiUpdate = viewModel.ApiUpdateEnabled;
            course.ExpiryLimit = viewModel.ExpiryLimitEnabled;
            // Reset first so empty or non-numeric text clears an earlier period; "12" stores 12,
            // while "twelve" stores null.
            course.ExpiryPeriodValue = null;
            int value;
            if (Int32.TryParse(viewModel.ExpiryValue, out value))
            {
                course.ExpiryPeriodValue = value;
            }
            // The unit is set only when both unit and value text are present; an empty unit clears
            // it, and a unit posted with an empty value keeps the previously stored unit.
            if (!String.IsNullOrEmpty(viewModel.SelectedTrainingCourseExpiryUnit) && !String.IsNullOrEmpty(viewModel.ExpiryValue))
            {
                course.ExpiryPeriodUnit = (ExpiryUnit)
                    Enum.Parse(typeof(ExpiryUnit),
                                viewModel.SelectedTrainingCourseExpiryUnit);
            }
            if (String.IsNullOrEmpty(viewModel.SelectedTrainingCourseExpiryUnit)) {
                course.ExpiryPeriodUnit = null;
            }
            // The change comment is stored on the course with this save.
            course.Comment = viewModel.ChangeComment;
            course.Save();
            //link course to providing organisation
            SetOrganisation(course, viewModel.SelectedOrganisation);
            //link course to category		
            var category = Category.GetById(viewModel.SelectedTrainingCourseCategory);
            // An unknown category id leaves the existing category link in place, whereas
            // CreateTrainingCourse always rewrites it.
            if (category != null)
            {
                SetCategory(course, category);
            }
            var keywordsProvider = SaveKeywords(viewModel.Keywords, course, viewModel.SelectedOrganisation);
            // TempData carries the keyword errors to the next request.
            TempData["KeywordsError"] = keywordsProvider.Errors;
            SetExposure(viewModel.ExposeToExternal, course);
            return course;
        }

        /// <summary>
        /// Checked exposure creates the integration entry and unchecked deletes it; a course
        /// without an Id passes Guid.Empty.
        /// </summary>
        private void SetExposure(bool exposed, Course course) {
            using (var trainingManagerContext = new TrainingManagerContext()) {
                if (exposed) {
                    trainingManagerContext.CreateCourseIntegrationForCourse(course.Id.GetValueOrDefault());
                }
                else {
                    trainingManagerContext.DeleteCourseIntegrationForCourse(course.Id.GetValueOrDefault());
                }
            }
        }

        /// <summary>
        /// setAddable is true only for users in the SystemAdmin role; the provider saves the
        /// keyword text for the course and training provider and exposes its Errors afterwards.
        /// </summary>
        private CourseKeywordsProvider SaveKeywords(string keywords, Course course, Guid trainingProviderId) {
            var setAddable = User != null && User.IsInRole("SystemAdmin");
            var provider = new CourseKeywordsProvider(course, keywords, setAddable, trainingProviderId);
            provider.Save();
            return provider;
        }

        private List<SYNEMEX.PDL.Keywords.Domain.Keywords> GetKeywords(Course course) {
            var provider = new CourseKeywordsProvider(course);
            return provider.Keywords;
        }

        /// <summary>
        /// Joins keyword text with ", ", comparing each Id with the last keyword's Id to skip the
        /// trailing separator, so keywords a, b and c give "a, b, c"; no keywords give an empty
        /// string.
        /// </summary>
        private string GetKeywordsAsCommaList(Course course) {
            var keywords = "";
            var keywordsList = GetKeywords(course);
            if (keywordsList != null && keywordsList.Any()) {
                foreach (var keyword in keywordsList) {
                    keywords += keyword.Keyword;
                    if (!keyword.Id.Equals(keywordsList.Last().Id)) {
                        keywords += ", ";
                    }
                }
            }
            return keywords;
        }

        /// <summary>
        /// Soft delete: status becomes Deleted and the row stays; an unknown id returns null
        /// without saving anything.
        /// </summary>
        public Course DeleteTrainingCourse(Guid id) {
            var course = Course.GetById(id);
            if (course == null) {
                return null;
            }
            course.Status = CourseStatus.Deleted;
            course.Save();
            return course;
        }

        /// <summary>
        /// Sets the users highest level organisation in the hierarchy with the currently logged in user.
        /// Example, if your login user is a provider, then TopLevelOrg will be the org that you belong to.
        /// If your login user is a learning partner, then the TopLevelOrg will be the community partner (we hope) 
        /// that you belong to.
        /// </summary>
        /// <param name="user"></param>
        protected void SetTopLevelOrg(User user) {
            // Runs at most once per instance: once TopLevelOrg is set it is kept, even if a
            // different user is passed later.
            if (TopLevelOrg == null) {
                if (user == null) {
                    // With no user given, the user named by the request identity is looked up.
                    user = SYNEMEX.PDL.Users.Domain.User.GetByUserName(HttpContext.User.Identity.Name);
                }
                var usersOrg = GetUsersOrganisation(user);
                // TopLevelOrg becomes the top-level parent of the user's first organisation.
                TopLevelOrg = usersOrg.GetTopLevelParent<Organisation>();
            }
        }

        /// <summary>
        /// Replaces the course's CourseToOrganisation link by deleting existing ones and creating
        /// one; an unknown organisation id leaves the old link in place.
        /// </summary>
        protected void SetOrganisation(Course course, Guid organisationId) {
            var organisation = Organisation.GetById(organisationId);
            if (organisation != null) {
                RelationshipLink.DeleteBySourceObjectAndLinkName(course,
                                                                 TrainingManagerEnums.RelationshipLinkNames.
                                                                     CourseToOrganisation);
                RelationshipLink.CreateNoReturn(course, TrainingManagerEnums.RelationshipLinkNames.CourseToOrganisation,
                                                organisation);

            }
        }

        /// <summary>
        /// Always deletes existing CourseToCategory links and creates one to category;
        /// SaveTrainingCourse checks for a null category before calling, CreateTrainingCourse does
        /// not.
        /// </summary>
        protected void SetCategory(Course course, Category category) {
            //Update Category
            RelationshipLink.DeleteBySourceObjectAndLinkName(course,
                                                             TrainingManagerEnums.RelationshipLinkNames.
                                                                 CourseToCategory);
            RelationshipLink.CreateNoReturn(course, TrainingManagerEnums.RelationshipLinkNames.CourseToCategory, category);
        }

        /// <summary>
        /// Master courses plus the organisation's own courses, de-duplicated, then kept only when
        /// an availability link ties a course to the organisation; each course costs one provider
        /// lookup.
        /// </summary>
        protected List<Course> GetAllAvailableCourses(Organisation organisation) {
            return GetAllPossibleCoursesForOrg(organisation, true)
                .Where(course => GetAvailabilityForCourse(course, null, organisation)).ToList();
        }

        /// <summary>
        /// Approved masters followed by qualification masters, sorted by title.
        /// </summary>
        protected List<Course> GetAllAvailableMasterCourses() {
            return GetMasterCourses().OrderBy(a => a.Title).ToList();
        }

        /// <summary>
        /// Keeps top-level courses whose category, fetched again by name through CategoryProvider,
        /// is named like the Nsaa dictionary entry; returns null when the provider returns null.
        /// </summary>
        protected List<Course> GetTopLevelNsaApprovedCourses(Organisation usersOrg) {
            var courses = TrainingCoursesProvider.GetTopLevelCourses(usersOrg);
            if (courses != null) {
                return
                    courses.Where(
                        course =>
                        CategoryProvider.GetCategory(TrainingCoursesProvider.GetCourseCategory(course).Name).Name.Equals(
                            CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaa])).
                        ToList();
            }
            return null;
        }

        /// <summary>
        /// Same filter as GetTopLevelNsaApprovedCourses, using the Nsaq dictionary entry.
        /// </summary>
        protected List<Course> GetTopLevelNsaQualificationCourses(Organisation usersOrg) {
            var courses = TrainingCoursesProvider.GetTopLevelCourses(usersOrg);
            if (courses != null) {
                return
                    courses.Where(
                        course =>
                        CategoryProvider.GetCategory(TrainingCoursesProvider.GetCourseCategory(course).Name).Name.Equals(
                            CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaq])).
                        ToList();
            }
            return null;
        }

        /// <summary>
        /// An explicit organisation wins; otherwise viewModel.SelectedOrganisation is looked up.
        /// The result is false when no organisation is found or no availability link exists.
        /// </summary>
        public bool GetAvailabilityForCourse(Course course, TrainingCourseViewModel viewModel, Organisation organisation = null) {
            if (organisation == null)
            {
                organisation = Organisation.GetById(viewModel.SelectedOrganisation);
            }
            return organisation != null &&
                   CoursesProvider.GetAvailabilityLink(course, organisation) != null;
        }

        public RelationshipLink SetAsMaster(TrainingCourseViewModel viewModel, Course course) {
            //set master course
            var relationshipLink = CoursesProvider.CreateMasterRelationshipLink(course, viewModel.SelectedCategory);
            return relationshipLink;
        }

        public void RemoveMasterStatus(Course course) {
            CoursesProvider.DeleteMasterCourseLink(course);
        }

        /// <summary>
        /// The provider decides which courses count as linked to the given master.
        /// </summary>
        public List<Course> GetCoursesLinkedToMaster(Course masterCourse) {
            return CoursesProvider.GetCoursesForMasterCourse(masterCourse);
        }

        #endregion

        #region Training Records Models

        #region EvidenceRecord

        /// <summary>
        /// Turns a view model into a new, unsaved EvidenceRecord. An override date replaces
        /// ExpiryDate and sets ExpiryDateOverride. For a course with a maximum period, completion
        /// plus that period caps the expiry; a later expiry is cut to the cap with the override
        /// cleared and ValidityOverride set. Any exception gives null.
        /// </summary>
        private EvidenceRecord SetEvidenceDataFromViewModel(TrainingRecordViewModel viewModel) {
            if (viewModel != null) {
                try {
                    var expiryOverrideSet = false;
                    var expiryDate = viewModel.ExpiryDate;
                    if (viewModel.OverrideExpiryDate != null)
                    {
                        if (!String.IsNullOrEmpty(viewModel.OverrideExpiryDate.ToString()))
                        {
                            expiryDate = viewModel.OverrideExpiryDate.Value;
                            expiryOverrideSet = true;
                        }
                    }
                    DateTime? validityDate = null;
                    var validityOveride = false;
                    if(viewModel.AccreditedTrainingCourse != null)
                    {
                        if (viewModel.AccreditedTrainingCourse.Id != null)
                        {
                            using var context = new SYNEMEXContext();
                            // The maximum-period fields come from the Courses table through the
                            // context, not from the domain Course object.
                            var courseMeta = context.Courses.FirstOrDefault(a => a.CourseId == viewModel.AccreditedTrainingCourse.Id.Value);
                            if(courseMeta != null && courseMeta.MaxExpiryUnit != null && courseMeta.MaxExpiryValue != null)
                            {
                                var maxExpiry = TrainingRecordsProvider.CalculateExpiryDate(viewModel.CompletedDate, courseMeta.MaxExpiryUnit, courseMeta.MaxExpiryValue);
                                // With a 2 Year maximum and an expiry 3 years after completion,
                                // the expiry becomes completion plus 2 years, ExpiryDateOverride
                                // false, ValidityOverride true and ValidityDate the cap; an
                                // earlier expiry keeps its value and only records the cap in
                                // ValidityDate.
                                if (expiryDate > maxExpiry)
                                {
                                    expiryOverrideSet = false;
                                    validityDate = maxExpiry;
                                    expiryDate = maxExpiry;
                                    validityOveride = true;
                                }
                                else
                                {
                                    validityDate = maxExpiry;
                                }
                            }
                        }
                    }
                    var evidenceRecord = new EvidenceRecord();
                    evidenceRecord.Name = viewModel.Name;
                    evidenceRecord.Description = viewModel.Description;
                    evidenceRecord.OwnerId = viewModel.OwnerId;
                    evidenceRecord.CreatedByUserId = viewModel.CreatedByUserId;
                    evidenceRecord.CompletedDate = viewModel.CompletedDate;
                    evidenceRecord.ExpiryDate = expiryDate;
                    evidenceRecord.ExternalIdentifier = viewModel.ExternalIdentifier;
                    evidenceRecord.IsAccredited = viewModel.IsAccredited;
                    evidenceRecord.IsActive = viewModel.IsActive;
                    evidenceRecord.IsVerified = viewModel.IsVerified;
                    // A missing creation date falls back to now, while LastUpdated is always now.
                    evidenceRecord.RecordCreatedDate = viewModel.RecordCreatedDate ?? DateTime.Now;
                    evidenceRecord.RecordType = viewModel.SelectedItemType;
                    evidenceRecord.Source = viewModel.Source;
                    evidenceRecord.LastUpdated = DateTime.Now;
                    evidenceRecord.ExpiryDateOverride = expiryOverrideSet;
                    // CreatedBy is fixed text for every record built here, not the acting user's
                    // name.
                    evidenceRecord.CreatedBy = "Skills ID";
                    evidenceRecord.ExtensionReason = viewModel.ExtensionReason;
                    evidenceRecord.ValidityDate = validityDate;
                    evidenceRecord.ValidityOverride = validityOveride;
                    // Only a view model that has an Id carries it over; SaveTrainingRecord's
                    // organisation link step tests this Id after the add.
                    if (viewModel.Id.HasValue) {
                        evidenceRecord.Id = viewModel.Id;
                    }
                    return evidenceRecord;
                } catch (Exception) {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Same mapping and capping as SetEvidenceDataFromViewModel except that the Id is never
        /// copied, so the result is always a new record; a course id with no Courses row ends in
        /// the catch and gives null.
        /// </summary>
        private EvidenceRecord AddEvidenceDataFromViewModel(TrainingRecordViewModel viewModel)
        {
            if (viewModel != null)
            {
                try
                {
                    var expiryOverrideSet = false;
                    var expiryDate = viewModel.ExpiryDate;
                    if (viewModel.OverrideExpiryDate != null)
                    {
                        if (!String.IsNullOrEmpty(viewModel.OverrideExpiryDate.ToString()))
                        {
                            expiryDate = viewModel.OverrideExpiryDate.Value;
                            expiryOverrideSet = true;
                        }
                    }
                    DateTime? validityDate = null;
                    var validityOveride = false;
                    if (viewModel.AccreditedTrainingCourse != null)
                    {
                        if (viewModel.AccreditedTrainingCourse.Id != null)
                        {
                            using var context = new SYNEMEXContext();
                            var courseMeta = context.Courses.FirstOrDefault(a => a.CourseId == viewModel.AccreditedTrainingCourse.Id.Value);
                            if (courseMeta.MaxExpiryUnit != null && courseMeta.MaxExpiryValue != null)
                            {
                                var maxExpiry = TrainingRecordsProvider.CalculateExpiryDate(viewModel.CompletedDate, courseMeta.MaxExpiryUnit, courseMeta.MaxExpiryValue);
                                if (expiryDate > maxExpiry)
                                {
                                    expiryOverrideSet = false;
                                    validityDate = maxExpiry;
                                    expiryDate = maxExpiry;
                                    validityOveride = true;
                                }
                                else
                                {
                                    validityDate = maxExpiry;
                                }
                            }
                        }
                    }
                    var evidenceRecord = new EvidenceRecord();
                    evidenceRecord.Name = viewModel.Name;
                    evidenceRecord.Description = viewModel.Description;
                    evidenceRecord.OwnerId = viewModel.OwnerId;
                    evidenceRecord.CreatedByUserId = viewModel.CreatedByUserId;
                    evidenceRecord.CompletedDate = viewModel.CompletedDate;
                    evidenceRecord.ExpiryDate = expiryDate;
                    evidenceRecord.ExternalIdentifier = viewModel.ExternalIdentifier;
                    evidenceRecord.IsAccredited = viewModel.IsAccredited;
                    evidenceRecord.IsActive = viewModel.IsActive;
                    evidenceRecord.IsVerified = viewModel.IsVerified;
                    evidenceRecord.RecordCreatedDate = viewModel.RecordCreatedDate ?? DateTime.Now;
                    evidenceRecord.RecordType = viewModel.SelectedItemType;
                    evidenceRecord.Source = viewModel.Source;
                    evidenceRecord.LastUpdated = DateTime.Now;
                    evidenceRecord.ExpiryDateOverride = expiryOverrideSet;
                    evidenceRecord.CreatedBy = "Skills ID";
                    evidenceRecord.ExtensionReason = viewModel.ExtensionReason;
                    evidenceRecord.ValidityDate = validityDate;
                    evidenceRecord.ValidityOverride = validityOveride;
                    return evidenceRecord;
                }
                catch (Exception)
                {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the display model: copies the record's fields, loads its linked course and source
        /// organisation, resolves the extension reason text and works out the source organisation's
        /// parents relative to toplevelOrg. Any exception gives null, so lists built with this
        /// method can hold null entries.
        /// </summary>
        public TrainingRecordViewModel SetViewModelDataFromEvidenceRecord(EvidenceRecord evidence,
                                                                     Organisation toplevelOrg) {
            if (evidence != null) {
                try {
                    var returnModel = new TrainingRecordViewModel {
                        Id = evidence.Id,
                        Name = evidence.Name,
                        Description = evidence.Description,
                        OwnerId = evidence.OwnerId,
                        CreatedByUserId = evidence.CreatedByUserId,
                        CompletedDate = evidence.CompletedDate,
                        ExpiryDate = evidence.ExpiryDate,
                        ExternalIdentifier = evidence.ExternalIdentifier,
                        IsAccredited = evidence.IsAccredited,
                        IsActive = evidence.IsActive,
                        IsVerified = evidence.IsVerified,
                        RecordCreatedDate = evidence.RecordCreatedDate,
                        SelectedItemType = evidence.RecordType,
                        Source = evidence.Source,
                        UserId = evidence.OwnerId,
                        AccreditedTrainingCourse = GetAssociatedTrainingCourse(evidence),
                        SourceOrganisation = TrainingRecordsProvider.GetSourceOrganisation(evidence),
                        LastUpdated = evidence.LastUpdated,
                        ExpiryDateOverride = evidence.ExpiryDateOverride,
                        OverrideExpiryDate = evidence.OverrideExpiryDate
                    };
                    // ExtensionReason holds an ExtensionRule id; an id with no matching rule
                    // leaves ExtensionReasonString unset.
                    if(evidence.ExtensionReason != null)
                    {
                        using var context = new SYNEMEXContext();
                        var reason = context.ExtensionRule.FirstOrDefault(a => a.Id == evidence.ExtensionReason.Value);
                        if(reason != null)
                        {
                            returnModel.ExtensionReasonString = reason.Reason;
                        }
                    }
                    returnModel.CreatedBy = evidence.CreatedBy;
                    // The parent ids are set after the initializer because they need the
                    // SourceOrganisation it loaded.
                    returnModel.SourceOrganisationParentOrgs =
                     TrainingRecordsProvider.GetSourceOrganisationParentOrgIds(returnModel.SourceOrganisation, toplevelOrg);
                    // CurrentAdminIsInParentOrg comes from checking returnModel.Organisation
                    // against those parent ids.
                    returnModel.CurrentAdminIsInParentOrg =
                        TrainingRecordsProvider.OrganisationIsInListOfOrgsIds(returnModel.Organisation,
                                                                              returnModel.
                                                                                  SourceOrganisationParentOrgs);
                    
                    return returnModel;
                } catch (Exception) {
                    return null;
                }
            }
            return null;
        }
        #endregion

        #region TrainingCourse

        /// <summary>
        /// The exact-type check catches a TrainingRecordViewModel passed as an EvidenceRecord and
        /// rebuilds a plain record from it first. Returns null when no course is linked; the
        /// maximum-expiry fields are filled only when the Courses table has a row for the course.
        /// </summary>
        protected TrainingCourseViewModel GetAssociatedTrainingCourse(EvidenceRecord evidence) {
            if (evidence.GetType() == typeof (TrainingRecordViewModel)) {
                evidence = SetEvidenceDataFromViewModel(evidence as TrainingRecordViewModel);
            }
            var course = TrainingRecordsProvider.GetAssociatedTrainingCourse(evidence);
            if (course != null)
            {
                TrainingCourseViewModel viewModel = new TrainingCourseViewModel();
                using var context = new SYNEMEXContext();
                var courseObj = context.Courses.FirstOrDefault(a => a.CourseId == course.Id);
                viewModel.Id = course.Id;
                viewModel.Name = course.Title;
                viewModel.Description = course.Description;
                viewModel.ExpiryPeriodUnit = course.ExpiryPeriodUnit;
                viewModel.ExpiryPeriodValue = course.ExpiryPeriodValue;
                if (courseObj != null) {
                    viewModel.MaxExpiryValue = courseObj.MaxExpiryValue.ToString();
                    viewModel.MaxExpiryUnit = courseObj.MaxExpiryUnit;
                }

                return viewModel;
            }
            return null;
        }

        /// <summary>
        /// Convenience overload: resolves the user (the logged-in one by default), their
        /// organisation, the categories and the Nsaa, Nsaq and Other names, then forwards to the
        /// full builder with both master select lists.
        /// </summary>
        protected TrainingCourseViewModel GetTrainingCourseViewModel(TrainingCourseViewModel trainingCourseViewModel, Course course = null, User user = null) {
            if (user == null) {
                user = GetCurrentLoggedInUser();
            }
            var usersOrg = GetUsersOrganisation(user);
            var categories = CategoryProvider.GetTrainingCourseCategories();
            var categoriesList = CategoryProvider.GetTrainingCourseCategoriesAsSelectList();
            var approvedCategory = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaa];
            var qualificationCategory = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaq];
            var otherCategory = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Other];
            return GetTrainingCourseViewModel(usersOrg, categories, approvedCategory, qualificationCategory, otherCategory,
                                              trainingCourseViewModel, course, categoriesList,
                                              MasterNsaApprovedCoursesSelectList, MasterQualificationCoursesSelectList);
        }

        #region Organisations

        /// <summary>
        /// Resolves the user's first organisation and returns it together with its descendants.
        /// </summary>
        protected List<Organisation> GetOrganisationsForUser(User user) {
            var usersOrg = GetUsersOrganisation(user);
            return GetOrganisationsForUser(usersOrg);
        }

        protected List<Organisation> GetOrganisationsForUser(Organisation usersOrg) {
            if (usersOrg != null) {
                // Passes a non-breaking space as the indent text and 0 as the starting level.
                return Organisation.RecursivelyIndentChildrenByHierarchy(usersOrg, "\u00A0", 0);
            }
            return null;
        }

        /// <summary>
        /// Null when the user has no organisation; otherwise one item per organisation with Text =
        /// name and Value = Id text.
        /// </summary>
        protected List<SelectListItem> GetOrganisationsForUserAsSelectList(User user) {
            var organisations = GetOrganisationsForUser(user);
            if (organisations != null)
            {
                return ConvertOrganisationsListToSelectList(organisations);
            }
            return null;
        }

        protected List<SelectListItem> GetOrganisationsForUserAsSelectList(Organisation usersOrg) {
            var organisations = GetOrganisationsForUser(usersOrg);
            if (organisations != null)
            {
                return ConvertOrganisationsListToSelectList(organisations);
            }
            return null;
        }

        protected List<SelectListItem> ConvertOrganisationsListToSelectList(List<Organisation> organisations) {
            return organisations.Select(org => new SelectListItem { Text = org.Name, Value = org.Id.ToString() }).ToList();
        }

        #endregion

        /// <summary>
        /// Fills the course form model. Empty category texts default to the dictionary names,
        /// system admins lose the Other item from the category list, and null master lists default
        /// to the select-list properties. An empty selected organisation defaults to the user's
        /// own, and an existing course fills Id, name, description and keywords.
        /// </summary>
        public TrainingCourseViewModel GetTrainingCourseViewModel(Organisation usersOrg, List<Category> categoryTypes,
            string approvedCategoryText = "", string qualificationCategoryText = "", string otherCategoryText = "",
            TrainingCourseViewModel viewModel = null, Course course = null, List<System.Web.WebPages.Html.SelectListItem> categoriesList = null,
            List<SelectListItem> masterNsaApproved = null, List<SelectListItem> masterQualifications = null)
        {
            if (viewModel == null) {
                viewModel = new TrainingCourseViewModel();
            }
            if (string.IsNullOrEmpty(approvedCategoryText))
            {
                approvedCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaa];
            }
            viewModel.NsaApprovedCategoryText = approvedCategoryText;
            if (string.IsNullOrEmpty(qualificationCategoryText))
            {
                qualificationCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Nsaq];
            }
            viewModel.QualificationCategoryText = qualificationCategoryText;
            if (string.IsNullOrEmpty(otherCategoryText))
            {
                otherCategoryText = CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.Other];
            }
            viewModel.OtherCategoryText = otherCategoryText;
            if (categoriesList == null) {
                categoriesList = CategoryProvider.GetTrainingCourseCategoriesAsSelectList();
            }
            // The Other entry is found by its display text.
            var otherItem = categoriesList.FirstOrDefault(item => item.Text.Equals(viewModel.OtherCategoryText));
            try
            {
                // Remove with a null item returns false, and the try discards any error, so a
                // missing Other entry changes nothing.
                if (viewModel.IsSystemAdmin)
                {
                    categoriesList.Remove(otherItem);
                }
            }
            catch { }
            // The same list instance is stored, so the removal above is visible through the model.
            viewModel.TrainingCourseCategorySelectList = categoriesList;
            if (categoryTypes == null) {
                categoryTypes = CategoryProvider.GetTrainingCourseCategories();
            }
            viewModel.TrainingCourseCategories = categoryTypes;
            if (masterNsaApproved == null) {
                masterNsaApproved = MasterNsaApprovedCoursesSelectList;
            }
            viewModel.MasterNsaApprovedTrainingCourses = masterNsaApproved;
            if (masterQualifications == null)
            {
                masterQualifications = MasterQualificationCoursesSelectList;
            }
            viewModel.MasterQualificationTrainingCourses = masterQualifications;
            if (usersOrg != null) {
                viewModel.UsersOrganisation = usersOrg;
                viewModel.UsersOrganisationId = usersOrg.Id.GetValueOrDefault();
                viewModel.UsersOrganisationName = usersOrg.Name;
                // Only an unset selection (Guid.Empty) is replaced, so a posted choice survives
                // when the form is shown again.
                if (viewModel.SelectedOrganisation.Equals(Guid.Empty)) {
                    viewModel.SelectedOrganisation = usersOrg.Id.GetValueOrDefault();
                }
            }
            if (course != null) {
                viewModel.Id = course.Id;
                viewModel.Name = course.Title;
                viewModel.Description = course.Description;
                viewModel.Keywords = GetKeywordsAsCommaList(course);
                // Drops the course's own entry from both master lists; they are the same instances
                // held by the model, so the model shows the removal, and null lists are left
                // alone.
                RemoveCourseFromList(course, masterNsaApproved);
                RemoveCourseFromList(course, masterQualifications);
            }

            return viewModel;
        }

        /// <summary>
        /// Course choices are filled only when a user is given; otherwise the model is returned
        /// unchanged.
        /// </summary>
        public TrainingRecordViewModel SetupTrainingCourseViewModels(TrainingRecordViewModel viewModel, User user) {
            if (user != null) {
                viewModel.TrainingCoursesSearchViewModels = SetupTrainingCourseViewModels(user.Id.GetValueOrDefault(),
                                                                                          viewModel.
                                                                                              IsIndividualContractor);
            }
            return viewModel;
        }

        /// <summary>
        /// Gets courses for the user's organisation and, for an individual contractor with a lead
        /// organisation, appends that organisation's courses; errors while appending are swallowed
        /// and what was already found is kept. Duplicates stay; GetTrainingCoursesAjax removes them
        /// with DistinctBy.
        /// </summary>
        public List<TrainingCoursesSearchViewModel> SetupTrainingCourseViewModels(Guid userId, bool isIndividualContractor, bool getParentCourses = false) {
            var user = GetUserFromUserId(userId);
            var usersOrg = GetUsersOrganisation(user);
            var returnedData = GetTrainingCoursesSearchViewModels(user, usersOrg, getParentCourses);
            if (isIndividualContractor) {
                var leadOrganisation = IndividualsProvider.GetLeadOrganisationForUser(userId);
                if (leadOrganisation != null) {
                    if (leadOrganisation.Id.HasValue) {
                        try
                        {
                            if (returnedData == null)
                            {
                                returnedData = new List<TrainingCoursesSearchViewModel>();   
                            }
                            // getParentCourses is not passed for the lead organisation, so that
                            // lookup always searches downward and adds the top-level accredited
                            // courses.
                            returnedData.AddRange(GetTrainingCoursesSearchViewModels(user, leadOrganisation));
                        }
                        catch (Exception) { }
                    }
                }
            }
            return returnedData;
        }

        /// <summary>
        /// Searches the user's organisation tree downward, or upward through its ancestors when
        /// getParentCourses is set. Unless the user's organisation is the top level or
        /// getParentCourses is set, the top-level organisation's active courses in the "accredited"
        /// category are added. Null when the user has no organisation or no top level is found.
        /// </summary>
        public List<TrainingCoursesSearchViewModel> GetTrainingCoursesSearchViewModels(User recordUser, Organisation organisation, bool getParentCourses = false) {
            if (recordUser == null) {
                recordUser = GetCurrentLoggedInUser();
            }
            var usersOrg = GetUsersOrganisation(recordUser);
            // TopLevelOrg is set only when empty, so a value already held by this instance is
            // reused even for another user.
            if (TopLevelOrg == null) {
                TopLevelOrg = usersOrg?.GetTopLevelParent<Organisation>();
            }
            if (usersOrg == null || TopLevelOrg == null) {
                return null;
            }
            var combinedResults = GetCoursesSummaryData(usersOrg.Id.ToString(), true, usersOrg, null, null,
                                                        CourseStatus.Active.ToString(), null, getParentCourses);
            // At the top level the first query already covered the whole tree, so nothing is
            // added.
            if (usersOrg.Id.Equals(TopLevelOrg.Id)) {
                return combinedResults;
            }
            // A missing "accredited" category leaves categoryId empty; GetCoursesSummaryData then
            // skips the category filter and returns every active top-level course.
            var category = CategoryProvider.GetCategoryByShortCode("accredited");
            var categoryId = string.Empty;
            if (category != null)
            {
                var id = category.Id;
                if (id != null) categoryId = id.ToString();
            }
            if (!getParentCourses) {
                var topLevelOrgCourses = GetCoursesSummaryData(TopLevelOrg.Id.ToString(), false, TopLevelOrg, null,
                                                               categoryId, CourseStatus.Active.ToString(), null);
                combinedResults.AddRange(topLevelOrgCourses);
            }
            return combinedResults;
        }

        /// <summary>
        /// Runs a recursive SQL query over organisation Parent links and returns one row per course
        /// linked to an organisation in the result, with optional title, status and category
        /// filters. A set selectedOrganisation must be Guid text or new Guid throws
        /// FormatException; otherwise defaultOrganisation is the root.
        /// </summary>
        public List<TrainingCoursesSearchViewModel> GetCoursesSummaryData(string selectedOrganisation, bool isIncludeChildOganisations, Organisation defaultOrganisation, string name, string selectedCategory, string selectedStatus, string sortOrder, bool traverseUpwards = false) {
            List<TrainingCoursesSearchViewModel> records = new List<TrainingCoursesSearchViewModel>();

            var organisation = string.IsNullOrEmpty(selectedOrganisation)
                                   ? defaultOrganisation
                                   : Organisation.GetById(new Guid(selectedOrganisation));

            using (DbConnection connection = DatabaseProvider.CreateOpenConnection("defaultDatabase"))
            {
                DbCommand command = connection.CreateCommand();
                command.Connection = connection;
                // The connection is opened only when it is not already open.
                if (command.Connection.State != ConnectionState.Open)
                {
                    command.Connection.Open();
                }
                DbParameter rootOrgId = command.CreateParameter();
                rootOrgId.DbType = DbType.Guid;
                rootOrgId.ParameterName = "rootId";
                // The root organisation's id becomes @rootId for both query forms.
                rootOrgId.Value = organisation.Id;

                DbParameter includeChildren = command.CreateParameter();
                includeChildren.DbType = DbType.Boolean;
                includeChildren.ParameterName = "includeChildren";
                includeChildren.Value = isIncludeChildOganisations;

                string ordering = string.Empty;
                // Any sortOrder other than "name_desc" sorts by title ascending.
                if (sortOrder == "name_desc")
                {
                    ordering = " desc";
                }
                string whereWord = string.Empty;
                if (!String.IsNullOrEmpty(name))
                {
                    // The title filter is a parameterised LIKE with wildcards on both sides, so a
                    // name of " first " searches "%first%".
                    whereWord = " where c.title like @name";
                    var nameParameter = command.CreateParameter();
                    nameParameter.DbType = DbType.String;
                    nameParameter.ParameterName = "name";
                    nameParameter.Value = '%' + name.Trim() + '%';
                    command.Parameters.Add(nameParameter);
                }

                //in the interface the type is the same as database value but the user will always see Active or inactive
                string statusWord = string.Empty;
                if (!String.IsNullOrEmpty(selectedStatus))
                {
                    // The status test is placed through placeholder {1} on the
                    // course-to-organisation join condition rather than in a WHERE clause; with an
                    // inner join the rows kept are the same.
                    statusWord = " and c.status = @status";
                    var statusParameter = command.CreateParameter();
                    statusParameter.DbType = DbType.String;
                    statusParameter.ParameterName = "status";
                    statusParameter.Value = selectedStatus;
                    command.Parameters.Add(statusParameter);
                }

                Guid categoryGuid;
                String categorySearchClause = string.Empty;
                // Only valid Guid text turns on the category filter; empty or malformed text
                // searches every category.
                if (Guid.TryParse(selectedCategory, out categoryGuid))
                {
                    categorySearchClause = "and cat.categoryId = @catId";
                    var catIdParameter = command.CreateParameter();
                    catIdParameter.DbType = DbType.Guid;
                    catIdParameter.ParameterName = "catId";
                    catIdParameter.Value = categoryGuid;
                    command.Parameters.Add(catIdParameter);
                }
                // Downward form: the anchor is the root at level 0, and each recursive step adds
                // organisations whose Parent link points at one already found, skipping terminated
                // ones. With @includeChildren = 0 the recursive part returns nothing, so only the
                // root's courses come back. Placeholders: {0} title filter, {1} status, {2}
                // category, {3} sort direction.
                command.CommandText = String.Format(@"
WITH organisations (id, name, parent, level)
AS
(
	SELECT o.Id as Id, o.name,cast(null as uniqueidentifier) as Parent, 0 AS LEVEL FROM
	dbo.tbl_organisations as o
	WHERE o.id = @rootId
	UNION ALL
	SELECT rl.sourceObjectID as Id, o3.name, rl.targetObjectID as Parent, Level + 1
	FROM tbl_relationshipLinks as rl
	INNER JOIN organisations as o2 on rl.targetObjectID = o2.id and rl.linkName = 'Parent' and rl.targetObjectType = 'SYNEMEX.PDL.Organisations.Domain.Organisation, SYNEMEX.PDL.Organisations.Domain, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null' and rl.sourceObjectType = 'SYNEMEX.PDL.Organisations.Domain.Organisation, SYNEMEX.PDL.Organisations.Domain, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null'
	INNER JOIN dbo.tbl_organisations as o3 on rl.sourceObjectID = o3.id and o3.terminated is null
	WHERE @includeChildren = 1
)
SELECT c.courseId,  c.title, o.name, cat.name, c.status, c.GroupName, c.SubGroupName from dbo.cour_course as c
inner join dbo.tbl_relationshipLinks as c2o on c2o.sourceObjectID = c.courseId and c2o.linkName = 'CourseToOrganisation' {1}
inner join organisations as o on c2o.targetObjectID = o.id
inner join dbo.tbl_relationshipLinks as c2cat on c2cat.sourceObjectID = c.courseId and c2cat.linkName = 'CourseToCategory'
inner join dbo.ct_category as cat on c2cat.targetObjectID = cat.categoryId {2}
{0}
order by c.title {3}
", whereWord, statusWord, categorySearchClause, ordering);
                if (traverseUpwards)
                {
                    // Upward form: the recursion follows Parent links from child to parent,
                    // collecting the root and its unterminated ancestors; it does not test
                    // @includeChildren.
                    command.CommandText = String.Format(@"
WITH organisations (id, name, parent, level)
AS
(
	SELECT o.Id as Id, o.name,cast(null as uniqueidentifier) as Parent, 0 AS LEVEL FROM
	dbo.tbl_organisations as o
	WHERE o.id = @rootId
	UNION ALL
	SELECT rl.targetObjectID as Id, o3.name, rl.sourceObjectID as Parent, Level + 1
	FROM tbl_relationshipLinks as rl
	INNER JOIN organisations as o2 on rl.sourceObjectID = o2.id and rl.linkName = 'Parent' 
		and rl.targetObjectType = 'SYNEMEX.PDL.Organisations.Domain.Organisation, SYNEMEX.PDL.Organisations.Domain, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null' 
		and rl.sourceObjectType = 'SYNEMEX.PDL.Organisations.Domain.Organisation, SYNEMEX.PDL.Organisations.Domain, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null'
	INNER JOIN dbo.tbl_organisations as o3 on rl.targetObjectID = o3.id and o3.terminated is null
)
SELECT c.courseId,  c.title, o.name, cat.name, c.status, c.GroupName, c.SubGroupName from dbo.cour_course as c
inner join dbo.tbl_relationshipLinks as c2o on c2o.sourceObjectID = c.courseId and c2o.linkName = 'CourseToOrganisation' {1}
inner join organisations as o on c2o.targetObjectID = o.id
inner join dbo.tbl_relationshipLinks as c2cat on c2cat.sourceObjectID = c.courseId and c2cat.linkName = 'CourseToCategory'
inner join dbo.ct_category as cat on c2cat.targetObjectID = cat.categoryId {2}
{0}
order by c.title {3}
", whereWord, statusWord, categorySearchClause, ordering);
                }
                command.Parameters.Add(rootOrgId);
                command.Parameters.Add(includeChildren);
                DbDataReader reader = command.ExecuteReader();
                try
                {
                    while (reader.Read())
                    {
                        // Columns are read by position in SELECT order: course id, title,
                        // organisation name, category name, status, group and sub-group; every row
                        // carries the searched root organisation as UsersOrganisation.
                        var courseRecord = new TrainingCoursesSearchViewModel
                        {
                            Id = Guid.Parse(reader[0].ToString()),
                            CourseName = reader[1].ToString(),
                            CourseOrganisation = reader[2].ToString(),
                            CourseCategory = reader[3].ToString(),
                            CourseStatus = reader[4].ToString(),
                            GroupName = reader[5].ToString(),
                            SubGroupName = reader[6].ToString(),
                            UsersOrganisation = organisation
                        };
                        records.Add(courseRecord);
                    }
                }
                finally
                {
                    // The reader is disposed even when a row fails to parse; the connection is
                    // disposed by the enclosing using block.
                    if (reader != null) reader.Dispose();

                }
            }
            return records;
        }

        /// <summary>
        /// True only when the organisation has an AllowUpdate metadata item whose value converts to
        /// true; no item means false.
        /// </summary>
        public bool GetAllowUpdateForOrganisation(Organisation organisation) {
            var metaDataItem = GetAllowUpdateMetadataitem(organisation);
            return metaDataItem != null && Convert.ToBoolean(metaDataItem.Value);
        }

        /// <summary>
        /// Reads the "ValidityPeriod" metadata row for the organisation; no row means false,
        /// otherwise the result is Convert.ToBoolean of its value.
        /// </summary>
        public bool GetAllowValidityPeriods(Organisation organisation)
        {
            var allowed = false;
            using var context = new SYNEMEXContext();
            var metaDataItem = context.ObjectMetaData.FirstOrDefault(a => a.Name == "ValidityPeriod" && a.ObjectId == organisation.Id);
            if(metaDataItem != null)
            {
                return Convert.ToBoolean(metaDataItem.Value);
            }
            return allowed;
        }

        /// <summary>
        /// SingleOrDefault throws InvalidOperationException when the organisation has more than one
        /// AllowUpdate item.
        /// </summary>
        protected MetaDataItem GetAllowUpdateMetadataitem(Organisation organisation) {
            var metaDataItem =
                MetaDataItem.GetByKeyForObject(organisation, MetaKeys.AllowUpdate).SingleOrDefault();
            return metaDataItem;
        }

        /// <summary>
        /// Removes the first item whose Value equals the course Id's text form; a null course or
        /// list does nothing.
        /// </summary>
        public void RemoveCourseFromList(Course course, List<SelectListItem> list) {
            if (course == null || list == null) {
                return;
            }
            else {
                var item = list.Find(listItem => listItem.Value.Equals(course.Id.ToString()));
                if (item != null) {
                    list.Remove(item);
                }
            }
        }

        public bool CourseIsAvailableToOrgs(Course course) {
            return CoursesProvider.CourseIsAvailableToOrganisations(course);
        }

        // overload for lists of organisations (not just provider organisations)
        public List<Course> GetAllPossibleCoursesForOrg(List<Organisation> organisations, bool includeMasterCourses = false) {
            // Master courses first when requested, then the organisations' courses; Distinct keeps
            // first occurrences under Course's equality, and no courses give an empty list, never
            // null.
            List<Course> courses = new List<Course>();
            List<Course> returnedCourses = new List<Course>();
            if (includeMasterCourses) {
                courses = AddMasterCourses(courses);
            }
            courses.AddRange(TrainingCoursesProvider.GetCoursesForOrganisation(organisations));
            if (courses.Any()) {
                returnedCourses = courses.Distinct().ToList();
            }
            return returnedCourses;
        }

        // overloaded to just accept the usersOrg organisation
        public List<Course> GetAllPossibleCoursesForOrg(Organisation organisation, bool includeMasterCourses) {
            // Single-organisation counterpart of the list overload, with the same ordering and
            // de-duplication.
            List<Course> courses = new List<Course>();
            List<Course> returnedCourses = new List<Course>();
            if (includeMasterCourses) {
                courses = AddMasterCourses(courses);
            }
            courses.AddRange(TrainingCoursesProvider.GetCoursesForOrganisation(organisation));
            if (courses.Any()) {
                returnedCourses = courses.Distinct().ToList();
            }
            return returnedCourses;
        }

        public List<Course> GetMasterCourses() {
            // Each call queries both master lists again through their properties.
            var courses = new List<Course>();
            courses.AddRange(MasterNsaApprovedCourses);
            courses.AddRange(MasterQualificationCourses);
            return courses;
        }

        public List<Course> AddMasterCourses(List<Course> courses) {
            #region Add Master Courses to the list

            // Appends to the caller's list and returns that same instance.
            courses.AddRange(MasterNsaApprovedCourses);
            courses.AddRange(MasterQualificationCourses);

            #endregion
            return courses;
        }

        #endregion

        #region Supporting Files


        /// <summary>
        /// Returns the text after the last dot, so "report.final.pdf" gives "pdf"; with no dot
        /// LastIndexOf gives -1 and the whole name is returned.
        /// </summary>
        private string GetFileExtension(string name) {
            var lastDot = name.LastIndexOf('.');
            return name.Substring(lastDot + 1);
        }

        /// <summary>
        /// When the registered IResourceDao is the timestamping file-system type, the last 20
        /// characters of the stored name are removed before display; any other DAO returns the name
        /// unchanged.
        /// </summary>
        private string CheckForTimestampAndStrip(string resourceName) {
            var resource = IoC.Resolve("IResourceDao");
            if (resource.GetType() == typeof (SYNEMEX.PDL.InputOutput.DAO.ResourceDaoInFileSystemWithTimeStamp)) {

                //strip ticks and characters from the filename

                return resourceName.Substring(0, resourceName.Length - 20);
            }
            return resourceName;
        }

        /// <summary>
        /// Same registration check as CheckForTimestampAndStrip, returned as a bool.
        /// </summary>
        public bool DaoAddsTimestamp() {
            var resource = IoC.Resolve("IResourceDao");
            return resource.GetType() == typeof (SYNEMEX.PDL.InputOutput.DAO.ResourceDaoInFileSystemWithTimeStamp);
        }

        /// <summary>
        /// Copies the upload into memory and keeps only the file-name part of the client-supplied
        /// name through Path.GetFileName.
        /// </summary>
        public Resource CreateResourceFromPostedFile(HttpPostedFileBase file, Guid userId) {
            MemoryStream target = new MemoryStream();
            file.InputStream.CopyTo(target);

            return CreateResource(userId, target, Path.GetFileName(file.FileName));
        }

        public Resource CreateResource(Guid userId, Stream target, string fileName) {
            // Whether a new resource is created for this name is decided by
            // Resource.CreateIfNotExistsAndNameNotMatch.
            return Resource.CreateIfNotExistsAndNameNotMatch(userId, target, fileName);
        }

        #endregion

        public List<TrainingRecordViewModel> GetAllTrainingRecordViewModelsForUser(User user) {
            var trainingRecordViewModels = new List<TrainingRecordViewModel>();
            // TopLevelOrg is set for this user before mapping because the mapper reads it; entries
            // are null where mapping failed.
            SetTopLevelOrg(user);
            var trainingRecords = TrainingRecordsProvider.GetAllTrainingRecordsForUser(user);
            trainingRecordViewModels.AddRange(
                trainingRecords.Select(
                    record => SetViewModelDataFromEvidenceRecord(record, TopLevelOrg)));
            return trainingRecordViewModels;
        }

        protected User GetCurrentLoggedInUser() {
            // The user is looked up by the request identity's name.
            IIdentity identity = HttpContext.User.Identity;

            return SYNEMEX.PDL.Users.Domain.User.GetByUserName(identity.Name);
        }

        protected Organisation GetOrganisation(User user) {
            return Organisation.GetFirstOrganisationForUser(user.Id.GetValueOrDefault());
        }

        protected User GetUserFromUserName(string username) {
            return SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
        }

        protected User GetUserFromUserId(Guid id) {
            return SYNEMEX.PDL.Users.Domain.User.GetById(id);
        }

        protected bool CheckNameGiven(string name) {
            return !String.IsNullOrEmpty(name);
        }

        public Organisation GetUsersOrganisation(User user) {
            // Null for a null user or an Id equal to Guid.Empty; otherwise the user's first
            // organisation.
            if (user != null && user.Id != Guid.Empty) {
                return Organisation.GetFirstOrganisationForUser(user.Id.GetValueOrDefault());
            }
            return null;
        }

        public ExpiryUnit GetExpiryUnitByName(string name) {
            // Exact, case-sensitive match on "Day", "Month" or "Year"; anything else, null
            // included, gives Day.
            switch (name) {
                case "Day": {
                        return ExpiryUnit.Day;
                    }
                case "Month": {
                        return ExpiryUnit.Month;
                    }
                case "Year": {
                        return ExpiryUnit.Year;
                    }
                default: {
                        return ExpiryUnit.Day;
                    }
            }
        }

        public TrainingManagerEnums.TrainingCourseExpiryUnit GetSelectedExpiryUnitByName(string name)
        {
            // Same names and Day fallback as GetExpiryUnitByName, mapped into the
            // TrainingManagerEnums unit type.
            switch (name)
            {
                case "Day":
                    {
                        return TrainingManagerEnums.TrainingCourseExpiryUnit.Day;
                    }
                case "Month":
                    {
                        return TrainingManagerEnums.TrainingCourseExpiryUnit.Month;
                    }
                case "Year":
                    {
                        return TrainingManagerEnums.TrainingCourseExpiryUnit.Year;
                    }
                default:
                    {
                        return TrainingManagerEnums.TrainingCourseExpiryUnit.Day;
                    }
            }
        }

        public TrainingRecordViewModel SetViewModelReferenceId(TrainingRecordViewModel viewModel, string referenceId) {
            // Overwrites ExternalIdentifier and returns the same instance rather than a copy.
            viewModel.ExternalIdentifier = referenceId;
            return viewModel;
        }

        #region Ordering

        /// <summary>
        /// Deferred ordering by creation date with name as the tiebreaker, both in the chosen
        /// direction; nothing is sorted until the result is enumerated.
        /// </summary>
        public IEnumerable<TrainingRecordViewModel> OrderByCreatedDate(List<TrainingRecordViewModel> viewModels, bool ascending = true) {
            if (!ascending) {
                return
                    viewModels.OrderByDescending(model => model.RecordCreatedDate).ThenByDescending(
                        model => model.Name);
            }
            return viewModels.OrderBy(model => model.RecordCreatedDate).ThenBy(model => model.Name);
        }

        /// <summary>
        /// Name first, with creation date as the tiebreaker in the same direction.
        /// </summary>
        public IEnumerable<TrainingRecordViewModel> OrderByName(List<TrainingRecordViewModel> viewModels, bool ascending = true) {
            if (!ascending) {
                return
                    viewModels.OrderByDescending(model => model.Name).ThenByDescending(
                        model => model.RecordCreatedDate);
            }
            return viewModels.OrderBy(model => model.Name).ThenBy(model => model.RecordCreatedDate);
        }

        #endregion

        /// <summary>
        /// Filters the model's records, then orders them. A specific type keeps only verified
        /// records of that type, "Unverified" keeps unverified records plus any whose type is
        /// "Unverified", and "All" keeps everything; so with type X selected, an unverified X
        /// record is hidden.
        /// </summary>
        public TrainingRecordsResultsViewModel SortTrainingRecords(
            TrainingRecordsResultsViewModel trainingRecordsResultsViewModel) {
            var trainingRecordViewModels = trainingRecordsResultsViewModel.TrainingRecordViewModels;
            string selectedSortByItemType = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsBy;
            var trainingRecordModels = new List<TrainingRecordViewModel>();
            //if were not getting all records or unverified records
            if (selectedSortByItemType != "All" && selectedSortByItemType != "Unverified")
            {
                trainingRecordModels.AddRange(
                    trainingRecordViewModels.Where(
                        trainingRecordViewModel => trainingRecordViewModel.SelectedItemType.Equals(selectedSortByItemType) && trainingRecordViewModel.IsVerified));
            }
                //if were not getting all records
            else if (selectedSortByItemType == "Unverified")
            {
                trainingRecordModels.AddRange(
                    trainingRecordViewModels.Where(
                        trainingRecordViewModel => trainingRecordViewModel.IsVerified == false || trainingRecordViewModel.SelectedItemType == "Unverified"));
            }
            else {
                trainingRecordModels = trainingRecordViewModels;
            }
            trainingRecordsResultsViewModel.TrainingRecordViewModels = trainingRecordModels;
            // Ordering runs after the filtered list is written back, because OrderTrainingRecords
            // reads the list from the model.
            var orderedList = OrderTrainingRecords(trainingRecordsResultsViewModel);
            trainingRecordsResultsViewModel.TrainingRecordViewModels = orderedList;
            return trainingRecordsResultsViewModel;
        }

        /// <summary>
        /// Sorts by the selected field; only the Ascending direction value sorts ascending and
        /// anything else sorts descending. A field value with no case returns the list unchanged,
        /// and record type sorts by its text with no tiebreaker.
        /// </summary>
        private List<TrainingRecordViewModel> OrderTrainingRecords(
            TrainingRecordsResultsViewModel trainingRecordsResultsViewModel) {
            var models = trainingRecordsResultsViewModel.TrainingRecordViewModels;
            var orderedModels = models;
            switch (trainingRecordsResultsViewModel.SelectedOrderTrainingRecordsByValue) {
                case TrainingRecordsResultsViewModel.OrderTrainingRecordsByValue.DateCompleted: {
                        orderedModels = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsDirectionValue.
                                                                   Equals(TrainingRecordsResultsViewModel.
                                                                              SortTrainingRecordsDirectionValue.
                                                                              Ascending)
                                        ? models.OrderBy(model => model.CompletedDate).ThenBy(model => model.Name).
                                              ToList()
                                        : models.OrderByDescending(model => model.CompletedDate).ThenByDescending(
                                            model => model.Name).ToList();
                        break;
                    }
                case TrainingRecordsResultsViewModel.OrderTrainingRecordsByValue.DateCreated: {
                        orderedModels = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsDirectionValue.
                                                                   Equals(TrainingRecordsResultsViewModel.
                                                                              SortTrainingRecordsDirectionValue.
                                                                              Ascending)
                                        ? models.OrderBy(model => model.RecordCreatedDate).ThenBy(model => model.Name).
                                              ToList()
                                        : models.OrderByDescending(model => model.RecordCreatedDate).
                                              ThenByDescending(model => model.Name).ToList();
                        break;
                    }
                case TrainingRecordsResultsViewModel.OrderTrainingRecordsByValue.ExpiryDate: {
                        orderedModels = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsDirectionValue.
                                                                   Equals(TrainingRecordsResultsViewModel.
                                                                              SortTrainingRecordsDirectionValue.
                                                                              Ascending)
                                        ? models.OrderBy(model => model.ExpiryDate).ThenBy(model => model.Name).ToList()
                                        : models.OrderByDescending(model => model.ExpiryDate).ThenByDescending(
                                            model => model.Name).ToList();
                        break;
                    }
                case TrainingRecordsResultsViewModel.OrderTrainingRecordsByValue.Name: {
                        orderedModels = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsDirectionValue.
                                                                   Equals(TrainingRecordsResultsViewModel.
                                                                              SortTrainingRecordsDirectionValue.
                                                                              Ascending)
                                        ? models.OrderBy(model => model.Name).ThenBy(model => model.CompletedDate).
                                              ToList()
                                        : models.OrderByDescending(model => model.Name).ThenByDescending(
                                            model => model.CompletedDate).ToList();
                        break;
                    }
                case TrainingRecordsResultsViewModel.OrderTrainingRecordsByValue.RecordType: {
                        orderedModels = trainingRecordsResultsViewModel.SelectedSortTrainingRecordsDirectionValue.
                                                                   Equals(TrainingRecordsResultsViewModel.
                                                                              SortTrainingRecordsDirectionValue.
                                                                              Ascending)
                                        ? models.OrderBy(model => model.RecordType.ToString()).ToList()
                                        : models.OrderByDescending(model => model.RecordType.ToString()).ToList();
                        break;
                    }
            }
            return orderedModels;
        }

        /// <summary>
        /// Loads every record the owner has linked to the course through TrainingRecordToCourse,
        /// newest completion first, with the course's update and expiry settings. Nulls map to
        /// defaults: ExpiryValue -1, unit and status empty, both flags false and ExpiryDate null;
        /// CompletedDate is converted with no null check, so it has to be present.
        /// </summary>
        private List<EvidenceCourseModel> GetEvidenceCourses(Guid courseId, Guid ownerId) 
        {
	        var models = new List<EvidenceCourseModel>();
            var command = new SqlCommand(@"SELECT [evidenceRecordId], c.courseId, c.AllowApiUpdate, c.expiryValue, c.expiryUnit,c.ExpiryLimit,c.status, er.CompletedDate, er.expiryDate
  FROM [dbo].[er_evidenceRecord] as er
  INNER JOIN dbo.tbl_relationshipLinks as rl ON er.[evidenceRecordId] = rl.sourceObjectId
  INNER JOIN dbo.cour_course as c ON rl.[targetObjectId] = c.courseId
  WHERE ownerId = @UserId AND rl.LinkName = 'TrainingRecordToCourse' AND c.courseId = @CourseId
  ORDER BY er.CompletedDate DESC
");

        // Both ids are typed uniqueidentifier parameters bound to @CourseId and @UserId in the
        // query.
        command.Parameters.Add("@CourseId", SqlDbType.UniqueIdentifier).Value = courseId;
        command.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier).Value = ownerId;

        using (var reader = DB.ExecuteReader(command))
        {
            while(reader.Read())
            {
                var evidenceCourseRecord = new EvidenceCourseModel();
                evidenceCourseRecord.CourseId = new Guid(reader["courseId"].ToString());
                evidenceCourseRecord.EvidenceRecordId = new Guid(reader["evidenceRecordId"].ToString());
                // IsDBNull is tested by column position and values are read by name; positions 2,
                // 3, 4, 5, 6 and 8 follow the SELECT list order.
                evidenceCourseRecord.AllowApiUpdate = !reader.IsDBNull(2) && Convert.ToBoolean(reader["AllowApiUpdate"].ToString());
                evidenceCourseRecord.ExpiryValue = reader.IsDBNull(3)
                                                        ? -1
                                                        : Convert.ToInt32(reader["expiryValue"].ToString());
                evidenceCourseRecord.ExpiryUnit = reader.IsDBNull(4) ? "" : reader["expiryUnit"].ToString();
                evidenceCourseRecord.Status = reader.IsDBNull(6) ? "" : reader["status"].ToString();
                evidenceCourseRecord.ExpiryLimit = !reader.IsDBNull(5) && Convert.ToBoolean(reader["ExpiryLimit"].ToString());
                evidenceCourseRecord.CompletedDate = Convert.ToDateTime(reader["CompletedDate"].ToString());
                evidenceCourseRecord.ExpiryDate = !reader.IsDBNull(8) ? (DateTime?)Convert.ToDateTime(reader["ExpiryDate"].ToString()) : null;
                models.Add(evidenceCourseRecord);
            }
            reader.Close();
        }
        DB.CloseConnection(command.Connection);
        return models;
	}

        #region Json Results

        /// <summary>
        /// main ajax call to save the training record
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="dateCompleted"></param>
        /// <param name="dateExpires"></param>
        /// <param name="itemType"></param>
        /// <param name="supportingFiles"></param>
        /// <param name="id"></param>
        /// <param name="notificationText1"></param>
        /// <param name="notificationText2"></param>
        /// <param name="courseId"></param>
        /// <param name="provider"></param>
        /// <param name="verify"></param>
        /// <param name="username"></param>
        /// <param name="userId"></param>
        /// <param name="overrideExpiryDate"></param>
        /// <param name="reason"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public ActionResult AddTrainingRecordViaAjax(string name, string description, string dateCompleted, string dateExpires, string itemType, string[] supportingFiles, string id, string notificationText1, string notificationText2, Guid? courseId, string provider, bool verify, string username, Guid? userId = null, string overrideExpiryDate = "", Guid? reason = null, string method = "") {
            // Resolves the owner by userId, else by username, validates the posted fields, fills
            // expiry from the course when needed and saves through SaveTrainingRecord. The answer
            // is JSON text built by hand and handed to Json as a string: success looks like
            // {"result" : true, "resultText" : ..., "id" : ..., "userId" : ..., "name" : ...,
            // "expired" : false}.
            EvidenceRecord evidence = null;
            var loggedInUser = GetCurrentLoggedInUser();
            var returnHtml = @"{";
            var resultText = "false";
            // With no usable userId, an empty username ends at once with {"result" : false}; an
            // unknown user also falls through to false.
            if (userId == null || userId == Guid.Empty)
            {
                if (String.IsNullOrEmpty(username)){
                    return Json(returnHtml + "\"result\" : " + resultText + "}",
                        JsonRequestBehavior.AllowGet);
                }
            }
            User user = null;
            // The id wins, and the username is only tried when the id finds nobody.
            if (userId != null)
            {
                user = SYNEMEX.PDL.Users.Domain.User.GetById(userId.Value);
            }
            if (user == null && !String.IsNullOrEmpty(username))
            {
                user = GetUserFromUserName(username);
            }
            if (user != null)
            {
                var viewModel = new TrainingRecordViewModel
                {
                    OwnerId = user.Id.GetValueOrDefault(),
                    UserName = user.UserName,
                    Name = name,
                    Description = description,
                    CreatedByUserId = loggedInUser.Id.GetValueOrDefault(),
                    SelectedItemType = itemType,
                    Source = provider,
                    IsVerified = verify,
                    ExtensionReason = reason
                };
                // The owner's organisation by default; individual contractors use their lead
                // organisation, which SaveTrainingRecord then links.
                viewModel.Organisation = viewModel.OwnerOrganisation;
                var isIndividualContractor =
                    IndividualsProvider.UserIsAnIndividualContractor(user.Id.GetValueOrDefault());
                if (isIndividualContractor)
                {
                    viewModel.Organisation =
                        IndividualsProvider.GetLeadOrganisationForUser(user.Id.GetValueOrDefault());
                }
                //if its an edit set the id
                if (!String.IsNullOrEmpty(id))
                {
                    viewModel.Id = new Guid(id);
                }
                var errorModels = new Dictionary<string, string>();
                // Raw date text is handed to the validator keyed by member name, so format errors
                // are reported before any parsing here.
                if (!String.IsNullOrEmpty(dateExpires))
                {
                    errorModels.Add("ExpiryDate", dateExpires);
                }
                if (!String.IsNullOrEmpty(overrideExpiryDate))
                {
                    errorModels.Add("OverrideExpiryDate", overrideExpiryDate);
                }
                DateTime completedDate;
                // An unparsable completion date leaves CompletedDate at the model default, and
                // completedDate becomes DateTime.MinValue for SetExpiryIfRequired.
                if (DateTime.TryParse(dateCompleted, out completedDate))
                {
                    viewModel.CompletedDate = completedDate;
                }
                var validationResultObject = ValidationResultObject.ValidateViewModel(viewModel, errorModels);
                // A non-null error dictionary means nothing is saved: each entry becomes
                // {"ElementId" : key, "Message" : text}, a comma follows every pair except the one
                // equal to Last(), and result becomes null.
                if (validationResultObject != null && validationResultObject.ErrorToMemberDictionary != null)
                {
                    returnHtml += "\"errors\": [";
                    foreach (var memberKeyValuePair in validationResultObject.ErrorToMemberDictionary)
                    {
                        returnHtml += "{\"ElementId\" : \"" + memberKeyValuePair.Key + "\", \"Message\" : \"" +
                                      memberKeyValuePair.Value + "\"}";
                        if (!memberKeyValuePair.Equals(
                            validationResultObject.ErrorToMemberDictionary.Last()))
                        {
                            returnHtml += ", ";
                        }
                    }
                    returnHtml += "],";
                    resultText = "null";
                }
                else
                {
                    if (courseId != null && courseId != Guid.Empty)
                    {
                        // With a course chosen the Id is dropped, so the save always creates a new
                        // record, even from an edit; ArchiveCourses then deactivates the owner's
                        // older records for that course.
                        viewModel.Id = null;
                    }
                    SetExpiryIfRequired(viewModel, dateExpires, completedDate, overrideExpiryDate, courseId, reason);
                    // Computed after SetExpiryIfRequired so it sees the course-derived date; a
                    // null ExpiryDate compares false and reports not expired.
                    var expired = viewModel.ExpiryDate < DateTime.Now;
                    try
                    {
                        if (String.IsNullOrEmpty(method))
                        {
                            method = "Add";
                        }
                        // method defaults to "Add"; EditTrainingRecordViaAjax passes "Edit", which
                        // picks the archive log reason.
                        evidence = SaveTrainingRecord(viewModel, method);
                    }
                    catch (Exception ex)
                    {
                        NotificationErrorMessage = NotificationErrorMessage + ": " + ex.Message;
                    }
                    finally
                    {
                        //if the notification text is empty then the default one is used
                        if (String.IsNullOrEmpty(notificationText1))
                        {
                            notificationText1 = NotificationCreatedText;
                        }
                        if (String.IsNullOrEmpty(notificationText2))
                        {
                            notificationText2 = NotificationCreatingText;
                        }
                        // The name is encoded once and then used in both the success and the error
                        // text.
                        name = EncodeString(name);
                        resultText = evidence != null
                                         ? "true, \"resultText\" : \"" +
                                           String.Format(NotificationSuccessMessage, notificationText1,
                                                         name) +
                                           "\", \"id\" : \"" + evidence.Id + "\", \"userId\" : \"" +
                                           user.Id.GetValueOrDefault() + "\", \"name\" : \"" + name + "\""
                                         : "false, \"resultText\" : \"" +
                                           String.Format(NotificationErrorMessage, notificationText2,
                                                         name) + "\"";
                        // expired is appended in both outcomes as lowercase true or false.
                        resultText += ", \"expired\" : " + expired.ToString().ToLower();
                    }
                }
            }
            returnHtml += "\"result\" : ";
            returnHtml += resultText;
            returnHtml += "}";
            return Json(returnHtml,
                        JsonRequestBehavior.AllowGet);
        }

        //need to set expiry if not sent
        private TrainingRecordViewModel SetExpiryIfRequired(TrainingRecordViewModel model, string dateExpires,
                                                            DateTime dateCompleted, string overrideExpiryDate,
                                                            Guid? courseId, Guid? reason) {
            //if the course id is set then populate the viewmodel with the course details
            if (courseId != null) {
                // When the course exists, its name and description replace the posted ones, with
                // the name standing in for an empty description.
                if (courseId != Guid.Empty) {
                    var trainingCourse = SetupCourseViewModel(courseId);
                    if (trainingCourse != null) {
                        model.Name = trainingCourse.Name;
                        model.Description = trainingCourse.Description;
                        if (String.IsNullOrEmpty(model.Description)) {
                            model.Description = trainingCourse.Name;
                        }
                        model.AccreditedTrainingCourse = trainingCourse;
                    }
                }
            }
            DateTime? max = null;
            using var context = new SYNEMEXContext();
            // The maximum period is read from the Courses table; no course or no maximum leaves
            // max null, which disables capping below.
            var course = context.Courses.FirstOrDefault(a => a.CourseId == courseId);
            if (course != null && course.MaxExpiryUnit != null)
            {
                if (course.MaxExpiryValue != null)
                {
                    max = TrainingRecordsProvider.CalculateExpiryDate(model.CompletedDate, course.MaxExpiryUnit, course.MaxExpiryValue);
                }
            }

            // An override date takes priority over dateExpires; unparsable text gives
            // DateTime.MinValue. An override past the maximum is replaced by the maximum with
            // ExpiryDateOverride false, otherwise it is kept with ExpiryDateOverride true.
            if (!String.IsNullOrEmpty(overrideExpiryDate))
            {
                DateTime overrideDate;
                DateTime.TryParse(overrideExpiryDate, out overrideDate);
                if (max != null && overrideDate > max)
                {
                    model.OverrideExpiryDate = max;
                    model.ExpiryDateOverride = false;
                    return model;
                }
                model.OverrideExpiryDate = overrideDate;
                model.ExpiryDateOverride = true;
                return model;
            }
            //if the date has been entered then use that
            if (!String.IsNullOrEmpty(dateExpires)) {
                DateTime? expires = null;
                //if the course id is set, we need to calculate the expiry date based on the course
                if (courseId != null && courseId != Guid.Empty) {
                    var trainingCourse = SetupCourseViewModel(courseId);
                    if (trainingCourse != null) {
                        model.Name = trainingCourse.Name;
                        model.Description = trainingCourse.Description;
                        if (String.IsNullOrEmpty(model.Description)) {
                            model.Description = trainingCourse.Name;
                        }
                        //with an extension reason the entered date is used, else it is calculated from the course
                        if (reason != null)
                        {
                            DateTime parsedExpires;
                            DateTime.TryParse(dateExpires, out parsedExpires);
                            expires = parsedExpires;
                        }
                        else {
                            expires = TrainingRecordsProvider.CalculateExpiryDate(dateCompleted, trainingCourse.ExpiryPeriodUnit,
                                                                              trainingCourse.ExpiryPeriodValue);
                        }

                        model.AccreditedTrainingCourse = trainingCourse;
                    }
                }
                else {
                    DateTime parsedExpires;
                    DateTime.TryParse(dateExpires, out parsedExpires);
                    expires = parsedExpires;
                }

                // The cap applies to both typed and computed dates: a 3 Year extension date
                // against a 2 Year maximum is stored as completion plus 2 years.
                if (max != null && expires > max)
                {
                    model.ExpiryDate = max;
                }
                else {
                    model.ExpiryDate = expires;
                }

            }
            return model;
        }

        /// <summary>
        /// Returns null for a null or unknown id; otherwise a course view model with name,
        /// description, Id and expiry period.
        /// </summary>
        protected TrainingCourseViewModel SetupCourseViewModel(Guid? courseId) {
            TrainingCourseViewModel viewModel = null;

            if (courseId != null) {
                var course = Course.GetById(courseId.Value);
                if (course != null) {
                    viewModel = new TrainingCourseViewModel {
                        Name = course.Title,
                        Description = course.Description,
                        Id = course.Id,
                        ExpiryPeriodUnit = course.ExpiryPeriodUnit,
                        ExpiryPeriodValue = course.ExpiryPeriodValue
                    };
                }
            }

            return viewModel;
        }

        /// <summary>
        /// Ultimately hands off to the AddTrainingRecordViaAjax as used in both cases
        /// </summary>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="dateCompleted"></param>
        /// <param name="dateExpires"></param>
        /// <param name="itemType"></param>
        /// <param name="supportingFiles"></param>
        /// <param name="id"></param>
        /// <param name="courseId"></param>
        /// <param name="provider"></param>
        /// <param name="verify"></param>
        /// <param name="username"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public ActionResult EditTrainingRecordViaAjax(string name, string description, string dateCompleted, string dateExpires, string itemType, string[] supportingFiles, string id, Guid? courseId, string provider, bool verify, string username, Guid? userId = null, string overrideExpiryDate = "", string extensionReason = "") {
            // Verify mode only marks the record verified and returns its own JSON; no other posted
            // field is saved, and new Guid throws on an empty or malformed id.
            if (verify) {
                var verified = VerifyTrainingRecord(new Guid(id));

                var returnRes = verified
                                    ? "{\"result\" : true, \"resultText\" : \"Successfully verified\", \"verifyMode\" : true}"
                                    : "{\"result\" : false, \"resultText\" : \"There was a problem verifying the record, please try again\", \"verifyMode\" : true}";

                return Json(returnRes, JsonRequestBehavior.AllowGet);
            }
            Guid? reason = null;
            if(!String.IsNullOrEmpty(extensionReason))
            {
                // A non-empty extension reason has to be Guid text; it becomes the ExtensionReason
                // id passed on.
                reason = new Guid(extensionReason);
            }
            // Edits reuse the add path with the updated-text pair and method "Edit".
            return AddTrainingRecordViaAjax(name, description, dateCompleted, dateExpires, itemType, supportingFiles, id,
                                            NotificationUpdatedText, NotificationUpdatingText, courseId, provider, verify,
                                            username, userId, overrideExpiryDate, reason, "Edit");
        }

        /// <summary>
        /// Archives one record and logs the change. Only the owner or a user in the
        /// BR_EmployerAdmin role may archive; an unknown id fails inside the try and is reported as
        /// an error, and an empty reason becomes "Manually Archived".
        /// </summary>
        public ActionResult DeleteTrainingRecordViaAjax(Guid id, string name = "", string reason = "") {
            Exception exception = null;
            var returnHtml = @"{";
            var resultText = string.Empty;
            if (!id.Equals(Guid.Empty)) {
                var evidence = EvidenceRecord.GetById(id);
                try {
                    if (!GetCurrentLoggedInUser().Id.Equals(evidence.OwnerId) && !User.IsInRole("BR_EmployerAdmin")) {
                        throw new UnauthorizedAccessException("You may not archive this training record");
                    }
                    // true means deactivate only, so the record's files and links stay.
                    TrainingRecordsProvider.DeleteTrainingRecord(evidence, true);
                    if (string.IsNullOrEmpty(reason))
                    {
                        reason = "Manually Archived";
                    }
                    // The linked course, if any, supplies CourseId for the log row.
                    var course = GetAssociatedTrainingCourse(evidence);
                    #region Change log
                    using var context = new SYNEMEXContext();
                    var change = new SYNEMEX.Database.DAO.Components.ActivityLog.Models.TrainingRecordChange
                    {
                        CreatedOn = DateTime.UtcNow,
                        DevelopmentKey = "",
                        OrganisationId = null,
                        EvidenceRecordGuidId = evidence.Id.Value,
                        Type = "Archived Record",
                        UserId = evidence.OwnerId,
                        BeforeValue = "Active",
                        CourseId = course?.Id,
                        AfterValue = "Inactive",
                        CreatedBy = GetCurrentLoggedInUser().Id,
                        Reason = reason
                    };
                    context.TrainingRecordChange.Add(change);
                    context.SaveChanges();
                    #endregion
                } catch (Exception e)
                {
                    exception = e;
                    NotificationErrorMessage = NotificationErrorMessage + ": " + exception.Message;
                }
                finally {
                    // Success and failure texts both use the deleted/deleting words with "training
                    // record", and the closing quote is added after either.
                    resultText = (exception == null
                                      ? "true, \"resultText\" : \"" +
                                        String.Format(NotificationSuccessMessage, NotificationDeletedText,
                                                      "training record")
                                      : "false, \"resultText\" : \"" +
                                        String.Format(NotificationErrorMessage, NotificationDeletingText,
                                                      "training record"));
                    resultText += "\"";
                }
            }
            returnHtml += "\"result\" : ";
            returnHtml += resultText;
            returnHtml += "}";
            return Json(returnHtml, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Attaches each posted file to the record and answers with JSON text listing the record's
        /// resources and any rejected files. Files of length zero or at least 10485760 bytes go
        /// under "failed" with the size message without turning the result false.
        /// </summary>
        public string PostSupportingFiles(List<HttpPostedFileBase> fileSupportingFiles, string trainingRecordId,
                                          Guid? ownerId = null, Guid? creatorId = null) {
                                                            // Holds the last exception from any file; one
                                                            // failure makes the whole result false, while files
                                                            // already attached stay attached.
                                                            Exception exception = null;
            var failResources = new Dictionary<string, string>();
            var successfulResources = new List<Resource>();
            var returnHtml = @"{";
            var result = "";
            var failMessage = @"false, ""resultText"" : ""Please select files to upload first""";
            var failSizeMessage = @"file too large - max file size is 10mb";
            var trainingRecord = !string.IsNullOrEmpty(trainingRecordId)
                                     ? EvidenceRecord.GetById(new Guid(trainingRecordId))
                                     : null;
            if (fileSupportingFiles != null && fileSupportingFiles.Any()) {
                // A null first entry is handled like no files at all.
                if (fileSupportingFiles[0] != null) {
                    try {
                        foreach (var fileSupportingFile in fileSupportingFiles) {
                            try {
                                if (fileSupportingFile.ContentLength > 0 && fileSupportingFile.ContentLength < 10485760) {
                                    // The creator defaults to the logged-in user, looked up on the
                                    // first accepted file and reused for the rest.
                                    creatorId = creatorId ?? SYNEMEX.PDL.Users.Domain.User.GetByUserName(User.Identity.Name).Id;
                                    if (creatorId != null) {
                                        SupportingFilesProvider.CreateSupportingFileForTrainingRecord(
                                            fileSupportingFile, creatorId.GetValueOrDefault(), trainingRecord,
                                            ownerId);
                                    }
                                }
                                else {
                                    failResources.Add(fileSupportingFile.FileName, failSizeMessage);
                                }
                            }
                            catch (Exception ex) {
                                exception = ex;
                                // Each per-file message is JavaScript-string encoded together with
                                // a trailing newline before being appended.
                                NotificationErrorMessage = NotificationErrorMessage + ": " +
                                                           HttpUtility.JavaScriptStringEncode(ex.Message + Environment.NewLine);
                            }
                        }
                    } catch (Exception e)
                    {
                        exception = e;
                        NotificationErrorMessage = NotificationErrorMessage + ": " + exception.Message;
                    }
                    finally {
                        result = (exception == null
                                              ? "true, \"resultText\" : \"" +
                                                string.Format(NotificationSuccessMessage, NotificationAddedText,
                                                              "supporting files")
                                              : "false, \"resultText\" : \"" +
                                                String.Format(NotificationErrorMessage, NotificationAddingText,
                                                              "supporting files"));
                        result += "\"";
                    }
                }
                else {
                    result = failMessage;
                }
            }
            else {
                result = failMessage;
            }
            returnHtml += "\"result\" : ";
            returnHtml += result;
            // Resources are listed from the record's evidence when the record exists, otherwise
            // from the passed list.
            returnHtml += ConstructResourcesJson(trainingRecord, successfulResources);
            if (failResources.Count > 0) {
                returnHtml += ConstructResourceErrorsJson(failResources);
            }
            returnHtml += "}";
            return returnHtml;
        }

        /// <summary>
        /// Looks up the record and resource when their ids are given and asks the provider to
        /// delete. The provider returns an exception rather than throwing for its own failures, and
        /// a thrown one is captured the same way; the record's remaining resources are listed when
        /// it is known.
        /// </summary>
        public string DeleteSupportingFile(string resourceId, string trainingRecordId) {
            Exception exception = null;
            EvidenceRecord evidence = null;
            Resource resource = null;
            var returnHtml = @"{";
            var result = "";
            if (!string.IsNullOrEmpty(trainingRecordId)) {
                evidence = EvidenceRecord.GetById(new Guid(trainingRecordId));
            }
            if (!string.IsNullOrEmpty(resourceId)) {
                resource = Resource.GetById(new Guid(resourceId));
            }
            try {
                exception = TrainingRecordsProvider.DeleteSupportingFile(resource, evidence);
            } catch (Exception e)
            {
                exception = e;
                NotificationErrorMessage = NotificationErrorMessage + ": " + exception.Message;
            }
            finally {
                result = (exception == null
                                      ? "true, \"resultText\" : \"" +
                                        String.Format(NotificationSuccessMessage, NotificationDeletedText,
                                                      "supporting file")
                                      : "false, \"resultText\" : \"" +
                                        String.Format(NotificationErrorMessage, NotificationDeletingText,
                                                      "supporting file"));
                result += "\"";
            }
            returnHtml += "\"result\" : ";
            returnHtml += result;
            if (evidence != null) {
                returnHtml += ConstructResourcesJson(evidence, null);
            }
            returnHtml += "}";
            return returnHtml;
        }

        /// <summary>
        /// Returns course details with a suggested expiry date. An extension reason, when given,
        /// takes its period from the ExtensionRule; otherwise the course's own positive period is
        /// used. A course maximum caps the result and sets AllowOverride false, and an unknown
        /// course gives Result false with a message.
        /// </summary>
        public JsonResult GetTrainingCourseViaAjax(Guid courseId, string dateCompleted = "", string reason = "") {
            using var context = new SYNEMEXContext();
            var jsonResult = new JsonResult {
                JsonRequestBehavior = JsonRequestBehavior.AllowGet,
                ContentType = "application/json"
            };
            var dateExpiryCalculated = true;
            var message = "There was a problem: course name is empty";
            var course = context.Courses.FirstOrDefault(a => a.CourseId == courseId);
            var courseJson = new CourseFind { Result = true };

            if (course != null) {
                DateTime? expiryDate = null;
                var expiryValue = course.ExpiryValue;
                var expiryUnit = course.ExpiryUnit;
                //use the extension rule if it exists
                if (!String.IsNullOrEmpty(reason))
                {
                    var extensionRule = context.ExtensionRule.FirstOrDefault(a => a.Id == new Guid(reason));
                    if (extensionRule != null)
                    {
                        var ruleExpiryValue = extensionRule.ExpiryPeriodValue;
                        var ruleExpiryUnit = extensionRule.ExpiryPeriodUnit;
                        DateTime complete;
                        if (DateTime.TryParse(dateCompleted, out complete))
                        {
                            expiryDate = CalculateExpiryDate(complete, ruleExpiryUnit,
                                                            ruleExpiryValue);
                        }
                        else
                        {
                            // With no parsable completion date, CalculateExpiryDate(null, ...)
                            // returns null, so no expiry is suggested.
                            expiryDate = CalculateExpiryDate(null, ruleExpiryUnit, ruleExpiryValue);
                        }
                    }
                }
                else if (expiryUnit != null && expiryValue != null) {
                    if (expiryValue > 0 && expiryValue != null) {
                        DateTime complete;
                        if (DateTime.TryParse(dateCompleted, out complete))
                        {
                            expiryDate = TrainingRecordsProvider.CalculateExpiryDate(complete, expiryUnit,
                                                                                expiryValue);
                        }
                        else
                        {
                            expiryDate = TrainingRecordsProvider.CalculateExpiryDate(null, expiryUnit,
                                                                                expiryValue);
                        }

                    }
                }
                if (course.MaxExpiryValue != null && course.MaxExpiryUnit != null)
                {
                    DateTime? maxExpiryDate = null;
                    DateTime complete;
                    if (DateTime.TryParse(dateCompleted, out complete))
                    {
                        maxExpiryDate = TrainingRecordsProvider.CalculateExpiryDate(complete, course.MaxExpiryUnit,
                                                                            course.MaxExpiryValue);
                    }
                    else
                    {
                        maxExpiryDate = TrainingRecordsProvider.CalculateExpiryDate(null, course.MaxExpiryUnit,
                                                                            course.MaxExpiryValue);
                    }

                    // Capping needs both dates: a 3 Year rule against a 2 Year maximum yields
                    // completion plus 2 years and AllowOverride false.
                    if (maxExpiryDate != null && expiryDate != null)
                    {
                        if (expiryDate > maxExpiryDate)
                        {
                            expiryDate = maxExpiryDate;
                            dateExpiryCalculated = false;
                        }
                    }
                }

                ConstructCourseJson(course, expiryDate, courseJson, dateExpiryCalculated);
            }
            else {
                courseJson.Result = false;
                courseJson.Message = message;
            }
            jsonResult.Data = courseJson;
            return jsonResult;
        }

        /// <summary>
        /// Adds expiryValue days, months or years to the completion date; a null completion, a null
        /// or non-positive value, or any other unit gives null. AddMonths and AddYears clamp to the
        /// last valid day, so completion on the 31st plus 1 Month lands on the final day of the
        /// next month when that month is shorter.
        /// </summary>
        public DateTime? CalculateExpiryDate(DateTime? completed, SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit? expiryUnit, int? expiryValue)
        {
            if (completed != null)
            {
                var customCompleted = completed.Value;
                if (expiryUnit.Equals(SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit.Day) && expiryValue != null)
                {
                    if (expiryValue > 0 && expiryValue != null)
                    {
                        return customCompleted.AddDays(expiryValue.GetValueOrDefault());
                    }
                }
                if (expiryUnit.Equals(SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit.Month) && expiryValue != null)
                {
                    if (expiryValue > 0 && expiryValue != null)
                    {
                        return customCompleted.AddMonths(expiryValue.GetValueOrDefault());
                    }
                }
                if (expiryUnit.Equals(SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit.Year) && expiryValue != null)
                {
                    if (expiryValue > 0 && expiryValue != null)
                    {
                        return customCompleted.AddYears(expiryValue.GetValueOrDefault());
                    }
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Returns the user's courses grouped by category short code, taken from
        /// SetupTrainingCourseViewModels with parent courses on and de-duplicated by Id. An unknown
        /// user or an empty set sets Result false with a message; a null course list leaves Result
        /// at its default with no message.
        /// </summary>
        public JsonResult GetTrainingCoursesAjax(Guid userId, bool isIndividualContractor) {
            var jsonResult = new JsonResult {
                JsonRequestBehavior = JsonRequestBehavior.AllowGet,
                ContentType = "application/json"
            };
            var resultsList = new CoursesListResult
            {
                Courses = new SimpleCoursesLists()
            };
            var message = "There was a problem: User is null";
            var emptyResult = "There are no courses for this user";
            var user = GetUserFromUserId(userId);
            if (user != null) {
                var coursesForUser = SetupTrainingCourseViewModels(userId, isIndividualContractor, true);
                if (coursesForUser != null) {
                    var distinctCourses = coursesForUser.DistinctBy(model => model.Id);
                    // Reuses the sequence when it is already a list, otherwise materialises it
                    // once for Any and the grouping.
                    var trainingCoursesSearchViewModels = distinctCourses as IList<TrainingCoursesSearchViewModel> ?? distinctCourses.ToList();
                    if (trainingCoursesSearchViewModels.Any()) {
                        resultsList.Result = true;
                        ConstructCoursesJsonObjects(trainingCoursesSearchViewModels, resultsList);
                    }
                    else {
                        resultsList.Result = false;
                        resultsList.Message = emptyResult;
                    }
                }
            }
            else {
                resultsList.Result = false;
                resultsList.Message = message;
            }
            jsonResult.Data = resultsList;
            return jsonResult;
        }

        /// <summary>
        /// Fills course fields and the provider name; expiry is written day/month/year without zero
        /// padding, so day 5 of month 3 reads "5/3/" and then the year. DateTime.MinValue is
        /// skipped, and this overload never sets AllowOverride.
        /// </summary>
        private void ConstructCourseJson(Course course, DateTime? expiryDate, CourseFind courseJson, bool allowoverride = true) {
            var trainingProvider = GetTrainingProviderName(course);
            courseJson.Id = course.Id.GetValueOrDefault();
            courseJson.Name = course.Title;
            courseJson.Description = course.Description;
            courseJson.TrainingProvider = trainingProvider;
            if (expiryDate != null) {
                if (expiryDate != null && expiryDate != DateTime.MinValue) {
                    courseJson.Expiry = string.Format("{0}/{1}/{2}", expiryDate.Value.Day, expiryDate.Value.Month,
                                                      expiryDate.Value.Year);
                }
            }
        }

        /// <summary>
        /// Database-model overload: loads the domain course only to find its provider name, and
        /// sets AllowOverride from the caller.
        /// </summary>
        private void ConstructCourseJson(SYNEMEX.Database.DAO.Components.Courses.Models.Course course, DateTime? expiryDate, CourseFind courseJson, bool allowoverride = true)
        {
            var courseObj = SYNEMEX.Courses.Domain.Course.GetById(course.CourseId);
            var trainingProvider = GetTrainingProviderName(courseObj);
            courseJson.Id = course.CourseId;
            courseJson.Name = course.Title;
            courseJson.Description = course.Description;
            courseJson.TrainingProvider = trainingProvider;
            courseJson.AllowOverride = allowoverride;
            if (expiryDate != null)
            {
                if (expiryDate != null && expiryDate != DateTime.MinValue)
                {
                    courseJson.Expiry = string.Format("{0}/{1}/{2}", expiryDate.Value.Day, expiryDate.Value.Month,
                                                      expiryDate.Value.Year);
                }
            }
        }

        /// <summary>
        /// Only courses whose category short code equals TrainingProviderCategoryShortCode report
        /// their owning organisation's name; all others give an empty string.
        /// </summary>
        public string GetTrainingProviderName(Course course) {
            var category = TrainingCoursesProvider.GetCourseCategory(course);
            if (category.ShortCode == TrainingProviderCategoryShortCode) {
                var organisation = TrainingCoursesProvider.GetCourseOrganisation(course);
                if (organisation != null) {
                    return organisation.Name;
                }
            }
            return "";
        }

        /// <summary>
        /// Builds , "failed" : [...] with one name and error per file; the comma is skipped after
        /// the entry equal to Last().
        /// </summary>
        private string ConstructResourceErrorsJson(Dictionary<string, string> individualResourceErrors) {
            string innerString = ", ";
            innerString += "\"failed\" : [";
            foreach (var individualResourceError in individualResourceErrors) {
                innerString += "{";
                innerString = innerString + "\"name\" : \"" + individualResourceError.Key + "\"";
                innerString = innerString + ", \"error\" : \"" + individualResourceError.Value + "\"";

                innerString += "}";
                if (!individualResourceErrors.Last().Equals(individualResourceError)) {
                    innerString += ", ";
                }
            }
            innerString += "]";
            return innerString;
        }

        /// <summary>
        /// Builds , "resources" : [...] or an empty string when there are none; each entry carries
        /// display name, extension, resource id and record id, which is Guid.Empty when there is no
        /// record.
        /// </summary>
        private string ConstructResourcesJson(EvidenceRecord evidence, List<Resource> resources) {
            string innerString = @"";
            var resourceList = evidence != null
                                   ? evidence.Evidence.ConvertAll(r => (Resource)r)
                                   : resources;
            if (resourceList.Any()) {
                innerString += ", \"resources\" : [";
                foreach (var resource in resourceList) {
                    // Any timestamp suffix is removed before the extension is taken from the name.
                    var resourceSafeName = CheckForTimestampAndStrip(resource.FileName);
                    var extension = GetFileExtension(resourceSafeName);
                    var resourceId = resource.Id;
                    var trainingRecordId = evidence != null ? evidence.Id : Guid.Empty;
                    innerString += "{";
                    innerString = innerString + "\"name\" : \"" + resourceSafeName + "\"";
                    innerString = innerString + ", \"extension\" : \"" + extension + "\"";
                    innerString = innerString + ", \"id\" : \"" + resourceId + "\"";
                    innerString = innerString + ", \"trainingRecordId\" : \"" + trainingRecordId + "\"";
                    innerString += "}";
                    if (!resourceList.Last().Id.Equals(resource.Id)) {
                        innerString += ", ";
                    }
                }
                innerString += "]";
            }
            return innerString;
        }

        /// <summary>
        /// Doubles each backslash, working right to left so earlier indexes stay valid, then
        /// HTML-encodes. For a\b the backslash at index 1 becomes two, position moves to 1, the
        /// remaining prefix "a" has none and the loop ends, giving a\\b before encoding.
        /// </summary>
        public string EncodeString(string stringToEncode) {
            if (stringToEncode.Contains('\\')) {
                for (var position = stringToEncode.Length; position>-1;) {
                    var stringBeingChecked = stringToEncode.Substring(0, position);
                    var stringToKeep = stringToEncode.Substring(position);
                    var i = stringBeingChecked.LastIndexOf('\\');
                    if (i > -1) {
                        stringToEncode = stringBeingChecked.Substring(0,i) + @"\" + stringBeingChecked.Substring(i) + stringToKeep;
                    }
                    position = i;
                }
            }

            string encodedString = HttpUtility.HtmlEncode(stringToEncode);
            
            return encodedString;
        }

        #region ConstructCoursesJsonObjects

        /// <summary>
        /// For each training course category, picks the courses whose CourseCategory equals the
        /// category name and stores them under the property named by the category's short code;
        /// nothing is assigned when there are no courses.
        /// </summary>
        protected CoursesListResult ConstructCoursesJsonObjects(IEnumerable<TrainingCoursesSearchViewModel> coursesForUser, CoursesListResult courseList) {
            var categories = CategoryProvider.GetTrainingCourseCategories();
            var coursesList = coursesForUser as IList<TrainingCoursesSearchViewModel> ?? coursesForUser.ToList();
            if (coursesList.Any()) {
                foreach (var category in categories) {
                    var courses = coursesList.Where(model => model.CourseCategory.Equals(category.Name));
                    JoinCourseJsonObjects(courses.ToList(), category.ShortCode, courseList);
                }
            }

            return courseList;
        }

        #endregion

        #region ConstructCoursesJson

        /// <summary>
        /// Text form of the same grouping: , "courses" : { "ShortCode" : {...}, ... }, with a comma
        /// between categories decided by comparing each Id with the last category's Id.
        /// </summary>
        protected string ConstructCoursesJson(IEnumerable<TrainingCoursesSearchViewModel> coursesForUser) {
            var innerString = ", \"courses\" : {";
            var categories = CategoryProvider.GetTrainingCourseCategories();
            var coursesList = coursesForUser as IList<TrainingCoursesSearchViewModel> ?? coursesForUser.ToList();
            if (coursesList.Any()) {
                foreach (var category in categories) {
                    var courses = coursesList.Where(model => model.CourseCategory.Equals(category.Name));
                    innerString += JoinCourseJsonData(courses.ToList(), category.ShortCode);
                    if (!categories.Last().Id.Equals(category.Id)) {
                        innerString += ",";
                    }
                }
            }
            innerString += "}";
            return innerString;
        }

        /// <summary>
        /// Assigns the list to the property matching nodeName; any other short code is ignored, and
        /// no courses assign an empty list.
        /// </summary>
        protected void JoinCourseJsonObjects(List<TrainingCoursesSearchViewModel> courses, string nodeName, CoursesListResult resultsList) {
            var list = new List<SimpleCourse>();
            if (courses != null && courses.Any()) {
                list.AddRange(from course in courses
                                             select new SimpleCourse {
                                                                         Id = course.Id,
                                                                         Name = course.CourseName,
                                                                     });
            }
            switch (nodeName) {
                case "TrainingProvider": {
                    resultsList.Courses.TrainingProvider = list;
                    break;
                }
                case "Internal": {
                    resultsList.Courses.Internal = list;
                    break;
                }
                case "Licences": {
                    resultsList.Courses.Licences = list;
                    break;
                }
                case "Promemberships": {
                    resultsList.Courses.Promemberships = list;
                    break;
                }
                case "Accredited": {
                    resultsList.Courses.Accredited = list;
                    break;
                }
                case "Other": {
                    resultsList.Courses.Other = list;
                    break;
                }
                case "Qualification": {
                    resultsList.Courses.Qualification = list;
                    break;
                }
            }
        }

        protected string JoinCourseJsonData(List<TrainingCoursesSearchViewModel> courses, string nodeName) {
            // Each course becomes "Course name" : {"id" : " guid", "name" : " name" }, keyed by
            // its name with a space before each value inside the quotes; the separator is skipped
            // for the course whose Id equals the last one's.
            var innerString = @"""" + nodeName + @""" : {";
            if (courses != null && courses.Any()) {
                var last = courses.Last().Id;

                foreach (var course in courses) {
                    var id = course.Id;
                    var courseName = course.CourseName;
                    innerString += @"""" + courseName + @""" : {";
                    var coursejson = @"""id"" : "" " + id + @""", ""name"" : "" " + courseName + @""" ";
                    innerString += coursejson;
                    innerString += "}";
                    if (last != course.Id) {
                        innerString += ", ";
                    }
                }
            }
            innerString += "}";
            return innerString;
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Row shape filled by GetEvidenceCourses; ArchiveCourses reads only EvidenceRecordId from
        /// it.
        /// </summary>
        public class EvidenceCourseModel {
            public Guid EvidenceRecordId { get; set; }
            public Guid CourseId { get; set; }
            public bool AllowApiUpdate { get; set; }
            public bool ExpiryLimit { get; set; }
            public int? ExpiryValue { get; set; }
            public string ExpiryUnit { get; set; }
            public string Status { get; set; }
            public DateTime CompletedDate { get; set; }
            public DateTime? ExpiryDate { get; set; }
        }

        /// <summary>
        /// GetAllowUpdateMetadataitem passes AllowUpdate as the key to
        /// MetaDataItem.GetByKeyForObject.
        /// </summary>
        public enum MetaKeys {
            AllowUpdate = 0
        }
    }
}
