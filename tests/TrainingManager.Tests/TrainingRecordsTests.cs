/*
 * Drives the training record pages, the JSON endpoints and api/trainingrecords through the running
 * site, with clients from the shared SiteFixture signed in as the seeded admin, member or manager,
 * then checks the stored rows by reading the site's database file directly. The tests share one
 * site and one database and run one at a time, so new records get names made distinct by Unique
 * and checks look rows up by id. AddRecord posts the ajax form and pulls the new id from the
 * answer; form posts first GET a page to copy its antiforgery token with Token, and JSON answers
 * are unwrapped by Json before matching.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace TrainingManager.Tests
{
    /// <summary>Jobs 2-11, 23 and 24: the training record pages, JSON endpoints and api/trainingrecords, through the running site.</summary>
    [Collection("Site")]
    public class TrainingRecordsTests
    {
        /// <summary>
        /// Ids of seeded rows: Member is the user named member, Organisation the organisation its
        /// records link to, ChildOrganisation the one reached through ChildGroup, Course the course
        /// named First Aid at Work and Reason its extension reason shown as Long-term sick leave.
        /// </summary>
        private const string Member = "0c000000-0000-0000-0000-000000000002";
        private const string Manager = "0c000000-0000-0000-0000-000000000003";
        private const string Organisation = "0a000000-0000-0000-0000-000000000001";
        private const string ChildOrganisation = "0a000000-0000-0000-0000-000000000002";
        private const string ChildGroup = "0b000000-0000-0000-0000-000000000002";
        private const string Course = "0e000000-0000-0000-0000-000000000001";
        private const string Reason = "13000000-0000-0000-0000-000000000001";
        private readonly SiteFixture _site;

        public TrainingRecordsTests(SiteFixture site)
        {
            _site = site;
        }

        // Job 2: the records handed to Index are listed with their course, history flag and extension reason.
        [Fact]
        public void IndexListsTheRecordsHandedToIt()
        {
            using (var client = SignedIn("admin"))
            {
                // An earlier record of the same course is added first so the second has a record
                // behind it, which the History link checked below rests on.
                AddRecord(client, Manager, "x", "01/01/2018", "01/01/2021", Course);
                var second = AddRecord(client, Manager, "x", "01/01/2021", "01/01/2024", Course);
                string withCourse = Unique("Listed"), withoutCourse = Unique("Listed plain");
                // Index binds its list from the query string, so the rows are described by indexed
                // fields; the first carries a real record id and the extension reason, the second
                // only a name and an ISO completion date.
                var html = client.GetString("TrainingRecords/Index?TrainingRecordViewModels[0].Id=" + second +
                    "&TrainingRecordViewModels[0].OwnerId=" + Manager + "&TrainingRecordViewModels[0].Name=" + Uri.EscapeDataString(withCourse) +
                    "&TrainingRecordViewModels[0].ExtensionReason=" + Reason +
                    "&TrainingRecordViewModels[1].OwnerId=" + Manager + "&TrainingRecordViewModels[1].Name=" + Uri.EscapeDataString(withoutCourse) +
                    "&TrainingRecordViewModels[1].CompletedDate=2024-06-01");

                Assert.Contains(withCourse, html);
                Assert.Contains(withoutCourse, html);
                // The ISO date comes back as 01/06/2024 in the site's en-GB format, and the course
                // name and reason text appear though only ids were sent.
                Assert.Contains("01/06/2024", html);
                Assert.Contains("First Aid at Work", html);
                Assert.Contains("Long-term sick leave", html);
                Assert.Contains("/TrainingRecords/History/" + second, html);
                Assert.Contains("/TrainingRecords/Details/" + second, html);
            }
        }

        // Job 3: one record's page.
        [Fact]
        public void DetailsShowsTheRecord()
        {
            using (var client = SignedIn("member"))
            {
                var name = Unique("Details");
                // The extra provider field is shown on the page, and an empty course id leaves the
                // record without a course.
                var id = AddRecord(client, Member, name, "01/03/2024", "01/03/2026", "", "provider=Acme Safety");

                var html = client.GetString("TrainingRecords/Details/" + id);
                Assert.Contains(name, html);
                // The reference shown on the page is whatever the database holds for this id.
                Assert.Contains(Db("SELECT externalIdentifier FROM er_evidenceRecord WHERE evidenceRecordId = @p0", id), html);
                Assert.Contains("01/03/2024", html);
                Assert.Contains("Acme Safety", html);
            }
        }

        // Job 4: the form saves a record with its reference and links to the owner's organisation; a second one of the course archives the first.
        [Fact]
        public void CreateFormSavesLinksAndArchivesTheEarlierRecordOfTheCourse()
        {
            // A fresh user, named by its own id, is linked into ChildGroup so its organisation
            // comes from that group.
            var owner = Guid.NewGuid().ToString();
            Db("INSERT INTO aspnet_Users (UserId, UserName) VALUES (@p0, @p0)", owner);
            Db("INSERT INTO tbl_relationshipLinks (Id, sourceObjectID, targetObjectID, linkName) VALUES (@p0, @p1, @p2, 'User')", Guid.NewGuid().ToString(), ChildGroup, owner);
            using (var client = SignedIn("admin"))
            {
                string first = Unique("Form"), second = Unique("Form");
                // The first record is posted with a 2030 expiry; the course's 4-year maximum makes
                // it 2024-02-01 for its 1 February 2020 completion.
                var response = PostCreateForm(client, owner, first, "01/02/2020", "01/02/2030");
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                // A successful post redirects, and the success message shows on the next Index
                // page, HTML-decoded before matching.
                Assert.Contains("Successfully saved '" + first + "'", WebUtility.HtmlDecode(client.GetString("TrainingRecords/Index")));
                // The second record of the same course, completed in 2023 with no expiry, is what
                // archives the first.
                Assert.Equal(HttpStatusCode.Found, PostCreateForm(client, owner, second, "01/02/2023", "").StatusCode);

                var firstId = Db("SELECT evidenceRecordId FROM er_evidenceRecord WHERE name = @p0", first);
                var secondId = Db("SELECT evidenceRecordId FROM er_evidenceRecord WHERE name = @p0", second);
                // The generated reference starts TR-, and the owner and both links point at the
                // new user, its group's organisation and the course.
                Assert.StartsWith("TR-", Db("SELECT externalIdentifier FROM er_evidenceRecord WHERE evidenceRecordId = @p0", secondId));
                Assert.Equal(owner, Db("SELECT ownerId FROM er_evidenceRecord WHERE evidenceRecordId = @p0", secondId));
                Assert.Equal("2024-02-01", Db("SELECT substr(expiryDate, 1, 10) FROM er_evidenceRecord WHERE evidenceRecordId = @p0", firstId));
                Assert.Equal(ChildOrganisation, Linked(secondId, "TrainingRecordToOrganisation"));
                Assert.Equal(Course, Linked(secondId, "TrainingRecordToCourse"));
                // Adding 0 turns the stored flag into a number so it reads back as 0 or 1; the
                // archive is also logged with the owner's organisation.
                Assert.Equal("0", Db("SELECT isActive + 0 FROM er_evidenceRecord WHERE evidenceRecordId = @p0", firstId));
                Assert.Equal(ChildOrganisation, Db("SELECT OrganisationId FROM ef_TrainingRecordChange WHERE EvidenceRecordGuidId = @p0 AND Type = 'Archived Record'", firstId));
            }
        }

        // Job 5: AddTrainingRecordViaAjax takes the expiry from the course, an override or an extension reason, capped by the course's maximum (4 years).
        [Theory]
        [InlineData("05/03/2020", "", "", "2023-03-05")]
        [InlineData("", "01/01/2035", "", "2024-03-05")]
        [InlineData("05/09/2020", "", Reason, "2020-09-05")]
        [InlineData("01/01/2035", "", Reason, "2024-03-05")]
        public void AjaxAddTakesTheExpiryFromCourseOverrideOrReasonCappedByTheMaximum(string expires, string overrideDate, string reason, string expected)
        {
            using (var client = SignedIn("admin"))
            {
                // All cases complete on 5 March 2020. With no override or reason the posted expiry
                // gives way to the course's 3 years (2023-03-05); a 2035 override is capped at 4
                // years (2024-03-05); with a reason the posted expiry is kept under the cap
                // (2020-09-05) and capped over it.
                var id = AddRecord(client, Member, "x", "05/03/2020", expires, Course,
                    "overrideExpiryDate=" + overrideDate, "reason=" + reason);

                Assert.Equal(expected, Db("SELECT substr(expiryDate, 1, 10) FROM er_evidenceRecord WHERE evidenceRecordId = @p0", id));
                Assert.Equal(Course, Linked(id, "TrainingRecordToCourse"));
                Assert.Equal(Organisation, Linked(id, "TrainingRecordToOrganisation"));
            }
        }

        // Job 5: validation errors come back as JSON; EditTrainingRecordViaAjax saves the changes.
        [Fact]
        public void AjaxAnswersValidationErrorsAndEditSaves()
        {
            using (var client = SignedIn("member"))
            {
                // The empty name and the month 31 each come back as an ElementId and Message pair;
                // this post names the owner by username, not userId.
                var errors = Json(Post(client, "TrainingRecords/AddTrainingRecordViaAjax", "name=", "description=d",
                    "dateCompleted=01/03/2024", "dateExpires=2024-31-31", "itemType=Other", "username=member", "verify=false"));
                Assert.Contains("{\"ElementId\" : \"Name\", \"Message\" : \"* Please enter a name for this training record\"}", errors);
                Assert.Contains("{\"ElementId\" : \"ExpiryDate\", \"Message\" : \"* Please enter a valid date in the format dd/mm/yyyy\"}", errors);
                // A member adding a verified record for the manager is refused; the later edit
                // test's refused post for the manager also uses the Not mine prefix, so the count
                // stays 0.
                Assert.Contains("\"result\" : false", Json(Post(client, "TrainingRecords/AddTrainingRecordViaAjax", "name=" + Unique("Not mine"), "description=d",
                    "dateCompleted=01/03/2024", "itemType=Other", "userId=" + Manager, "verify=true")));
                Assert.Equal("0", Db("SELECT count(*) FROM er_evidenceRecord WHERE ownerId = @p0 AND name LIKE 'Not mine%'", Manager));

                var id = AddRecord(client, Member, Unique("Edit ajax"), "01/03/2024", "01/03/2026", "");
                var renamed = Unique("Edited ajax");
                // Dates are dd/MM/yyyy, so 02/03/2027 is stored as 2 March 2027 on this record
                // without a course.
                var answer = Json(Post(client, "TrainingRecords/EditTrainingRecordViaAjax", "id=" + id, "name=" + renamed,
                    "description=changed", "dateCompleted=02/03/2024", "dateExpires=02/03/2027", "itemType=Other", "userId=" + Member, "verify=false"));
                Assert.Contains("\"result\" : true", answer);
                Assert.Equal(renamed + "|2027-03-02", Db("SELECT name || '|' || substr(expiryDate, 1, 10) FROM er_evidenceRecord WHERE evidenceRecordId = @p0", id));
            }
        }

        // Job 6: the edit form offers the course's extension reasons and saves.
        [Fact]
        public void EditFormOffersExtensionReasonsAndSaves()
        {
            using (var client = SignedIn("admin"))
            {
                var id = AddRecord(client, Member, "x", "01/04/2022", "01/04/2025", Course);
                // The edit page of a record with a course lists that course's extension reasons as
                // options.
                var html = client.GetString("TrainingRecords/Edit/" + id);
                Assert.Contains("<option value=\"" + Reason + "\">Long-term sick leave</option>", html);

                var name = Unique("Edited form");
                // The token comes from the edit page just read; the name, new expiry and reason
                // are read back as one joined string.
                var response = client.PostForm("TrainingRecords/Edit", new Dictionary<string, string>
                {
                    { "__RequestVerificationToken", Token(html) }, { "Id", id }, { "OwnerId", Member }, { "UserId", Member },
                    { "IsActive", "true" }, { "AccreditedTrainingCourse.Id", Course }, { "Name", name }, { "Description", "d" },
                    { "CompletedDate", "01/04/2022" }, { "ExpiryDate", "01/10/2025" }, { "SelectedItemType", "Accredited" },
                    { "ExtensionReason", Reason }, { "Verify", "false" },
                });
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal(name + "|2025-10-01|" + Reason, Db("SELECT name || '|' || substr(expiryDate, 1, 10) || '|' || ExtensionReason FROM er_evidenceRecord WHERE evidenceRecordId = @p0", id));
            }
            using (var member = SignedIn("member"))
            {
                // A member posting for the manager's id, with a token from the Create page, gets
                // the form back with the refusal and the owner id still filled in.
                var page = Body(member.PostForm("TrainingRecords/Edit", new Dictionary<string, string>
                {
                    { "__RequestVerificationToken", Token(member.GetString("TrainingRecords/Create")) }, { "Id", Guid.NewGuid().ToString() },
                    { "OwnerId", Manager }, { "Name", Unique("Not mine") }, { "CompletedDate", "01/04/2022" }, { "Verify", "false" },
                }));
                Assert.Contains("You may not save training records for this user", page);
                Assert.Contains("value=\"" + Manager + "\"", page);
            }
        }

        // Job 7: a member's own records start unverified; the Verify form and EditTrainingRecordViaAjax with verify=true verify them.
        [Fact]
        public void VerifyFormAndAjaxVerifyTheRecord()
        {
            string byForm, byAjax;
            // Both records are added by the member and start unverified; the form one is checked
            // before verifying.
            using (var member = SignedIn("member"))
            {
                byForm = AddRecord(member, Member, Unique("Verify form"), "01/05/2024", "", "");
                byAjax = AddRecord(member, Member, Unique("Verify ajax"), "01/05/2024", "", "");
            }
            Assert.Equal("0", Db("SELECT isVerified + 0 FROM er_evidenceRecord WHERE evidenceRecordId = @p0", byForm));
            using (var admin = SignedIn("admin"))
            {
                // The Verify page is read with the owner's id for its token; the ajax call needs
                // only the id and verify=true.
                var form = admin.GetString("TrainingRecords/Verify/" + byForm + "?userId=" + Member);
                var page = Body(admin.PostForm("TrainingRecords/Verify", new Dictionary<string, string> { { "__RequestVerificationToken", Token(form) }, { "Id", byForm } }));
                Assert.Contains("The training record has been verified", page);

                Assert.Contains("\"resultText\" : \"Successfully verified\"", Json(Post(admin, "TrainingRecords/EditTrainingRecordViaAjax", "id=" + byAjax, "verify=true")));
            }
            Assert.Equal("1", Db("SELECT isVerified + 0 FROM er_evidenceRecord WHERE evidenceRecordId = @p0", byForm));
            Assert.Equal("1", Db("SELECT isVerified + 0 FROM er_evidenceRecord WHERE evidenceRecordId = @p0", byAjax));
        }

        // Job 8: Delete (GET, POST) and DeleteTrainingRecordViaAjax archive; the ajax one says so and writes the change log.
        [Fact]
        public void DeleteAndAjaxDeleteArchive()
        {
            using (var client = SignedIn("admin"))
            {
                var name = Unique("Archive form");
                var byForm = AddRecord(client, Manager, name, "01/06/2024", "", "");
                var byAjax = AddRecord(client, Manager, Unique("Archive ajax"), "01/06/2024", "", "");

                // The admin's Delete page supplies the token used for the real archive further on.
                var page = client.GetString("TrainingRecords/Delete/" + byForm);
                Assert.Contains(name, page);
                using (var member = SignedIn("member"))
                {
                    // The member's tries at the form and the ajax delete must leave both records
                    // active; the form answer itself is not checked, only the rows.
                    member.PostForm("TrainingRecords/Delete/" + byForm, new Dictionary<string, string> { { "__RequestVerificationToken", Token(member.GetString("TrainingRecords/Delete/" + byForm)) }, { "id", byForm } });
                    Assert.Contains("\"result\" : false", Json(Post(member, "TrainingRecords/DeleteTrainingRecordViaAjax", "id=" + byAjax)));
                }
                // Both flags are the same, so the order group_concat joins them in does not
                // matter.
                Assert.Equal("1|1", Db("SELECT group_concat(isActive, '|') FROM er_evidenceRecord WHERE evidenceRecordId IN (@p0, @p1)", byForm, byAjax));
                Assert.Equal(HttpStatusCode.Found, client.PostForm("TrainingRecords/Delete/" + byForm, new Dictionary<string, string> { { "__RequestVerificationToken", Token(page) }, { "id", byForm } }).StatusCode);

                // The reason posted with the ajax delete is written to the change log row for that
                // record.
                var answer = Json(Post(client, "TrainingRecords/DeleteTrainingRecordViaAjax", "id=" + byAjax, "reason=Duplicate entry"));
                Assert.Contains("\"result\" : true, \"resultText\" : \"Successfully archived training record\"", answer);
                Assert.Equal("0|0", Db("SELECT group_concat(isActive, '|') FROM er_evidenceRecord WHERE evidenceRecordId IN (@p0, @p1)", byForm, byAjax));
                Assert.Equal("Duplicate entry", Db("SELECT Reason FROM ef_TrainingRecordChange WHERE EvidenceRecordGuidId = @p0", byAjax));
            }
        }

        // Job 9: every active record of the user is archived.
        [Fact]
        public void DeleteAllForUserArchivesEveryRecordOfTheUser()
        {
            using (var client = SignedIn("admin"))
            {
                var first = AddRecord(client, Manager, Unique("All one"), "01/07/2024", "", "");
                var second = AddRecord(client, Manager, "x", "01/07/2024", "", Course);

                // The confirmation page carries the user id in a field, and its token serves the
                // admin's post.
                var page = client.GetString("TrainingRecords/DeleteAllForUser?userGuid=" + Manager);
                Assert.Contains("value=\"" + Manager + "\"", page);
                using (var member = SignedIn("member"))
                {
                    member.PostForm("TrainingRecords/DeleteAllForUser", new Dictionary<string, string> { { "__RequestVerificationToken", Token(member.GetString("TrainingRecords/DeleteAllForUser?userGuid=" + Manager)) }, { "userGuid", Manager } });
                }
                // After the member's post both records are still active.
                Assert.Equal("2", Db("SELECT count(*) FROM er_evidenceRecord WHERE evidenceRecordId IN (@p0, @p1) AND isActive = 1", first, second));
                Assert.Equal(HttpStatusCode.Found, client.PostForm("TrainingRecords/DeleteAllForUser", new Dictionary<string, string> { { "__RequestVerificationToken", Token(page) }, { "userGuid", Manager } }).StatusCode);
                // Once the admin posts, the manager has no active record at all, including any
                // left by earlier tests.
                Assert.Equal("0", Db("SELECT count(*) FROM er_evidenceRecord WHERE ownerId = @p0 AND isActive = 1", Manager));
                Assert.Equal("0|0", Db("SELECT group_concat(isActive, '|') FROM er_evidenceRecord WHERE evidenceRecordId IN (@p0, @p1)", first, second));
            }
        }

        // Job 10: the history of a record's course shows the records its newer ones archived.
        [Fact]
        public void HistoryShowsTheArchivedRecordsOfTheCourse()
        {
            using (var client = SignedIn("member"))
            {
                // The first record of the course, with its provider, is archived by the second;
                // the second's history then shows the first's date and provider, the change note,
                // the source cell and the owner's display name.
                AddRecord(client, Member, "x", "14/02/2019", "", Course, "provider=History Provider");
                var latest = AddRecord(client, Member, "x", "14/02/2022", "", Course);

                var html = client.GetString("TrainingRecords/History/" + latest);
                Assert.Contains("14/02/2019", html);
                Assert.Contains("History Provider", html);
                Assert.Contains("New record created by SkillsID", html);
                Assert.Contains("<td>Skills ID</td>", html);
                Assert.Contains("Morgan Member", html);
            }
        }

        // Job 11: the course's expiry for a completion date (or by extension reason) and the user's courses by category.
        [Fact]
        public void CourseLookupsGiveTheExpiryAndTheUsersCourses()
        {
            using (var client = SignedIn("member"))
            {
                // Here the completion date is accepted as yyyy-MM-dd; 5 March 2024 plus the
                // course's 3 years gives 5/3/2027, and with the extension reason, 6 months gives
                // 5/9/2024, both without leading zeros.
                var course = client.GetString("TrainingRecords/GetTrainingCourseViaAjax?courseId=" + Course + "&dateCompleted=2024-03-05");
                Assert.Contains("\"Name\":\"First Aid at Work\"", course);
                Assert.Contains("\"Expiry\":\"5/3/2027\"", course);
                Assert.Contains("\"Expiry\":\"5/9/2024\"", client.GetString("TrainingRecords/GetTrainingCourseViaAjax?courseId=" + Course + "&dateCompleted=2024-03-05&reason=" + Reason));

                // Courses come grouped by category and this course must appear in the Internal
                // array; an unknown user id is answered with the text User is null.
                var courses = client.GetString("TrainingRecords/GetTrainingCoursesAjax?userId=" + Member + "&isIndividualContractor=false");
                Assert.Matches("\"Internal\":\\[[^\\]]*\\{\"Id\":\"" + Course + "\",\"Name\":\"First Aid at Work\"\\}", courses);
                Assert.Contains("User is null", client.GetString("TrainingRecords/GetTrainingCoursesAjax?userId=" + Guid.NewGuid() + "&isIndividualContractor=false"));
            }
        }

        // Job 23: POST api/trainingrecords creates a record by user name or id, linked to the course; mistakes come back in the answer.
        [Fact]
        public void ApiCreatesRecordsByUserNameOrIdAndAnswersMistakes()
        {
            using (var client = SignedIn("admin"))
            {
                var name = Unique("Api");
                // Dates are dd/MM/yyyy; the new id is read from the JSON answer to check the
                // stored name, owner, expiry and organisation link.
                var byName = ApiPost(client, "{\"Name\":\"" + name + "\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\",\"DateExpires\":\"01/08/2025\",\"ItemType\":\"Other\",\"Username\":\"member\"}");
                Assert.Contains("\"Result\":true", byName);
                var id = Regex.Match(byName, "\"Id\":\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal(name + "|" + Member + "|2025-08-01", Db("SELECT name || '|' || ownerId || '|' || substr(expiryDate, 1, 10) FROM er_evidenceRecord WHERE evidenceRecordId = @p0", id));
                Assert.Equal(Organisation, Linked(id, "TrainingRecordToOrganisation"));

                // By user id with a course and no expiry, the course's 3 years give 2027-08-01
                // from 1 August 2024, and the answer includes the course name.
                var byId = ApiPost(client, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\",\"UserId\":\"" + Member + "\",\"CourseId\":\"" + Course + "\"}");
                Assert.Contains("\"Name\":\"First Aid at Work\"", byId);
                var courseRecord = Regex.Match(byId, "\"Id\":\"([^\"]+)\"").Groups[1].Value;
                Assert.Equal(Course, Linked(courseRecord, "TrainingRecordToCourse"));
                Assert.Equal("2027-08-01", Db("SELECT substr(expiryDate, 1, 10) FROM er_evidenceRecord WHERE evidenceRecordId = @p0", courseRecord));

                // Each mistake comes back as a message in the answer: no user, an unknown
                // username, a completed date with month 31, and an override expiry that is not a
                // date.
                Assert.Contains("must contain either the users userid or username", ApiPost(client, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\"}"));
                Assert.Contains("No user found with given username", ApiPost(client, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\",\"Username\":\"nobody\"}"));
                Assert.Contains("Please enter a valid completed date", ApiPost(client, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"08/31/2024\",\"Username\":\"member\"}"));
                Assert.Contains("Please enter a valid override expiry date", ApiPost(client, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\",\"OverrideExpiryDate\":\"soon\",\"Username\":\"member\"}"));
            }
            using (var member = SignedIn("member"))
            {
                // A member creating a verified record for the manager by username is refused.
                Assert.Contains("Not permitted to create training records for this user", ApiPost(member, "{\"Name\":\"n\",\"Description\":\"d\",\"DateCompleted\":\"01/08/2024\",\"Username\":\"manager\",\"Verified\":true}"));
            }
        }

        // Job 24: PUT and DELETE api/trainingrecords answer OK.
        [Fact]
        public async Task ApiPutAndDeleteAnswerOk()
        {
            using (var client = SignedIn("admin"))
            {
                // Only the statuses are checked; the bodies are not read.
                Assert.Equal(HttpStatusCode.OK, (await client.Http.PutAsync("api/trainingrecords", new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await client.Http.DeleteAsync("api/trainingrecords")).StatusCode);
            }
        }

        private SiteClient SignedIn(string userName)
        {
            // Each call gives a new client with its own sign-in, so admin and member sessions can
            // be open at once as the delete tests need.
            var client = _site.NewClient();
            client.SignIn(userName);
            return client;
        }

        private static string Unique(string prefix)
        {
            // The first 8 hex digits of a new GUID keep names from different tests in the shared
            // database apart.
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Adds a record through AddTrainingRecordViaAjax and returns its id.</summary>
        private static string AddRecord(SiteClient client, string userId, string name, string completed, string expires, string courseId, params string[] more)
        {
            // Defaults make an unverified record of type Other; an empty courseId leaves it
            // without a course. Fields in more are appended after these.
            var fields = new List<string> { "name=" + name, "description=d", "dateCompleted=" + completed, "dateExpires=" + expires,
                "itemType=Other", "userId=" + userId, "courseId=" + courseId, "verify=false" };
            fields.AddRange(more);
            var answer = Json(Post(client, "TrainingRecords/AddTrainingRecordViaAjax", fields.ToArray()));
            // The answer must hold result true followed by an id; on failure the assertion shows
            // the whole answer.
            var match = Regex.Match(answer, "\"result\" : true, .*\"id\" : \"([^\"]+)\"");
            Assert.True(match.Success, answer);
            return match.Groups[1].Value;
        }

        private HttpResponseMessage PostCreateForm(SiteClient client, string owner, string name, string completed, string expires)
        {
            // The Create page is read first for its token and the Organisation.Id it fills in for
            // this owner.
            var form = client.GetString("TrainingRecords/Create?userId=" + owner);
            return client.PostForm("TrainingRecords/Create", new Dictionary<string, string>
            {
                { "__RequestVerificationToken", Token(form) }, { "UserId", owner }, { "Organisation.Id", Regex.Match(form, "name=\"Organisation.Id\" value=\"([^\"]*)\"").Groups[1].Value },
                { "Name", name }, { "Description", "d" },
                { "CompletedDate", completed }, { "ExpiryDate", expires }, { "SelectedItemType", "Accredited" },
                { "AccreditedTrainingCourse.Id", Course }, { "IsVerified", "false" },
            });
        }

        private static string Post(SiteClient client, string path, params string[] fields)
        {
            var pairs = new List<KeyValuePair<string, string>>();
            foreach (var field in fields)
            {
                // Splits at the first '=', so a value may itself hold '='; every field must
                // contain one, since IndexOf gives -1 otherwise and Substring then throws.
                var i = field.IndexOf('=');
                pairs.Add(new KeyValuePair<string, string>(field.Substring(0, i), field.Substring(i + 1)));
            }
            return Body(client.PostForm(path, pairs));
        }

        private static string ApiPost(SiteClient client, string json)
        {
            // Blocks on Result and returns the body whatever the status.
            return Body(client.Http.PostAsync("api/trainingrecords", new StringContent(json, Encoding.UTF8, "application/json")).Result);
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>The JSON endpoints answer a JSON-encoded string; this is the text inside it.</summary>
        private static string Json(string body)
        {
            // Trimming removes surrounding whitespace and the outer quotes, and Regex.Unescape
            // turns the escaped quotes back so matches can look for plain JSON text.
            return Regex.Unescape(body.Trim().Trim('"'));
        }

        private static string Token(string html)
        {
            // Takes the value of the first antiforgery input whose name comes before its value; an
            // empty string comes back when the page has none.
            return Regex.Match(html, "name=\"__RequestVerificationToken\"[^>]*?value=\"([^\"]*)\"").Groups[1].Value;
        }

        private string Linked(string recordId, string linkName)
        {
            // Returns the target of a link of the given name from the record, or an empty string
            // when there is none.
            return Db("SELECT targetObjectID FROM tbl_relationshipLinks WHERE sourceObjectID = @p0 AND linkName = @p1", recordId, linkName);
        }

        /// <summary>One value read from the site's database.</summary>
        private string Db(string sql, params object[] args)
        {
            // Reads the same file the site uses; BinaryGUID=False matches ids stored as text, and
            // the timeout lets the read wait while the site holds the database.
            using (var connection = new SQLiteConnection("Data Source=" + _site.DatabaseFile + ";BinaryGUID=False;Default Timeout=30"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                for (var i = 0; i < args.Length; i++) command.Parameters.AddWithValue("@p" + i, args[i]);
                // Convert.ToString turns a missing row or null into an empty string and numbers
                // into text, so results compare with strings such as "0".
                return Convert.ToString(command.ExecuteScalar());
            }
        }
    }
}
