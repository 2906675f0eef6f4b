/*
 * Declares the provider contracts the application reaches through IoC.Resolve. RegisterDefaults
 * maps each interface here to an implementation under the interface's short name, so these names
 * must stay unique across namespaces, and swapping an implementation means registering again under
 * the same interface. The training category, course, supporting file and contractor contracts are
 * implemented by CategoriesForNsan, CoursesProvider, TrainingCoursesProvider,
 * SupportingFilesProvider and IndividualContractorsStrategy. ITrainingRecordsProvider is
 * registered with TrainingRecordsProvider.
 */
using System;
using System.Collections.Generic;
using System.Web;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;
using SYNEMEX.PDL.InputOutput.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using WebPagesSelectListItem = System.Web.WebPages.Html.SelectListItem;
using DaoExpiryUnit = SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    /// <summary>
    /// In CategoriesForNsan, every list is rebuilt on each call and each lookup returns null when
    /// nothing matches.
    /// </summary>
    public interface ITrainingCategoriesProvider
    {
        Category GetCategory(string name);
        Category GetCategory(Guid id);
        Category GetCategoryByShortCode(string shortCode);
        List<Category> GetTrainingCourseCategories();
        List<WebPagesSelectListItem> GetTrainingCourseCategoriesAsSelectList();
        List<WebPagesSelectListItem> GetTrainingCourseCategoriesAsSelectListWithShortnames();
        List<WebPagesSelectListItem> GetCategoryTypesSelectListAsShortNames();
    }

    /// <summary>
    /// Registered with TrainingRecordsProvider. The methods cover a record's lifetime: creating it,
    /// computing its expiry, deleting it, and linking it to courses, organisations and files.
    /// </summary>
    public interface ITrainingRecordsProvider
    {
        EvidenceRecord GetById(Guid id);
        EvidenceRecord RetrieveEvidenceById(Guid id);
        List<EvidenceRecord> GetAll();
        List<EvidenceRecord> GetAllTrainingRecordsForUser(User user);
        EvidenceRecord AddWithReturn(EvidenceRecord record, string userName);
        string GenerateReferenceId();
        /// <summary>
        /// The three overloads take the expiry unit as the domain ExpiryUnit, as the DAO's
        /// ExpiryUnit, or as a string. DaoExpiryUnit is an alias that keeps the two enums of the
        /// same name apart.
        /// </summary>
        DateTime? CalculateExpiryDate(DateTime? completed, ExpiryUnit? unit, int? value);
        DateTime? CalculateExpiryDate(DateTime? completed, DaoExpiryUnit? unit, int? value);
        DateTime? CalculateExpiryDate(DateTime? completed, string unit, int? value);
        /// <summary>
        /// deactivateOnly selects between deactivating the record and deleting it.
        /// </summary>
        void DeleteTrainingRecord(EvidenceRecord record, bool deactivateOnly);
        void DeleteAllTrainingRecordsForUser(Guid userId);
        void DeleteAssociatedFilesAndLinks(EvidenceRecord record);
        /// <summary>
        /// The return type is Exception, so callers receive an exception object as a value and must
        /// inspect what comes back.
        /// </summary>
        Exception DeleteSupportingFile(Resource resource, EvidenceRecord record);
        Course GetAssociatedTrainingCourse(EvidenceRecord record);
        void RelationshipLinkTrainingRecordWithTrainingCourse(EvidenceRecord record, Course course);
        List<RelationshipLink> GetRecordToOrgLinks(EvidenceRecord record);
        void LinkRecordToOrg(EvidenceRecord record, Organisation organisation);
        Organisation GetSourceOrganisation(EvidenceRecord record);
        List<Guid> GetSourceOrganisationParentOrgIds(Organisation source, Organisation topLevel);
        bool OrganisationIsInListOfOrgsIds(Organisation organisation, List<Guid> organisationIds);
    }

    /// <summary>
    /// CoursesProvider implements this. Its Create and Link methods replace a course's earlier link
    /// of the same name.
    /// </summary>
    public interface ICoursesProvider
    {
        Course GetCourseById(Guid id);
        List<Course> GetAllMasterNsaApprovedCourses();
        List<Course> GetAllMasterQualificationCourses();
        RelationshipLink CreateMasterRelationshipLink(Course course, Category category);
        void DeleteMasterCourseLink(Course course);
        void LinkCourseToMaster(Course course, Course masterCourse);
        void DeleteCourseFromMasterCourse(Course course);
        List<Course> GetCoursesForMasterCourse(Course masterCourse);
        Course GetMasterCourseForCourse(Course course);
        RelationshipLink GetAvailabilityLink(Course course, Organisation organisation);
        void MakeAvailable(Course course, Organisation organisation);
        void DeleteAvailability(Course course, Organisation organisation);
        bool CourseIsAvailableToOrganisations(Course course);
    }

    /// <summary>
    /// In TrainingCoursesProvider, GetTopLevelCourses returns null for a null organisation while
    /// the GetCoursesForOrganisation overloads return lists.
    /// </summary>
    public interface ITrainingCoursesProvider
    {
        Category GetCourseCategory(Course course);
        Organisation GetCourseOrganisation(Course course);
        List<Course> GetCoursesForOrganisation(Organisation organisation);
        List<Course> GetCoursesForOrganisation(List<Organisation> organisations);
        List<Course> GetTopLevelCourses(Organisation organisation);
    }

    /// <summary>
    /// DownloadSupportingFileResource writes the file to the current HTTP response rather than
    /// returning it, so it can be used only during a request.
    /// </summary>
    public interface ISupportingFilesProvider
    {
        IEvidenceManagerItem GetById(Guid id);
        IEvidenceManagerItem CreateSupportingFileForTrainingRecord(HttpPostedFileBase file, Guid creatorId, EvidenceRecord record, Guid? ownerId);
        IEnumerable<IEvidenceManagerItem> GetItemsAssociatedWithTrainingRecord(EvidenceRecord record);
        void AssociateItemWithTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record);
        void DissociateItemFromTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record);
        RelationshipLink GetItemAssociationWithTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record);
        void DownloadSupportingFileResource(Guid id);
    }

    /// <summary>
    /// The Guid overload of UserIsAnIndividualContractor loads the user and defers to the User
    /// overload.
    /// </summary>
    public interface IIndividualContractorsStrategy
    {
        bool UserIsAnIndividualContractor(User user);
        bool UserIsAnIndividualContractor(Guid userId);
        Organisation GetLeadOrganisationForUser(Guid userId);
    }
}
