/*
 * Holds the form and display state for one training record, built on EvidenceRecord. Validation
 * attributes guard the editable fields. Most other properties fetch users, organisations or
 * evidence on first read and keep the result in the private fields. Several lookups start from the
 * signed-in identity in HttpContext.Current: CurrentAdminUser feeds Organisation, which feeds
 * UsersInAdminsOrganisation and UsersAsSelectList, and CreatedByUserId also comes from it.
 * TrainingRecordsResultsViewModel extends the class for record lists, adding the records
 * themselves, the order, filter and direction option lists, and the expiry threshold from admin
 * settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using System.Web.UI.WebControls;
using WebPagesSelectListItem = System.Web.WebPages.Html.SelectListItem;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.EmailGeneration.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;
using SYNEMEX.PDL.InputOutput.DAO;
using SYNEMEX.PDL.InputOutput.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.Controllers;
using static SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums;

namespace TrainingManager.ViewModels
{
    public class TrainingRecordViewModel : EvidenceRecord, IAbstractResultsViewModel
    {
        #region Fields
        /// <summary>
        /// Backing caches for the lazy properties below; a null or empty value means "not loaded
        /// yet", so a lookup that returns null is repeated on the next read.
        /// </summary>
        private User _recordUser;
        private string _username;
       
        /// <summary>
        /// Static, so one map is shared by every instance once the property has built it.
        /// </summary>
        private static Dictionary<TrainingRecordType, string> _dictItemTypeShortName;

        private Organisation _organisation;
        private Organisation _ownerOrganisation;
        private List<User> _usersInAdminsOrganisation;
        private User _currentAdminUser;
        private List<ISynemexIdentifiable> _evidenceRecords;
        private string _sourceOrganisationName;
        private Guid _sourceOrganisationId;

        #endregion

        #region properties

        /// <summary>
        /// The pattern rejects a '&lt;' or '&gt;' anywhere in the text; an empty string passes the
        /// pattern but fails Required.
        /// </summary>
        [RegularExpression(@"^([^<>]*)$", ErrorMessage = "* The characters '<' and '>' are invalid")]
        [Required(ErrorMessage = "* Please enter a name for this training record")]
        [StringLength(150, ErrorMessage = "* Please enter no more than {1} characters")]
        public string Name { get; set; }

        [RegularExpression(@"^([^<>]*)$", ErrorMessage = "* The characters '<' and '>' are invalid")]
        [Required(ErrorMessage = "* Please enter a description for this training record")]
        [StringLength(8000, ErrorMessage = "* Please enter no more than {1} characters")]
        public string Description { get; set; }

        /// <summary>
        /// Dates are shown and edited as day/month/year, and the null text appears when no date is
        /// set.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:dd/MM/yyyy}", ApplyFormatInEditMode = true, NullDisplayText = @"Please use the format dd/MM/yyyy for this date")]
        [Required(ErrorMessage = @"* Please enter a valid date in the format dd/mm/yyyy")]
        public DateTime? CompletedDate { get; set; }

        /// <summary>
        /// Optional, up to 50 characters of letters, digits, spaces and , ; : . ' - so "First Aid,
        /// Level 2" passes while "A&amp;B" fails.
        /// </summary>
        [StringLength(50, ErrorMessage = "* Please enter no more than {1} characters")]
        [RegularExpression("^([A-Za-z0-9 \\,\\;\\:\\. ' -]*)$", ErrorMessage = "* Please only enter alphanumeric characters: A-Z 0-9 (allowed punctuation: , ; : . ' -)")]
        public string Source { get; set; }

        public Guid UserId { get; set; }

        /// <summary>
        /// Loaded once from UserId; changing UserId after the first successful read does not
        /// refresh the cached user.
        /// </summary>
        public User RecordUser
        {
            get
            {
                if (_recordUser == null)
                {
                    _recordUser = User.GetById(UserId); 
                }

                return _recordUser;
            }
        }


        public string UserName
        {
            // Falls back to the current request's identity name and keeps it, so outside a request
            // the setter must be used first.
            get { return _username ?? (_username = HttpContext.Current.User.Identity.Name); }
            set { _username = value; }
        }

        /// <summary>
        /// Not cached: Owner, FirstName and LastName each call User.GetById(OwnerId) on every read.
        /// </summary>
        public User Owner => User.GetById(OwnerId);

        public string FirstName => Owner?.FirstName;

        public string LastName => Owner?.LastName;
        /// <summary>
        /// Maps the five record types to the names of their matching short code enum members.
        /// </summary>
        public static Dictionary<TrainingRecordType, string> DictItemTypeShortName
        {
            get
            {
                if (_dictItemTypeShortName == null)
                {
                    var dictionary = new Dictionary<TrainingRecordType, string>();
                    dictionary.Add(TrainingRecordType.Accredited, TrainingRecordTypeShortCodes.Accredited.ToString());
                    dictionary.Add(TrainingRecordType.Other, TrainingRecordTypeShortCodes.Other.ToString());
                    dictionary.Add(TrainingRecordType.Qualification, TrainingRecordTypeShortCodes.Qualification.ToString());
                    dictionary.Add(TrainingRecordType.Unverified, TrainingRecordTypeShortCodes.Unverified.ToString());
                    dictionary.Add(TrainingRecordType.Verified, TrainingRecordTypeShortCodes.Verified.ToString());
                    _dictItemTypeShortName = dictionary;
                }

                return _dictItemTypeShortName;
            }
        }

        public string SelectedItemType { get; set; }

        /// <summary>
        /// Upper-cases the first character, e.g. "qualification" gives "Q"; SelectedItemType must
        /// be non-null and non-empty.
        /// </summary>
        public string SelectedItemTypeInitial => SelectedItemType.Substring(0, 1).ToUpper();

        public List<SelectListItem> ItemTypesAsSelectListBasic { get; set; }

        public List<SelectListItem> ItemTypesAsSelectListBasicWithUnverified { get; set; }

        public List<WebPagesSelectListItem> ItemTypesAsSelectList { get; set; }

        public string Reference { get; set; }

        public bool? HasHistory { get; set; }

        public string ExtensionReasonString { get; set; }

        public List<WebPagesSelectListItem> ExtensionReasons { get; set; }

        /// <summary>
        /// Keeps only users in the skills record holder role, showing full name with the id as
        /// value, sorted by name; gives an empty list when there are no users. Reading
        /// UsersInAdminsOrganisation twice here queries the organisation's users twice.
        /// </summary>
        public List<SelectListItem> UsersAsSelectList => UsersInAdminsOrganisation != null ? UsersInAdminsOrganisation.Where(u => Roles.IsUserInRole(u.UserName, BaseController.SkillsRecordHolderRoleName )).Select(user => new SelectListItem {Text = user.FullName, Value = user.Id.ToString()}).OrderBy(u => u.Text).ToList() : new List<SelectListItem>();

        /// <summary>
        /// Reloads the admin's first organisation when nothing is cached or the cached organisation
        /// has a null Id. A null admin id becomes Guid.Empty. With no admin user, whatever was
        /// cached, possibly null, is returned.
        /// </summary>
        public Organisation Organisation
        {
            get
            {
                if (_organisation == null)
                {
                    if (CurrentAdminUser != null)
                    {
                        return _organisation = Organisation.GetFirstOrganisationForUser(CurrentAdminUser.Id.GetValueOrDefault()); 
                    }
                }
                else if (_organisation.Id == null)
                {
                    if (CurrentAdminUser != null)
                    {
                        return _organisation = Organisation.GetFirstOrganisationForUser(CurrentAdminUser.Id.GetValueOrDefault());
                    }
                }

                
                return _organisation;
            }
            // An assigned organisation with a null Id is replaced on the next read whenever an
            // admin user is known.
            set { _organisation = value; }
        }

        /// <summary>
        /// Looked up once, only when the owner exists and OwnerId is not empty; until then each
        /// read also triggers the owner lookup.
        /// </summary>
        public Organisation OwnerOrganisation
        {
            get
            {
                if (Owner != null && OwnerId != Guid.Empty && _ownerOrganisation == null)
                {
                    return _ownerOrganisation = SYNEMEX.PDL.Organisations.Domain.Organisation.GetFirstOrganisationForUser(OwnerId);
                }

                return _ownerOrganisation;
            }
        }


        /// <summary>
        /// Queries the organisation's users on every read while both Organisation and
        /// CurrentAdminUser are available; otherwise it returns the last loaded list, which may be
        /// null.
        /// </summary>
        public List<User> UsersInAdminsOrganisation
        {
            get
            {
                if (Organisation != null && CurrentAdminUser != null)
                {
                    _usersInAdminsOrganisation = Organisation.GetUsers(true);
                }

                return _usersInAdminsOrganisation;
            }
        }

        /// <summary>
        /// Resolved from the request's user name. Any exception, such as having no current request,
        /// is swallowed and leaves the value null. A null lookup result is retried on the next
        /// read.
        /// </summary>
        public User CurrentAdminUser
        {
            get
            {
                if (_currentAdminUser == null)
                {
                    try
                    {
                        var username = HttpContext.Current.User.Identity.Name;
                        if (username != null)
                        {
                            return _currentAdminUser = User.GetByUserName(username);
                        }
                    }
                    catch (Exception)
                    { }
                }

                return _currentAdminUser;
            }
        }

        /// <summary>
        /// Always derived from CurrentAdminUser: the empty setter discards assigned or posted
        /// values, and Guid.Empty is returned when there is no admin or the admin has no id.
        /// </summary>
        public Guid CreatedByUserId
        {
            get
            {
                if (CurrentAdminUser != null)
                {
                    if (CurrentAdminUser.Id != null)
                    {
                        return (Guid) CurrentAdminUser.Id;
                    }
                }

                return Guid.Empty;
            }
            set { }
        }

        public string QualificationSearchTerm { get; set; }

        public List<ISynemexIdentifiable> EvidenceRecords
        {
            // Defaults to the inherited Evidence list on first read; assigning a list replaces it.
            get { return _evidenceRecords ?? (_evidenceRecords = Evidence); }
            set { _evidenceRecords = value; }
        }

        public List<IEvidenceManagerItem> SupportingFiles { get; set; }

        public List<TrainingCourseViewModel> TrainingCourseViewModels { get; set; }

        public List<TrainingCoursesSearchViewModel> TrainingCoursesSearchViewModels { get; set; }

        public Guid SelectedCourseId { get; set; }

        public TrainingCourseViewModel AccreditedTrainingCourse { get; set; }

        public Organisation SourceOrganisation { get; set; }

        /// <summary>
        /// Taken from SourceOrganisation once; after that, replacing SourceOrganisation does not
        /// change the cached name.
        /// </summary>
        public string SourceOrganisationName
        {
            get
            {
                if (_sourceOrganisationName == null)
                {
                    if (SourceOrganisation != null)
                    {
                        return _sourceOrganisationName = SourceOrganisation.Name;
                    }
                }

                return _sourceOrganisationName;
            }
        }

        /// <summary>
        /// Guid.Empty doubles as the not-loaded marker, so the id stays empty until
        /// SourceOrganisation with a non-null Id is set.
        /// </summary>
        public Guid SourceOrganisationId
        {
            get
            {
                if (_sourceOrganisationId == Guid.Empty)
                {
                    if (SourceOrganisation != null)
                    {
                        if (SourceOrganisation.Id != null)
                        {
                            return _sourceOrganisationId = (Guid)SourceOrganisation.Id;
                        }
                    }
                }

                return _sourceOrganisationId;
            }
        }
      

        public List<Guid> SourceOrganisationParentOrgs { get; set; }

        public bool CurrentAdminIsInParentOrg { get; set; }

        public List<ISynemexIdentifiable> AllEvidence { get; set; }

        public string VersionComment { get; set; }

        public bool IsIndividualContractor { get; set; }

        public bool BelongsToCurrentUser { get; set; }

        /// <summary>
        /// False when the role check throws, e.g. without a request context.
        /// </summary>
        public bool UserIsInAdminRole
        {
            get
            {
                try
                {
                    return HttpContext.Current.User.IsInRole("BR_SkillsPassportsAccess");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        
       
        /// <summary>
        /// True for either of the two roles; false if the check throws.
        /// </summary>
        public bool UserCanVerifyTrainingRecords
        {
            get
            {
                try
                {
                    return HttpContext.Current.User.IsInRole("BR_EmployerAdmin") || HttpContext.Current.User.IsInRole("BR_SystemAdmin");
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
        

        public string CategoryAccreditedName { get; set; }

        public string CategoryQualificationName { get; set; }

        public string CategoryOtherName { get; set; }

        public List<string> CategoryShortcodes { get; set; }

        public bool Verify { get; set; }

        #endregion

        /// <summary>
        /// The letters match the first letters of the five record types in DictItemTypeShortName
        /// and the output of SelectedItemTypeInitial.
        /// </summary>
        public enum ItemTypeInitial
        {
            A,
            Q,
            O,
            U,
            V
        }
    }

    /// <summary>
    /// Adds list-page state on top of a single record: the records shown and the chosen order,
    /// filter and direction.
    /// </summary>
    public class TrainingRecordsResultsViewModel : TrainingRecordViewModel
    {

        /// <summary>
        /// OrderTrainingRecordsBy offers only four of these values; RecordType is not among them.
        /// </summary>
        public enum OrderTrainingRecordsByValue
        {
            Name,

            DateCreated,

            DateCompleted,

            ExpiryDate,

            RecordType
        }

        public enum SortTrainingRecordsDirectionValue
        {
            Ascending,
            Descending
        }

        private ITrainingCategoriesProvider _trainingCategoriesProvider;
        /// <summary>
        /// Resolved from the IoC container on first use and reused after that.
        /// </summary>
        protected ITrainingCategoriesProvider CategoryProvider => _trainingCategoriesProvider ?? (_trainingCategoriesProvider = IoC.Resolve<ITrainingCategoriesProvider>());
        /// <summary>
        /// Created per instance and read each time ExpiryWeeksThreshold is accessed.
        /// </summary>
        protected AdminSettingsIdentifiable AdminSettingsIdentifiable = new AdminSettingsIdentifiable();

        public List<TrainingRecordViewModel> TrainingRecordViewModels { get; set; }

        public OrderTrainingRecordsByValue SelectedOrderTrainingRecordsByValue { get; set; }

        public SortTrainingRecordsDirectionValue SelectedSortTrainingRecordsDirectionValue { get; set; }

        public string SelectedSortTrainingRecordsBy { get; set; }

        /// <summary>
        /// Builds a new list on each read, in the order name, completed date, created date, expiry
        /// date; each Value is the enum member name, e.g. "DateCompleted".
        /// </summary>
        public List<WebPagesSelectListItem> OrderTrainingRecordsBy
        {
            get
            {
                var orderBysOptions = new List<WebPagesSelectListItem>();
                var optionOrderByName = new WebPagesSelectListItem
                {
                    Text = "Order by name",
                    Value = OrderTrainingRecordsByValue.Name.ToString()
                };
                var optionOrderByDateCompleted = new WebPagesSelectListItem
                {
                    Text = "Order by date completed",
                    Value = OrderTrainingRecordsByValue.DateCompleted.ToString()
                };
                var optionOrderByDateCreated = new WebPagesSelectListItem
                {
                    Text = "Order by date created",
                    Value = OrderTrainingRecordsByValue.DateCreated.ToString()
                };
                var optionOrderByExpiryDate = new WebPagesSelectListItem
                {
                    Text = "Order by expiry date",
                    Value = OrderTrainingRecordsByValue.ExpiryDate.ToString()
                };
                orderBysOptions.Add(optionOrderByName);
                orderBysOptions.Add(optionOrderByDateCompleted);
                orderBysOptions.Add(optionOrderByDateCreated);
                orderBysOptions.Add(optionOrderByExpiryDate);
                return orderBysOptions;
            }
        }

        /// <summary>
        /// Wraps the provider's category short names with "All" first and Verified then Unverified
        /// last, e.g. [X, Y] becomes [All, X, Y, Verified, Unverified].
        /// </summary>
        public List<WebPagesSelectListItem> SortTrainingRecordsTypeBy
        {
            get
            {
                var allcategories = CategoryProvider.GetCategoryTypesSelectListAsShortNames();

                allcategories.Insert(0, new WebPagesSelectListItem { Text = TrainingRecordType.All.ToString(), Value = TrainingRecordType.All.ToString() });

                allcategories.Add(new WebPagesSelectListItem { Text = TrainingRecordType.Verified.ToString(), Value = TrainingRecordType.Verified.ToString() });
                allcategories.Add(new WebPagesSelectListItem { Text = TrainingRecordType.Unverified.ToString(), Value = TrainingRecordType.Unverified.ToString() });

                return allcategories;
            }
        }

        /// <summary>
        /// Two options whose values are the enum names "Ascending" and "Descending".
        /// </summary>
        public List<WebPagesSelectListItem> SortTrainingRecordsDirectionType
        {
            get
            {
                var sortDirectionOption = new List<WebPagesSelectListItem>();
                var optionSortByNameAscending = new WebPagesSelectListItem
                {
                    Text = "Ascending",
                    Value = SortTrainingRecordsDirectionValue.Ascending.ToString()
                };
                var optionSortByNameDescending = new WebPagesSelectListItem
                {
                    Text = "Descending",
                    Value = SortTrainingRecordsDirectionValue.Descending.ToString()
                };
                sortDirectionOption.Add(optionSortByNameAscending);
                sortDirectionOption.Add(optionSortByNameDescending);
                return sortDirectionOption;
            }
        }

        /// <summary>
        /// Not cached: each read asks the admin settings for the weeks value again.
        /// </summary>
        public int ExpiryWeeksThreshold => AdminSettingsIdentifiable.GetWeeksExpiry();
    }


}
