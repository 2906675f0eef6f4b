/*
 * Form and search models for creating, editing and listing training courses.
 * TrainingCourseViewModel extends the Course domain type with data-annotation rules that
 * ValidationResultObject.ValidateViewModel can check. It also builds drop-down lists for expiry
 * units, statuses and the user's organisations on first read, caching each in a private field.
 * Several getters read HttpContext.Current, so they need a live web request.
 * TrainingCoursesSearchViewModel redeclares several base members with search fields of its own and
 * loads training categories from a named system category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Security.Principal;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Courses.Domain;
using System.Web.Mvc;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.Library.Domain;
using TrainingManager.Validation;
using System.Net.Http;

namespace TrainingManager.ViewModels
{
    public class TrainingCourseViewModel : Course, IAbstractResultsViewModel
    {
        #region Shared working member variables
        /// <summary>
        /// These back lazily loaded properties, and null means not loaded yet.
        /// </summary>
        User _currentAdminUser;
        Category _selectedTrainingCategory;
        List<SelectListItem> _organisationsForUser;
        #endregion

        #region Data Members
        /// <summary>
        /// Unlike the other text fields, Name also rejects double quotes. The regex accepts an
        /// empty value, so Required is what rejects blank input.
        /// </summary>
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^""<>\\]*)$", ErrorMessage = "* Contains invalid characters")]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* Name is Required")]
        [System.ComponentModel.DataAnnotations.StringLength(150, ErrorMessage = "* Maximum of {1} characters")]
        public string Name { get; set; }

        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^<>\\]*)$", ErrorMessage = "* Contains invalid characters")]
        [System.ComponentModel.DataAnnotations.StringLength(8000, ErrorMessage = "* Maximum of {1} characters")]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* Description is Required")]
        public string Description { get; set; }

        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^<>\\]*)$", ErrorMessage = "* Contains invalid characters")]
        [System.ComponentModel.DataAnnotations.StringLength(200, ErrorMessage = "* Maximum of {1} characters")]
        public string Comment { get; set; }

        /// <summary>
        /// Looked up by the request's identity name on first read and then cached. Any exception,
        /// such as there being no current request, is swallowed and the property returns null. A
        /// null result is not cached, so the lookup runs again on the next read.
        /// </summary>
        public User CurrentAdminUser
        {
            get
            {
                if (_currentAdminUser == null)
                {
                    try
                    {
                        var user = HttpContext.Current.User.Identity.Name;

                        if (user != null)
                        {
                            return _currentAdminUser = User.GetByUserName(user);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return _currentAdminUser;
            }
        }

        public bool IsArchivable { get; set; }

        /// <summary>
        /// Kept as text so the regex can reject non-digits; together the two rules allow an empty
        /// value or one to three digits.
        /// </summary>
        [System.ComponentModel.DataAnnotations.StringLength(3, ErrorMessage = "* Maximum of 3 numerics")]
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([0-9]*)$", ErrorMessage = "* Numerics only")]
        public string ExpiryValue { get; set; }

        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([0-9]*)$", ErrorMessage = "* Numerics only")]
        [System.ComponentModel.DataAnnotations.StringLength(3, ErrorMessage = "* Maximum of 3 numerics")]
        public string MaxExpiryValue { get; set; }
        public string MaxExpiryUnit { get; set; }

        public bool ApiUpdateEnabled { get; set; }
        public bool ExpiryLimitEnabled { get; set; }

        private List<SelectListItem> _trainingCourseExpiryUnits = new List<SelectListItem>();
        public List<string> TrainingCourseExpiryUnits = Enum.GetNames(typeof(ExpiryUnit)).ToList();
        public List<SelectListItem> ExpiryUnit
        {
            get
            {
                // Built on first read from the enum names, each item using the name as both text
                // and value. An empty list is treated as not built yet.
                if (!_trainingCourseExpiryUnits.Any() && TrainingCourseExpiryUnits.Any())
                {
                    return _trainingCourseExpiryUnits = TrainingCourseExpiryUnits.Select(unit => new SelectListItem
                    {
                        Text = unit,
                        Value = unit
                    }).ToList();
                }

                return _trainingCourseExpiryUnits;
            }
        }

        public string SelectedTrainingCourseExpiryUnit { get; set; }

        public string SelectedTrainingCourseMaxExpiryUnit { get; set; }

        public List<System.Web.WebPages.Html.SelectListItem> TrainingCourseCategorySelectList { get; set; }

        public bool IsMasterCourse { get; set; }

        public Course LinkedMasterCourse { get; set; }

        public List<SelectListItem> MasterNsaApprovedTrainingCourses { get; set; }

        public List<SelectListItem> MasterQualificationTrainingCourses { get; set; }

        public string NsaApprovedCategoryText { get; set; }

        public string QualificationCategoryText { get; set; }

        public string OtherCategoryText { get; set; }

        public List<Category> TrainingCourseCategories { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* Required")]
        public Guid SelectedTrainingCourseCategory { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* You must select a course")]
        public Guid SelectedNsaMasterCourse { get; set; }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* You must select a course")]
        public Guid SelectedQualificationMasterCourse { get; set; }

        public Organisation LinkedOrganisation { get; set; }

        public Category SelectedCategory
        {
            get
            {
                // The category for SelectedTrainingCourseCategory is loaded on first read; the
                // setter replaces the cached value. Changing SelectedTrainingCourseCategory later
                // does not refresh a category that is already cached, while a null lookup is
                // retried on the next read.
                return _selectedTrainingCategory ?? (_selectedTrainingCategory = Category.GetById(SelectedTrainingCourseCategory));
            }
            set
            {
                _selectedTrainingCategory = value;
            }
        }

        public Organisation UsersOrganisation { get; set; }

        public string UsersOrganisationName { get; set; }

        public Guid UsersOrganisationId { get; set; }

        public List<SelectListItem> OrganisationsForUser
        {
            get
            {
                // Built from UsersOrganisation by passing it to
                // RecursivelyIndentChildrenByHierarchy with a non-breaking space and 0. Each item
                // shows an organisation's name and carries its Id as the value. Without a
                // UsersOrganisation it returns null and tries again on the next read. A list
                // assigned through the setter is returned as is.
                if (_organisationsForUser == null)
                {
                    var usersOrganisation = UsersOrganisation;
                    if (usersOrganisation != null)
                    {
                        var organisations = Organisation.RecursivelyIndentChildrenByHierarchy(usersOrganisation, "\u00A0", 0);
                        return _organisationsForUser = organisations.Select(org => new SelectListItem
                        {
                            Text = org.Name,
                            Value = org.Id.ToString()
                        }).ToList();
                    }
                }

                return _organisationsForUser;
            }
            set
            {
                _organisationsForUser = value;
            }
        }

        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* Required")]
        public Guid SelectedOrganisation { get; set; }

        public Guid SelectedOrganisationAsId { get; set; }

        private List<SelectListItem> _status = new List<SelectListItem>();
        public List<string> StatusValues = Enum.GetNames(typeof(CourseStatus)).ToList();

        public List<SelectListItem> CourseStatus
        {
            get
            {
                if (!_status.Any() && StatusValues.Any())
                {
                    // This sorts StatusValues in place by name, so the items follow alphabetical
                    // order rather than enum order.
                    StatusValues.Sort();
                    return _status = StatusValues.Select(status => new SelectListItem { Text = status, Value = status }).ToList();
                }

                return _status;
            }
        }

        public string SelectedStatus { get; set; }

        public bool IsSystemAdmin
        {
            get
            {
                // True for either of the two role names. HttpContext.Current is read directly, so
                // this needs a live request.
                return HttpContext.Current.User.IsInRole("SystemAdmin") || HttpContext.Current.User.IsInRole("BR_SystemAdmin");
            }
        }

        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^<>\\]*)$", ErrorMessage = "* Contains invalid characters")]
        [System.ComponentModel.DataAnnotations.StringLength(150, ErrorMessage = "* Maximum of {1} characters")]
        public string Keywords { get; set; }
        public bool ExposeToExternal { get; set; }

        public bool UpdateTrainingRecords { get; set; }
        public bool OverrideManualTrainingRecords { get; set; }

        public bool MaxUpdateTrainingRecords { get; set; }
        public bool MaxOverrideManualTrainingRecords { get; set; }

        [System.ComponentModel.DataAnnotations.StringLength(200, ErrorMessage = "* Maximum of {1} characters")]
        [System.ComponentModel.DataAnnotations.RegularExpression(@"^([^<>\\]*)$", ErrorMessage = "* Contains invalid characters (< > \\)")]
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "* Enter a reason for this change")]
        public string ChangeComment { get; set; }
        #endregion

        #region Static fields
        /// <summary>
        /// A single static instance is shared by every course model and created when the type first
        /// initialises.
        /// </summary>
        protected static ITrainingCategoriesProvider CategoriesProvider = new CategoriesForNsan();
        #endregion
    }

    /// <summary>
    /// Search form model. Its CourseStatus, StatusValues, SelectedStatus, SelectedOrganisation,
    /// SelectedOrganisationAsId and TrainingCourseCategories hide the base members of the same
    /// names, so which member is used depends on the static type of the reference.
    /// </summary>
    public class TrainingCoursesSearchViewModel : TrainingCourseViewModel
    {
        #region Shared working variables
        List<Category> _trainingCourseCategories;
        #endregion

        #region Data members
        public Guid Id { get; set; }

        public string CourseOrganisation { get; set; }

        public string CourseName { get; set; }

        public string CourseStatus { get; set; }

        public string CourseCategory { get; set; }

        public string GroupName { get; set; }

        public string SubGroupName { get; set; }

        public bool IsDefaultModel { get; set; }

        public string SelectedOrganisation { get; set; }
        public Guid SelectedOrganisationAsId { get; set; }
        public bool IsIncludeChildOganisations { get; set; }

        public Organisation DefaultOrganisation
        {
            get
            {
                // This is the organisation whose primary user group is the first group returned
                // for CurrentAdminUser, or null when that user has no groups.
                return UserOrganisation(CurrentAdminUser);
            }
        }

        protected Organisation UserOrganisation(User user)
        {
            var groups = UserGroup.GetGroupsForUser(user);
            if (groups.Any())
            {
                return Organisation.GetByPrimaryUserGroup(groups[0]);
            }

            return null;
        }

        private List<SelectListItem> _status = new List<SelectListItem>();
        public List<string> StatusValues = Enum.GetNames(typeof(CourseStatus)).ToList();

        public List<SelectListItem> Status
        {
            get
            {
                if (!_status.Any() && StatusValues.Any())
                {
                    // Builds the same sorted, cached list as the base class. It is exposed here as
                    // Status because this class's CourseStatus is a string.
                    StatusValues.Sort();
                    return _status = StatusValues.Select(status => new SelectListItem { Text = status, Value = status }).ToList();
                }

                return _status;
            }
        }

        public string SelectedStatus { get; set; }

        public List<System.Web.WebPages.Html.SelectListItem> TrainingCourseCategory { get; set; }

        public List<Category> TrainingCourseCategories
        {
            get {
                if (_trainingCourseCategories == null)
                {
                    // Loaded on first read as the child categories of the system category, found
                    // by the name stored under the TrainingCategory key of
                    // CategoriesForNsan.DictionaryCategoryNames. The setter replaces this cache.
                    _trainingCourseCategories = Category.GetByParentCategory(SystemCategory.GetByName(CategoriesForNsan.DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.TrainingCategory]));
                }
                return _trainingCourseCategories;
            }
            set
            {
                _trainingCourseCategories = value;
            }
        }
        #endregion
    }
}
