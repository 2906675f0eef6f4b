/*
 * Keeps every course relationship in the link table: methods create, find and delete links by name
 * and load the course, category or organisation at the other end by id. Replace-style methods
 * delete a course's existing links of a name before creating one, so each course keeps a single
 * master category and a single master. Availability is checked before it is created and removed in
 * a loop. Lists skip ends that no longer load, and the master and organisation lists also skip
 * deleted courses and sort by title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using LinkNames = SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums.RelationshipLinkNames;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    /// <summary>
    /// Master courses (a master links to its category with 'MasterCourse'; a course to its master
    /// with 'CourseToMasterCourse') and a course's availability to organisations ('CourseAvailability').
    /// </summary>
    public class CoursesProvider : ICoursesProvider
    {
        public Course GetCourseById(Guid id)
        {
            return Course.GetById(id);
        }

        public List<Course> GetAllMasterNsaApprovedCourses()
        {
            // The category short code picks which master list is returned. "Accredited" is matched
            // ignoring case.
            return GetMasterCourses("Accredited");
        }

        public List<Course> GetAllMasterQualificationCourses()
        {
            return GetMasterCourses("Qualification");
        }

        private static List<Course> GetMasterCourses(string categoryShortCode)
        {
            // Builds CategoriesForNsan directly rather than resolving ITrainingCategoriesProvider,
            // so replacing that registration does not change this lookup.
            var category = new CategoriesForNsan().GetCategoryByShortCode(categoryShortCode);
            if (category == null) return new List<Course>();
            // Master courses are the sources of MasterCourse links that point at the category.
            return RelationshipLink.GetByTargetObjectAndLinkName(category, LinkNames.MasterCourse)
                .Select(link => Course.GetById(link.SourceObjectId))
                .Where(course => course != null && course.Status != CourseStatus.Deleted)
                .OrderBy(course => course.Title).ToList();
        }

        public RelationshipLink CreateMasterRelationshipLink(Course course, Category category)
        {
            // Deleting first removes every earlier MasterCourse link from the course, so after
            // this it has exactly one.
            DeleteMasterCourseLink(course);
            return RelationshipLink.Create(course, LinkNames.MasterCourse, category);
        }

        public void DeleteMasterCourseLink(Course course)
        {
            // A null course is ignored rather than queried.
            if (course != null) RelationshipLink.DeleteBySourceObjectAndLinkName(course, LinkNames.MasterCourse);
        }

        public void LinkCourseToMaster(Course course, Course masterCourse)
        {
            // Clears all of the course's CourseToMasterCourse links first, so relinking moves the
            // course to the new master instead of adding a second one.
            DeleteCourseFromMasterCourse(course);
            RelationshipLink.Create(course, LinkNames.CourseToMasterCourse, masterCourse);
        }

        public void DeleteCourseFromMasterCourse(Course course)
        {
            if (course != null) RelationshipLink.DeleteBySourceObjectAndLinkName(course, LinkNames.CourseToMasterCourse);
        }

        public List<Course> GetCoursesForMasterCourse(Course masterCourse)
        {
            // Unlike the master lists, this neither filters out deleted courses nor sorts, so
            // results keep the links' oldest-first order.
            return RelationshipLink.GetByTargetObjectAndLinkName(masterCourse, LinkNames.CourseToMasterCourse)
                .Select(link => Course.GetById(link.SourceObjectId)).Where(course => course != null).ToList();
        }

        public Course GetMasterCourseForCourse(Course course)
        {
            // The oldest CourseToMasterCourse link decides the master.
            var link = RelationshipLink.GetBySourceObjectAndLinkName(course, LinkNames.CourseToMasterCourse).FirstOrDefault();
            return link != null ? Course.GetById(link.TargetObjectId) : null;
        }

        public RelationshipLink GetAvailabilityLink(Course course, Organisation organisation)
        {
            // organisation.Id is nullable, and a null id compares unequal to every Guid, so an
            // unsaved organisation finds no link. A null organisation throws.
            return RelationshipLink.GetBySourceObjectAndLinkName(course, LinkNames.CourseAvailability)
                .FirstOrDefault(link => link.TargetObjectId == organisation.Id);
        }

        public void MakeAvailable(Course course, Organisation organisation)
        {
            // Checking first keeps this method from adding a second link for the same course and
            // organisation.
            if (GetAvailabilityLink(course, organisation) == null)
            {
                RelationshipLink.Create(course, LinkNames.CourseAvailability, organisation);
            }
        }

        public void DeleteAvailability(Course course, Organisation organisation)
        {
            var link = GetAvailabilityLink(course, organisation);
            // Re-queries after each delete until none is left, so duplicate links made elsewhere
            // are removed too. This costs one delete and one query per link.
            while (link != null)
            {
                link.Delete();
                link = GetAvailabilityLink(course, organisation);
            }
        }

        public bool CourseIsAvailableToOrganisations(Course course)
        {
            // True when the course has an availability link to at least one organisation,
            // whichever it is.
            return RelationshipLink.GetBySourceObjectAndLinkName(course, LinkNames.CourseAvailability).Any();
        }
    }

    /// <summary>
    /// A course's category and organisation, and the courses of organisations.
    /// </summary>
    public class TrainingCoursesProvider : ITrainingCoursesProvider
    {
        public Category GetCourseCategory(Course course)
        {
            // The oldest CourseToCategory link decides the category.
            var link = RelationshipLink.GetBySourceObjectAndLinkName(course, LinkNames.CourseToCategory).FirstOrDefault();
            return link != null ? Category.GetById(link.TargetObjectId) : null;
        }

        public Organisation GetCourseOrganisation(Course course)
        {
            var link = RelationshipLink.GetBySourceObjectAndLinkName(course, LinkNames.CourseToOrganisation).FirstOrDefault();
            return link != null ? Organisation.GetById(link.TargetObjectId) : null;
        }

        /// <summary>
        /// The courses, not deleted, that the organisation provides.
        /// </summary>
        public List<Course> GetCoursesForOrganisation(Organisation organisation)
        {
            // A null or unsaved organisation yields an empty list without a query.
            if (organisation == null || organisation.Id == null) return new List<Course>();
            return RelationshipLink.GetByTargetIdAndLinkName(organisation.Id.Value, LinkNames.CourseToOrganisation)
                .Select(link => Course.GetById(link.SourceObjectId))
                .Where(course => course != null && course.Status != CourseStatus.Deleted)
                .OrderBy(course => course.Title).ToList();
        }

        public List<Course> GetCoursesForOrganisation(List<Organisation> organisations)
        {
            // Concatenates per-organisation results in list order. A course linked to two listed
            // organisations appears twice, and a null list throws.
            return organisations.SelectMany(GetCoursesForOrganisation).ToList();
        }

        /// <summary>
        /// The courses of the organisation's top level parent.
        /// </summary>
        public List<Course> GetTopLevelCourses(Organisation organisation)
        {
            // Returns null rather than an empty list for a null organisation, unlike
            // GetCoursesForOrganisation.
            if (organisation == null) return null;
            return GetCoursesForOrganisation(organisation.GetTopLevelParent<Organisation>());
        }
    }
}
