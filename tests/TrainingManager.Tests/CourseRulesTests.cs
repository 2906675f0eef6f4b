/*
 * Exercises course search through BaseController and the two expiry recalculations of
 * TrainingUpdatesApiController against data built in-process. Each test creates courses and
 * evidence records with the domain classes, links them to organisations, categories and courses
 * through RelationshipLink, calls the endpoint, then reloads records by id to check the stored
 * values. AddCourse and AddRecord build the fixtures, Call runs an endpoint synchronously and
 * unwraps its text reply, and AssertRecord compares four persisted fields.
 */
using System;
using System.Linq;
using System.Web.Http.Results;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using TrainingManager.Api;
using TrainingManager.Controllers;
using Xunit;

namespace TrainingManager.Tests
{
    /// <summary>The rules beneath course administration, in-process: the course search and the training-updates recalculation.</summary>
    public class CourseRulesTests
    {
        /// <summary>
        /// Course search with "child" returns only the child's courses, while "parent" with
        /// children set also returns the child's courses.
        /// </summary>
        private static readonly Guid _parent = new Guid("0a000000-0000-0000-0000-000000000001");
        private static readonly Guid _child = new Guid("0a000000-0000-0000-0000-000000000002");
        /// <summary>
        /// Category ids are kept as strings because they are passed to the search as a filter and
        /// also turned into a Guid for Category.GetById.
        /// </summary>
        private const string Internal = "0d000000-0000-0000-0000-000000000005";
        private const string Licences = "0d000000-0000-0000-0000-000000000006";
        /// <summary>
        /// Every record is completed on this date, so a 5-year period gives an expiry of 2029-02-01
        /// and a 4-year maximum gives 2028-02-01.
        /// </summary>
        private static readonly DateTime _completed = new DateTime(2024, 2, 1);

        public CourseRulesTests()
        {
            // xUnit creates a new instance for each test case, so the environment is prepared
            // before every test.
            TestEnvironment.Prepare();
        }

        // The seed's "First Aid at Work" (parent, Internal, Active) and three more.
        [Theory]
        [InlineData("parent", false, null, null, null, null, "Banksman,First Aid at Work")]
        [InlineData("parent", true, null, null, null, null, "Abrasive Wheels,Banksman,Crane Slinger,First Aid at Work")]
        [InlineData("parent", true, null, null, null, "name_desc", "First Aid at Work,Crane Slinger,Banksman,Abrasive Wheels")]
        [InlineData("child", false, null, null, null, null, "Abrasive Wheels,Crane Slinger")]
        [InlineData("", true, null, Licences, null, null, "Banksman,Crane Slinger")]
        [InlineData("parent", true, null, null, "Active", null, "Abrasive Wheels,Crane Slinger,First Aid at Work")]
        [InlineData("parent", true, "AN ", null, null, null, "Banksman,Crane Slinger")]
        public void CourseSearchFiltersByOrganisationCategoryStatusAndName(string organisation, bool children, string name, string category, string status, string sort, string expected)
        {
            // Banksman is the only inactive course, so filtering on "Active" drops it and leaves
            // the other three.
            AddCourse("Banksman", _parent, Licences, CourseStatus.Inactive);
            AddCourse("Crane Slinger", _child, Licences, CourseStatus.Active);
            AddCourse("Abrasive Wheels", _child, Internal, CourseStatus.Active);
            // An empty string selects no organisation. With the Licences category, courses from
            // both organisations are found.
            var selected = organisation == "" ? "" : (organisation == "parent" ? _parent : _child).ToString();

            // The "AN " case expects Banksman and Crane Slinger, which only match if the name is
            // trimmed and compared case-insensitively. With no sort the results are ascending by
            // name, and "name_desc" reverses them.
            var found = new BaseController().GetCoursesSummaryData(selected, children, Organisation.GetById(_parent), name, category, status, sort);
            Assert.Equal(expected, string.Join(",", found.Select(c => c.CourseName)));
        }

        // Expiry from the completion date and the course's period (5 years); ManualOverride leaves overridden records alone.
        [Theory]
        [InlineData(false, "2 of 2")]
        [InlineData(true, "1 of 1")]
        public void UpdateRecomputesTheExpiryOfTheCoursesActiveRecordsOfTheOrganisation(bool manualOverride, string counted)
        {
            var course = AddCourse("Scaffold Inspection", _parent, Internal, CourseStatus.Active, 5);
            // This record starts with ValidityOverride true and ends with it false, so the
            // recalculation also clears that flag.
            var plain = AddRecord(course, _parent, new DateTime(2025, 2, 1), false, validityOverride: true);
            // Without ManualOverride this record is recomputed to 2029-02-01 and its override flag
            // cleared. With ManualOverride it is left out of both the update and the count, giving
            // "1 of 1".
            var overridden = AddRecord(course, _parent, new DateTime(2030, 6, 1), true);
            // Inactive records and records linked to another organisation are excluded from the
            // count, so "2 of 2" covers only plain and overridden.
            var inactive = AddRecord(course, _parent, new DateTime(2025, 2, 1), false, active: false);
            var otherOrganisation = AddRecord(course, _child, new DateTime(2025, 2, 1), false);

            var answer = Call(course, manualOverride, false);

            Assert.Equal(counted + " training records of the course Scaffold Inspection had their expiry dates updated", answer);
            AssertRecord(plain, new DateTime(2029, 2, 1), false, null, false);
            if (manualOverride) AssertRecord(overridden, new DateTime(2030, 6, 1), true, null, false);
            else AssertRecord(overridden, new DateTime(2029, 2, 1), false, null, false);
            AssertRecord(inactive, new DateTime(2025, 2, 1), false, null, false);
            AssertRecord(otherOrganisation, new DateTime(2025, 2, 1), false, null, false);
        }

