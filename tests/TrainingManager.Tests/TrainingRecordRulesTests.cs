/*
 * Checks, without the web server, the rules under the training record jobs: expiry dates from the
 * controller and the provider, the course look-up's capped expiry, view model and settings
 * validation, error-to-member mapping, list filtering and ordering, and text encoding. xUnit
 * builds a new class instance for each test, so the constructor's Prepare call gives every test a
 * new database file and the en-GB culture before it runs. Dates in the cases are written
 * yyyy-MM-dd and turned into nullable DateTime by Date, so a null case stands for a missing date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SYNEMEX.PDL.TrainingManager.Domain;
using TrainingManager.Controllers;
using TrainingManager.Validation;
using TrainingManager.ViewModels;
using Xunit;
using DaoExpiryUnit = SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit;
using Results = TrainingManager.ViewModels.TrainingRecordsResultsViewModel;

namespace TrainingManager.Tests
{
    /// <summary>The rules the training record jobs rest on, in-process: expiry arithmetic and its cap, validation, ordering and filtering, encoding.</summary>
    public class TrainingRecordRulesTests
    {
        /// <summary>
        /// The completed date and the expiry date fail with this same text, so the validation test
        /// compares it for either member.
        /// </summary>
        private const string DateMessage = "* Please enter a valid date in the format dd/mm/yyyy";
        /// <summary>
        /// Because this runs before every test, the course test's UPDATE never reaches another
        /// test's database.
        /// </summary>
        public TrainingRecordRulesTests()
        {
            TestEnvironment.Prepare();
        }

        /// <summary>
        /// A month or year added at a month's end lands on the last valid day: 31 January plus one
        /// month gives 29 February 2024, and 29 February 2024 plus three years gives 28 February
        /// 2027. A value of 0 or a missing completion date gives no expiry.
        /// </summary>
        [Theory]
        [InlineData("2024-01-01", DaoExpiryUnit.Day, 10, "2024-01-11")]
        [InlineData("2024-01-31", DaoExpiryUnit.Month, 1, "2024-02-29")]
        [InlineData("2024-02-29", DaoExpiryUnit.Year, 3, "2027-02-28")]
        [InlineData("2024-01-01", DaoExpiryUnit.Year, 0, null)]
        [InlineData(null, DaoExpiryUnit.Year, 3, null)]
        public void ControllerExpiryAddsDaysMonthsOrYears(string completed, DaoExpiryUnit unit, int value, string expected)
        {
            Assert.Equal(Date(expected), new BaseController().CalculateExpiryDate(Date(completed), unit, value));
        }

        /// <summary>
        /// The provider takes the unit as text, either a name or the numbers 0, 1 and 2 for days,
        /// months and years, so 1 January 2024 plus "1" and 6 is 1 July 2024. An unknown number, an
        /// unknown name or a negative value gives null.
        /// </summary>
        [Theory]
        [InlineData("0", 10, "2024-01-11")]
        [InlineData("1", 6, "2024-07-01")]
        [InlineData("2", 4, "2028-01-01")]
        [InlineData("Day", 1, "2024-01-02")]
        [InlineData("Month", 18, "2025-07-01")]
        [InlineData("Year", 3, "2027-01-01")]
        [InlineData("3", 1, null)]
        [InlineData("Week", 1, null)]
        [InlineData("2", -1, null)]
        public void ProviderExpiryTakesUnitNamesAndNumbers(string unit, int value, string expected)
        {
            Assert.Equal(Date(expected), new TrainingRecordsProvider().CalculateExpiryDate(Date("2024-01-01"), unit, value));
        }

        // The course look-up's expiry for a completion date, capped by the course's maximum expiry ("1" months, "2" years).
        [Theory]
        [InlineData(5, 4, "2", "1/1/2024", false)]
        [InlineData(3, 4, "2", "1/1/2023", true)]
        [InlineData(3, 18, "1", "1/7/2021", false)]
        [InlineData(5, null, null, "1/1/2025", true)]
        public void CourseExpiryIsCappedByTheMaximumExpiry(int years, int? maxValue, string maxUnit, string expected, bool allowOverride)
        {
            // Exactly one changed row shows the seeded course exists; the maximum columns take
            // null for the uncapped case.
            var courseId = new Guid("0e000000-0000-0000-0000-000000000001");
            Assert.Equal(1, TestEnvironment.Execute("UPDATE cour_course SET expiryValue = @p0, MaxExpiryValue = @p1, MaxExpiryUnit = @p2 WHERE courseId = @p3", years, maxValue, maxUnit, courseId));

            // The completion date goes in as dd/MM/yyyy text. From 1 January 2020, 5 years passes
            // a 4-year cap, so the expiry is 1/1/2024 and override is refused; 3 years stays
            // 1/1/2023 with override allowed; an 18-month cap cuts 3 years to 1/7/2021. Expiry
            // text has no leading zeros.
            var course = (CourseFind)new BaseController().GetTrainingCourseViaAjax(courseId, "01/01/2020").Data;
            Assert.True(course.Result);
            Assert.Equal(expected, course.Expiry);
            Assert.Equal(allowOverride, course.AllowOverride);
        }

        [Fact]
        public void ValidateViewModelGivesOneErrorPerFailingMemberAndDate()
        {
            // A model with valid fields and a dd/mm/yyyy expiry gives null, not an empty result.
            var validator = new ValidationResultObject();
            var valid = new TrainingRecordViewModel { Name = "First aid", Description = "Course", CompletedDate = new DateTime(2024, 1, 1), Source = "Acme" };
            Assert.Null(validator.ValidateViewModel(valid, new Dictionary<string, string> { { "ExpiryDate", "31/12/2026" } }));

            // Month 31 fails the dd/mm/yyyy format, giving one error whose member list holds only
            // ExpiryDate.
            var badDate = validator.ValidateViewModel(valid, new Dictionary<string, string> { { "ExpiryDate", "12/31/2026" } });
            Assert.Equal(new[] { DateMessage }, badDate.Errors);
            Assert.Equal("ExpiryDate", badDate.MemberNames.Single().Single());

            // Each field fails once: empty name, angle brackets in the description, an ampersand
            // in the source, no completed date and an impossible expiry, so five errors each keyed
            // by one member.
            var invalid = new TrainingRecordViewModel { Name = "", Description = "<b>", Source = "Acme & Co" };
            var result = validator.ValidateViewModel(invalid, new Dictionary<string, string> { { "ExpiryDate", "2026-31-31" } });
            Assert.Equal(result.Errors.Count, result.MemberNames.Count);
            var errors = result.ErrorToMemberDictionary;
            Assert.Equal(new[] { "CompletedDate", "Description", "ExpiryDate", "Name", "Source" }, errors.Keys.OrderBy(k => k));
            Assert.Equal("* Please enter a name for this training record", errors["Name"]);
            Assert.Equal("* The characters '<' and '>' are invalid", errors["Description"]);
            Assert.Equal(DateMessage, errors["CompletedDate"]);
            Assert.Equal(DateMessage, errors["ExpiryDate"]);
            Assert.StartsWith("* Please only enter alphanumeric characters", errors["Source"]);
        }

        [Fact]
        public void AdminSettingsValidateTheWeekThreshold()
        {
            var settings = new AdminSettingsViewModel();
            // The last argument asks for every property attribute to be checked on the settings
            // left at their defaults.
            Assert.True(System.ComponentModel.DataAnnotations.Validator.TryValidateObject(settings, new System.ComponentModel.DataAnnotations.ValidationContext(settings),
                new List<System.ComponentModel.DataAnnotations.ValidationResult>(), true));
        }

        [Fact]
        public void MapErrorToMemberKeepsTheFirstErrorOfEachMemberAndSkipsErrorsWithoutOne()
        {
            // Errors and MemberNames are parallel lists: the second error names no member, and
            // Name is named by the first, third and fourth.
            var result = new ValidationResultObject
            {
                Errors = new List<string> { "first", "no member", "second", "other" },
                MemberNames = new List<List<string>> { new List<string> { "Name" }, new List<string>(), new List<string> { "Name" }, new List<string> { "Source", "Name" } }
            };

            // Name keeps "first" although two later errors also name it, the memberless error is
            // dropped, and Source takes "other".
            var map = result.MapErrorToMember(result);
            Assert.Equal(2, map.Count);
            Assert.Equal("first", map["Name"]);
            Assert.Equal("other", map["Source"]);
        }

        [Theory]
        [InlineData("All", Results.OrderTrainingRecordsByValue.Name, Results.SortTrainingRecordsDirectionValue.Ascending, "Alpha,Bravo,Charlie,Delta")]
        [InlineData("All", Results.OrderTrainingRecordsByValue.DateCompleted, Results.SortTrainingRecordsDirectionValue.Descending, "Delta,Alpha,Charlie,Bravo")]
        [InlineData("All", Results.OrderTrainingRecordsByValue.DateCreated, Results.SortTrainingRecordsDirectionValue.Ascending, "Charlie,Bravo,Delta,Alpha")]
        [InlineData("Other", Results.OrderTrainingRecordsByValue.Name, Results.SortTrainingRecordsDirectionValue.Descending, "Echo,Alpha")]
        [InlineData("Unverified", Results.OrderTrainingRecordsByValue.ExpiryDate, Results.SortTrainingRecordsDirectionValue.Ascending, "Delta,Charlie")]
        public void SortTrainingRecordsFiltersByTypeAndOrders(string type, Results.OrderTrainingRecordsByValue order, Results.SortTrainingRecordsDirectionValue direction, string expected)
        {
            // Charlie is unverified by its flag and Delta by its type; completion, expiry and
            // creation dates all differ so each order is distinct.
            var records = new List<TrainingRecordViewModel>
            {
                Record("Alpha", "Other", true, "2021-05-01", "2024-05-01", "2026-04-01"),
                Record("Bravo", "Accredited", true, "2019-05-01", "2025-05-01", "2026-02-01"),
                Record("Charlie", "Other", false, "2020-05-01", "2023-05-01", "2026-01-01"),
                Record("Delta", "Unverified", true, "2022-05-01", "2022-06-01", "2026-03-01"),
            };
            // Echo, a verified record of type Other, is only added where a filter must keep it or
            // leave it out.
            if (type != "All") records.Add(Record("Echo", "Other", true, "2018-05-01", "2021-05-01", "2026-05-01"));
            var model = new Results
            {
                TrainingRecordViewModels = records,
                SelectedSortTrainingRecordsBy = type,
                SelectedOrderTrainingRecordsByValue = order,
                SelectedSortTrainingRecordsDirectionValue = direction
            };

            // The cases show the filters: Other keeps verified records of that type, so Charlie
            // drops out; Unverified keeps Delta by type and Charlie by its flag, ordered by
            // expiry, 2022 before 2023.
            var sorted = new BaseController().SortTrainingRecords(model);
            Assert.Equal(expected, string.Join(",", sorted.TrainingRecordViewModels.Select(r => r.Name)));
        }

        [Theory]
        [InlineData("Plain name", "Plain name")]
        [InlineData(@"C:\files\first aid", @"C:\\files\\first aid")]
        [InlineData("Fish & \"Chips\" <b>", "Fish &amp; &quot;Chips&quot; &lt;b&gt;")]
        [InlineData(@"\\", @"\\\\")]
        public void EncodeStringDoublesBackslashesAndEncodesHtml(string text, string expected)
        {
            // The plain encoder, set so that HttpUtility does not load the web configuration, which
            // under Mono takes the test configuration's place for the rest of the run.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
            // Every backslash is doubled, so two become four, and the ampersand, double quotes and
            // angle brackets become HTML entities.
            Assert.Equal(expected, new BaseController().EncodeString(text));
        }

        private static TrainingRecordViewModel Record(string name, string type, bool verified, string completed, string expires, string created)
        {
            return new TrainingRecordViewModel
            {
                Name = name, SelectedItemType = type, IsVerified = verified,
                CompletedDate = Date(completed), ExpiryDate = Date(expires), RecordCreatedDate = Date(created)
            };
        }

        /// <summary>
        /// Parses with the invariant culture, so the en-GB culture set by Prepare does not change
        /// the reading.
        /// </summary>
        private static DateTime? Date(string value)
        {
            return value == null ? (DateTime?)null : DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