        // Max: expiry capped at the maximum (4 years) with the validity date set as a new record's would be.
        [Theory]
        [InlineData(false, "3 of 3")]
        [InlineData(true, "2 of 2")]
        public void MaxCapsExpiryAtTheMaximumAndSetsTheValidityDate(bool manualOverride, string counted)
        {
            var course = AddCourse("Confined Space", _parent, Internal, CourseStatus.Active, 5, 4);
            var max = new DateTime(2028, 2, 1);
            // 2029-02-01 is past the 2028-02-01 maximum, so it is capped, ValidityDate becomes the
            // maximum and ValidityOverride becomes true.
            var longer = AddRecord(course, _parent, new DateTime(2029, 2, 1), false);
            // 2026-02-01 is already within the maximum, so the expiry stays. The record still gets
            // the maximum as its ValidityDate, with ValidityOverride false, and it counts towards
            // "3 of 3".
            var shorter = AddRecord(course, _parent, new DateTime(2026, 2, 1), false);
            var overridden = AddRecord(course, _parent, new DateTime(2030, 6, 1), true);

            var answer = Call(course, manualOverride, true);

            Assert.Equal(counted + " training records of the course Confined Space had their expiry dates updated", answer);
            AssertRecord(longer, max, false, max, true);
            AssertRecord(shorter, new DateTime(2026, 2, 1), false, max, false);
            if (manualOverride) AssertRecord(overridden, new DateTime(2030, 6, 1), true, null, false);
            else AssertRecord(overridden, max, false, max, true);

            // When a course has a period but no maximum, the count is "0 of 1" and the record
            // keeps its expiry with no validity date.
            var noMaximum = AddCourse("Asbestos Awareness", _parent, Internal, CourseStatus.Active, 1);
            var untouched = AddRecord(noMaximum, _parent, new DateTime(2025, 2, 1), false);
            Assert.StartsWith("0 of 1 ", Call(noMaximum, manualOverride, true));
            AssertRecord(untouched, new DateTime(2025, 2, 1), false, null, false);
        }

        private static string Call(Course course, bool manualOverride, bool max)
        {
            var controller = new TrainingUpdatesApiController();
            var id = course.Id.Value;
            // .Result blocks until the async action completes. The cast below throws if the action
            // returns anything but an OK result carrying a string.
            var result = max
                ? controller.UpdateMaxExpiryDatesByCourseAsync(_parent, id, manualOverride ? "ManualOverride" : null).Result
                : controller.UpdateExpiryDatesByCourseAsync(_parent, id, manualOverride ? "ManualOverride" : null).Result;
            return ((OkNegotiatedContentResult<string>)result).Content;
        }

        private static Course AddCourse(string title, Guid organisation, string category, CourseStatus status, int? years = null, int? maxYears = null)
        {
            // The unit is set only when a period is given, so a course without years has neither a
            // value nor a unit.
            var course = new Course { Title = title, Description = title, Status = status, ExpiryPeriodValue = years, ExpiryPeriodUnit = years == null ? (ExpiryUnit?)null : ExpiryUnit.Year };
            course.Save();
            RelationshipLink.Create(course, "CourseToOrganisation", Organisation.GetById(organisation));
            RelationshipLink.Create(course, "CourseToCategory", Category.GetById(new Guid(category)));
            if (maxYears != null)
            {
                // The maximum expiry is written straight to the course's table after Save, using
                // the course id, so it is only present when maxYears is supplied.
                TestEnvironment.Execute("UPDATE cour_course SET MaxExpiryValue = @p0, MaxExpiryUnit = '2' WHERE courseId = @p1", maxYears, course.Id);
            }
            return course;
        }

        private static Guid AddRecord(Course course, Guid organisation, DateTime expiry, bool overridden, bool active = true, bool validityOverride = false)
        {
            var record = new EvidenceRecord
            {
                Name = course.Title, OwnerId = new Guid("0c000000-0000-0000-0000-000000000002"), CompletedDate = _completed, ExpiryDate = expiry,
                ExpiryDateOverride = overridden, ValidityOverride = validityOverride, IsActive = active, RecordType = "Other"
            };
            record.Save();
            // The course and organisation links decide which records a recalculation picks up, as
            // the untouched record of the child organisation shows.
            RelationshipLink.Create(record, "TrainingRecordToCourse", course);
            RelationshipLink.Create(record, "TrainingRecordToOrganisation", Organisation.GetById(organisation));
            // Only the id is returned, so assertions reload the record and check what was
            // persisted rather than this in-memory object.
            return record.Id.Value;
        }

        private static void AssertRecord(Guid id, DateTime expiry, bool expiryOverride, DateTime? validity, bool validityOverride)
        {
            var record = EvidenceRecord.GetById(id);
            Assert.Equal(expiry, record.ExpiryDate);
            Assert.Equal(expiryOverride, record.ExpiryDateOverride);
            Assert.Equal(validity, record.ValidityDate);
            Assert.Equal(validityOverride, record.ValidityOverride);
        }
    }
}
