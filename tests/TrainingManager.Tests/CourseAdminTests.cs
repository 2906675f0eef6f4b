/*
 * Drives the course administration pages of the running site over HTTP, signed in as "admin" or
 * "member", and checks both the rendered HTML and the stored rows, which it reads straight from
 * the site's SQLite file. Each test makes its own courses, keywords and rules with names given a
 * random suffix, so tests in the shared "Site" collection do not trip over each other's data.
 * Forms are filled as a browser would: Submit and Press fetch a page, scrape its fields (the
 * anti-forgery token included) with regular expressions, change some and post to the form's
 * action. Query also seeds rows the pages cannot create, such as availability links. Row, Names
 * and CourseId find courses by pattern matching on the index table, so they depend on its exact
 * markup.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace TrainingManager.Tests
{
    /// <summary>Jobs 16-22: course administration, keywords and extension rules, through the running site.</summary>
    [Collection("Site")]
    public class CourseAdminTests
    {
        /// <summary>
        /// Fixed ids the tests expect in the site's database: two organisations (Child is listed as
        /// Northfield Works Site and is reached only with the include-children search) and the
        /// Other and Licences course categories.
        /// </summary>
        private const string Parent = "0a000000-0000-0000-0000-000000000001";
        private const string Child = "0a000000-0000-0000-0000-000000000002";
        private const string Other = "0d000000-0000-0000-0000-000000000003";
        private const string Licences = "0d000000-0000-0000-0000-000000000006";
        private readonly SiteFixture _site;

        public CourseAdminTests(SiteFixture site)
        {
            _site = site;
        }

        // Job 16: search by name with and without the child organisation, order and pages of ten; others are sent home.
        [Fact]
        public void IndexSearchesAndPagesCourses()
        {
            // A plain member asking for the admin index gets a 302 to the site root instead of the
            // page; the role tests further down expect the same redirect.
            using (var member = _site.NewClient())
            {
                member.SignIn("member");
                var response = member.Get("TrainingCoursesAdmin/Index");
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("/", response.Headers.Location.OriginalString);
            }

            using (var client = Admin())
            {
                var prefix = Unique("Paged");
                // Eleven courses share one unique prefix: 01 to 10 under Parent and 11 under
                // Child. The search without children therefore finds exactly ten, and the one with
                // children finds 11, which makes two pages of ten.
                for (var i = 1; i <= 11; i++)
                    Create(client, prefix + " " + i.ToString("00"), "SelectedOrganisation=" + (i == 11 ? Child : Parent));

                var search = "TrainingCoursesAdmin/Index?searchCriteriaName=" + Uri.EscapeDataString(prefix);
                Assert.Equal(10, Names(client.GetString(search)).Count);
                var firstPage = client.GetString(search + "&searchCriteriaIncludeChildren=true");
                // The numbers are zero-padded, so name order matches number order: 01 to 10 fill
                // page one and 11 falls alone to page two, since ceiling(11 / 10) = 2 pages.
                Assert.Equal(Enumerable.Range(1, 10).Select(i => prefix + " " + i.ToString("00")), Names(firstPage));
                Assert.Contains("Page 1 of 2 (11 courses)", firstPage);
                Assert.Equal(new[] { prefix + " 11" }, Names(client.GetString(search + "&searchCriteriaIncludeChildren=true&page=2")));
                // Descending name order puts "11" first because the padded "11" sorts after "10".
                Assert.Equal(prefix + " 11", Names(client.GetString(search + "&searchCriteriaIncludeChildren=true&sortOrder=name_desc"))[0]);
            }
        }

        // Job 17: a created course is listed under its organisation and category, with its keywords, maximum expiry and exposure.
        [Fact]
        public void CreateLinksTheCourseWithItsKeywordsMaximumExpiryAndExposure()
        {
            using (var client = Admin())
            {
                var name = Unique("Created");
                var keyword = Unique("kw").Replace(" ", "");
                // Both keywords go in one comma-separated field, the second with a space in it,
                // and the edit page must give back exactly the same text.
                var index = Create(client, name, "SelectedOrganisation=" + Child, "SelectedTrainingCourseCategory=" + Licences,
                    "Keywords=" + keyword + ", second " + keyword, "MaxExpiryValue=4", "SelectedTrainingCourseMaxExpiryUnit=Year", "ExposeToExternal=true");

                Assert.Contains("The course: " + name + ", was successfully created", index);
                var row = Row(client, name);
                // The first four cells of the row are name, organisation, category and status; a
                // new course is Active.
                Assert.Equal(new[] { name, "Northfield Works Site", "Licences", "Active" }, row.Take(4));
                var edit = client.GetString("TrainingCoursesAdmin/Edit/" + CourseId(client, name));
                var fields = Fields(edit);
                Assert.Equal(keyword + ", second " + keyword, fields["Keywords"]);
                // The three values are joined so that one assertion reports all of them.
                // ExposeToExternal reads "true" only when its box is checked, because Fields skips
                // unchecked boxes and then takes the next input of that name.
                Assert.Equal("4 Year true", fields["MaxExpiryValue"] + " " + fields["SelectedTrainingCourseMaxExpiryUnit"] + " " + fields["ExposeToExternal"]);
            }
        }

        // Job 18: an edit changes status, keywords and maximum expiry and, when asked, updates the records' expiry dates through api/trainingupdates.
        [Fact]
        public void EditChangesTheCourseAndUpdatesItsRecordsExpiryDates()
        {
            using (var client = Admin())
            {
                var name = Unique("Edited");
                Create(client, name);
                var id = CourseId(client, name);
                // The new record's id sits inside an escaped JSON string, so the pattern expects a
                // backslash before each quote around the 36-character id.
                var record = Regex.Match(client.GetString("TrainingRecords/AddTrainingRecordViaAjax?name=x&description=x&dateCompleted=01/02/2024&dateExpires=01/02/2025" +
                    "&itemType=Other&username=member&verify=false&courseId=" + id), "id\\\\\" : \\\\\"([0-9a-f-]{36})").Groups[1].Value;

                var response = Submit(client, "TrainingCoursesAdmin/Edit/" + id, "SelectedStatus=Inactive", "Keywords=edited", "ExpiryValue=5",
                    "MaxExpiryValue=4", "SelectedTrainingCourseMaxExpiryUnit=Year", "UpdateTrainingRecords=true", "MaxUpdateTrainingRecords=true");
                // A saved edit redirects (302); a validation mistake would come back as 200 and
                // fail here.
                Assert.Equal(HttpStatusCode.Found, response.StatusCode);

                // The search is filtered to Inactive, so finding the course here proves that the
                // status change was stored.
                var index = client.GetString("TrainingCoursesAdmin/Index?searchCriteriaStatus=Inactive&searchCriteriaName=" + Uri.EscapeDataString(name));
                Assert.Contains("The course: " + name + ", was successfully updated", index);
                // Two update flags were posted and the message is expected exactly twice, so a
                // missing or an extra message fails the test.
                Assert.Equal(2, Regex.Matches(index, "1 of 1 training records of the course " + name + " had their expiry dates updated").Count);
                Assert.Equal(new[] { name }, Names(index));
                var fields = Fields(client.GetString("TrainingCoursesAdmin/Edit/" + id));
                Assert.Equal("edited", fields["Keywords"]);
                Assert.Equal("4", fields["MaxExpiryValue"]);
                // Expiry date, validity date and override flag are read as one piped string, so a
                // single comparison checks all three.
                Assert.Equal("2028-02-01 00:00:00|2028-02-01 00:00:00|1", Query("SELECT expiryDate || '|' || ValidityDate || '|' || ValidityOverride FROM er_evidenceRecord WHERE evidenceRecordId = @p", record));
            }
        }

        // The name rules apply in the Other category only; each mistake comes back as the form with its message.
        [Fact]
        public void NameMistakesInTheOtherCategoryComeBackAsTheForm()
        {
            using (var client = Admin())
            {
                var name = Unique("Other");
                Create(client, name, "SelectedTrainingCourseCategory=" + Other);
                var second = Unique("Other second");
                Create(client, second, "SelectedTrainingCourseCategory=" + Other);

                // Name rules are checked in the Other category: an empty name, and the existing
                // name padded with spaces, which must still count as a duplicate.
                AssertMistake(Submit(client, "TrainingCoursesAdmin/Create", "Name=", "Description=x", "SelectedTrainingCourseCategory=" + Other), "* Name is Required");
                AssertMistake(Submit(client, "TrainingCoursesAdmin/Create", "Name= " + name + " ", "Description=x", "SelectedTrainingCourseCategory=" + Other), "* Course already exists");
                // Renaming a second course to the first one's name is refused in the same way as
                // on Create.
                AssertMistake(Submit(client, "TrainingCoursesAdmin/Edit/" + CourseId(client, second), "Name=" + name), "* Course already exists");
                // Saving a course under its own unchanged name is not a duplicate.
                Assert.Equal(HttpStatusCode.Found, Submit(client, "TrainingCoursesAdmin/Edit/" + CourseId(client, name), "Description=changed").StatusCode);
                // Create's default category lies outside Other, where the same name is allowed
                // again, so two courses of that name are then listed.
                Create(client, name);
                Assert.Equal(2, Names(client.GetString("TrainingCoursesAdmin/Index?searchCriteriaName=" + Uri.EscapeDataString(name))).Count(n => n == name));
            }
        }

        /// <summary>
        /// Each case posts a valid name and description with one faulty field and expects that
        /// field's message on the form that comes back.
        /// </summary>
        [Theory]
        [InlineData("Create", "ExpiryValue=-1", "* Numerics only")]
        [InlineData("Create", "ExpiryValue=1000", "* Maximum of 3 numerics")]
        [InlineData("Edit", "MaxExpiryValue=-4", "* Numerics only")]
        [InlineData("Edit", "SelectedStatus=", "* Required")]
        public void ExpiryAndStatusMistakesComeBackAsTheForm(string page, string field, string message)
        {
            using (var client = Admin())
            {
                var name = Unique("Mistake");
                var path = "TrainingCoursesAdmin/Create";
                // Edit cases need an existing course; Create cases post a blank Create form.
                if (page == "Edit")
                {
                    Create(client, name);
                    path = "TrainingCoursesAdmin/Edit/" + CourseId(client, name);
                }
                AssertMistake(Submit(client, path, "Name=" + name, "Description=x", field), message);
            }
        }

        // Job 19: delete marks the course deleted; the Details and Delete (POST) pages answer.
        [Fact]
        public void DeleteMarksTheCourseDeleted()
        {
            using (var client = Admin())
            {
                var name = Unique("Deleted");
                Create(client, name);
                var id = CourseId(client, name);

                // Delete by GET redirects at once; the course is still listed afterwards, with
                // Deleted in its status cell.
                Assert.Equal(HttpStatusCode.Found, client.Get("TrainingCoursesAdmin/Delete/" + id).StatusCode);
                var index = client.GetString("TrainingCoursesAdmin/Index?searchCriteriaName=" + Uri.EscapeDataString(name));
                Assert.Contains("The course: " + name + ", was successfully deleted", index);
                Assert.Equal("Deleted", Row(client, name)[3]);
                // The Details page for id 0 is still expected to render, not to fail.
                Assert.Contains("Course details", client.GetString("TrainingCoursesAdmin/Details/0"));
                // The POST form of Delete answers 200 rather than a redirect.
                var post = client.PostForm("TrainingCoursesAdmin/Delete/" + id, new Dictionary<string, string> { { "id", id } });
                Assert.Equal(HttpStatusCode.OK, post.StatusCode);
            }
        }

        // Job 20: the course's availability link to the organisation goes; the one to another stays.
        [Fact]
        public void MakeUnavailableRemovesTheAvailabilityForTheOrganisation()
        {
            using (var client = Admin())
            {
                var name = Unique("Unavailable");
                Create(client, name);
                var id = CourseId(client, name);
                // Availability links are inserted directly, one per organisation. The values bind
                // as @p = course id, @p1 = new link id and @p2 = organisation, giving rows from
                // the course to Parent and to Child.
                foreach (var organisation in new[] { Parent, Child })
                    Query("INSERT INTO tbl_relationshipLinks (Id, sourceObjectID, targetObjectID, linkName) VALUES (@p1, @p, @p2, 'CourseAvailability')", id, Guid.NewGuid().ToString(), organisation);

                Assert.Equal(HttpStatusCode.Found, client.Get("TrainingCoursesAdmin/MakeUnavailable?id=" + id + "&orgId=" + Child).StatusCode);
                Assert.Contains(name + " has been made unavailable for the organisation Northfield Works Site", client.GetString("TrainingCoursesAdmin/Index"));
                // group_concat of the links left must be Parent alone; a link that stayed would
                // add a comma and a second id.
                Assert.Equal(Parent, Query("SELECT group_concat(targetObjectID) FROM tbl_relationshipLinks WHERE sourceObjectID = @p AND linkName = 'CourseAvailability'", id));
            }
        }

        // Job 21: keywords are searched, paged, set admin-only (still attached by an administrator), put on the wheel, edited and deleted with their links.
        [Fact]
        public void KeywordsAreSearchedPagedToggledEditedAndDeleted()
        {
            using (var client = Admin())
            {
                var prefix = Unique("k").Replace(" ", "");
                // Eleven keywords share the prefix with suffixes a to k, so with pages of ten the
                // test expects the eleventh, keywords[10], on page two.
                var keywords = Enumerable.Range(0, 11).Select(i => prefix + (char)('a' + i)).ToList();
                Create(client, Unique("Keywords"), "Keywords=" + string.Join(", ", keywords));

                // The prefix is lowercase and the search term is upper-cased, so the search must
                // ignore case to find anything.
                var search = "TrainingCoursesAdmin/Keywords?searchTerm=" + prefix.ToUpperInvariant();
                var firstPage = client.GetString(search);
                Assert.Contains("Page 1 of 2 (11 keywords)", firstPage);
                var secondPage = client.GetString(search + "&page=2");
                Assert.Contains("<td>" + keywords[10] + "</td>", secondPage);
                // The id comes from the ToggleMasterKeyword button on page two and is used as the
                // id of keywords[10], the keyword expected alone on that page.
                var id = Regex.Match(secondPage, "ToggleMasterKeyword\\?id=([0-9a-f-]{36})").Groups[1].Value;

                Assert.Equal(HttpStatusCode.Found, Press(client, secondPage, "ToggleKeywordAdminOnly", id).StatusCode);
                Assert.Equal(HttpStatusCode.Found, Press(client, secondPage, "ToggleMasterKeyword", id).StatusCode);
                // Two Yes cells after the keyword show that both toggles took effect.
                Assert.Matches("<td>" + keywords[10] + "</td>\\s*<td>Yes</td>\\s*<td>Yes</td>", client.GetString(search + "&page=2"));

                Assert.Equal(HttpStatusCode.Found, Submit(client, "TrainingCoursesAdmin/EditKeyword/" + id, "Keyword=" + prefix + " renamed").StatusCode);
                // The stored row confirms the rename, with the admin-only toggle held as Protected
                // = 1 and the wheel toggle as Master = 1.
                Assert.Equal(prefix + " renamed|1|1", Query("SELECT Keyword || '|' || Protected || '|' || Master FROM Keywords WHERE Id = @p", id));

                // an administrator attaches the admin-only keyword on Create and on Edit
                Create(client, Unique("Admin only"), "Keywords=" + prefix + " renamed");
                var edited = Unique("Admin only edit");
                Create(client, edited);
                Submit(client, "TrainingCoursesAdmin/Edit/" + CourseId(client, edited), "Keywords=" + prefix + " renamed");
                // Three links are expected: the course that first carried the keyword, plus the
                // two courses that an administrator gave the now admin-only, renamed keyword on
                // Create and on Edit.
                Assert.Equal("3", Query("SELECT count(*) FROM KeyWordLinkObject WHERE KeyWordId = @p", id));

                // The first page of the search is fetched again, and Press must find this id's
                // DeleteKeyword form on it.
                Assert.Equal(HttpStatusCode.Found, Press(client, client.GetString(search), "DeleteKeyword", id).StatusCode);
                Assert.DoesNotContain("renamed", client.GetString(search));
                // The two counts added together must be 0: both the keyword row and every link to
                // it have to be gone.
                Assert.Equal("0", Query("SELECT (SELECT count(*) FROM Keywords WHERE Id = @p) + (SELECT count(*) FROM KeyWordLinkObject WHERE KeyWordId = @p)", id));
            }
        }

        // Keywords change only through the page's buttons (POST with its token) and for holders of the keyword role.
        [Fact]
        public void KeywordChangesNeedThePostAndTheKeywordRole()
        {
            using (var client = Admin())
            using (var member = _site.NewClient())
            {
                var keyword = Unique("kept").Replace(" ", "");
                Create(client, Unique("Kept keyword"), "Keywords=" + keyword);
                var id = Regex.Match(client.GetString("TrainingCoursesAdmin/Keywords?searchTerm=" + keyword), "DeleteKeyword\\?id=([0-9a-f-]{36})").Groups[1].Value;

                // A GET on DeleteKeyword is answered 404, so a plain link cannot delete a keyword.
                Assert.Equal(HttpStatusCode.NotFound, client.Get("TrainingCoursesAdmin/DeleteKeyword?id=" + id).StatusCode);
                // A newly signed-in admin client presses a button on a page it fetched itself, so
                // the token it posts comes from its own page.
                using (var fresh = Admin())
                    Assert.Equal(HttpStatusCode.Found, Press(fresh, fresh.GetString("TrainingCoursesAdmin/Keywords?searchTerm=" + keyword), "ToggleKeywordAdminOnly", id).StatusCode);
                member.SignIn("member");
                // The member takes a valid anti-forgery token from a page it may open, so the
                // redirects below come from the role check and not from a token failure.
                var token = Fields(member.GetString("TrainingRecords/Create"))["__RequestVerificationToken"];
                foreach (var action in new[] { "DeleteKeyword", "ToggleMasterKeyword" })
                    Assert.Equal("/", member.PostForm("TrainingCoursesAdmin/" + action + "?id=" + id, Form("__RequestVerificationToken=" + token)).Headers.Location.OriginalString);
                // Text unchanged and Master still 0: neither member post touched the keyword.
                Assert.Equal(keyword + "|0", Query("SELECT Keyword || '|' || Master FROM Keywords WHERE Id = @p", id));
            }
        }

        // Job 22: extension rules are added, listed, changed and deleted.
        [Fact]
        public void ExtensionRulesAreListedAddedChangedAndDeleted()
        {
            using (var client = Admin())
            {
                var name = Unique("Extended");
                Create(client, name);
                var id = CourseId(client, name);
                // Each call posts GetExtensions again, so it always returns the current rules
                // table.
                Func<string> list = () => client.PostForm("TrainingCoursesAdmin/GetExtensions", Form("courseId=" + id)).Content.ReadAsStringAsync().Result;

                Assert.Contains("<option value=\"Month\"", client.GetString("TrainingCoursesAdmin/EditExtension/" + id));
                // The reason is posted with a trailing space and listed without it, so the site
                // must trim it.
                Assert.Equal("true", Body(client.PostForm("TrainingCoursesAdmin/UpdateExtension", Form("courseId=" + id, "reason=Jury service ", "periodUnit=Month", "periodvalue=6"))));
                Assert.Contains("<strong>Jury service</strong></td><td>Month</td><td>6</td>", list());

                // The rule id is taken from the first eId= link in the list; the course has only
                // this one rule.
                var rule = Regex.Match(list(), "eId=([0-9a-f-]{36})").Groups[1].Value;
                Assert.Contains("value=\"Jury service\"", client.GetString("TrainingCoursesAdmin/EditExtension/" + id + "?eId=" + rule));
                // Posting with an id edits the existing rule; the "No results found" after one
                // delete shows that no second rule was added.
                client.PostForm("TrainingCoursesAdmin/UpdateExtension", Form("id=" + rule, "courseId=" + id, "reason=Jury duty", "periodUnit=Year", "periodvalue=1"));
                Assert.Contains("<strong>Jury duty</strong></td><td>Year</td><td>1</td>", list());

                Assert.Equal("true", Body(client.Get("TrainingCoursesAdmin/DeleteExtension?id=" + rule)));
                Assert.Contains("No results found", list());
            }
        }

        // The reason is shown as text in the rules table.
        [Fact]
        public void ExtensionReasonsAreEncodedInTheTable()
        {
            using (var client = Admin())
            {
                var name = Unique("Encoded");
                Create(client, name);
                var id = CourseId(client, name);
                client.PostForm("TrainingCoursesAdmin/UpdateExtension", Form("courseId=" + id, "reason=Injury & illness", "periodUnit=Month", "periodvalue=2"));
                // The & must appear as &amp; inside the strong tag, which shows the reason is
                // HTML-encoded and not written raw.
                Assert.Contains("<strong>Injury &amp; illness</strong>", Body(client.PostForm("TrainingCoursesAdmin/GetExtensions", Form("courseId=" + id))));
            }
        }

        // Extension rules and availability change only for holders of the course role.
        [Fact]
        public void ExtensionRulesAndAvailabilityNeedTheCourseRole()
        {
            using (var client = Admin())
            using (var member = _site.NewClient())
            {
                var name = Unique("Guarded");
                Create(client, name);
                var id = CourseId(client, name);
                client.PostForm("TrainingCoursesAdmin/UpdateExtension", Form("courseId=" + id, "reason=Kept", "periodUnit=Month", "periodvalue=2"));
                // The course has one rule, so the first Id returned is that rule's.
                var rule = Query("SELECT Id FROM ef_ExtensionRule WHERE CourseId = @p", id);
                Query("INSERT INTO tbl_relationshipLinks (Id, sourceObjectID, targetObjectID, linkName) VALUES (@p1, @p, @p2, 'CourseAvailability')", id, Guid.NewGuid().ToString(), Child);

                member.SignIn("member");
                // Each member request is expected to redirect to the site root instead of acting.
                Assert.Equal("/", member.PostForm("TrainingCoursesAdmin/UpdateExtension", Form("id=" + rule, "courseId=" + id, "reason=Changed", "periodUnit=Year", "periodvalue=1")).Headers.Location.OriginalString);
                Assert.Equal("/", member.Get("TrainingCoursesAdmin/DeleteExtension?id=" + rule).Headers.Location.OriginalString);
                Assert.Equal("/", member.Get("TrainingCoursesAdmin/MakeUnavailable?id=" + id + "&orgId=" + Child).Headers.Location.OriginalString);
                // The reason is unchanged and DeletedOn is empty (ifnull turns null into ""), so
                // the member's update and delete left the rule as it was.
                Assert.Equal("Kept|", Query("SELECT Reason || '|' || ifnull(DeletedOn, '') FROM ef_ExtensionRule WHERE Id = @p", rule));
                // The availability link must still point only to Child after the member's
                // MakeUnavailable.
                Assert.Equal(Child, Query("SELECT targetObjectID FROM tbl_relationshipLinks WHERE sourceObjectID = @p AND linkName = 'CourseAvailability'", id));
            }
        }

        /// <summary>
        /// Each call signs in a new client, so tests share no cookies or tokens.
        /// </summary>
        private SiteClient Admin()
        {
            var client = _site.NewClient();
            client.SignIn("admin");
            return client;
        }

        private static string Unique(string prefix)
        {
            // Eight hex digits of a new Guid keep names apart between tests that share one
            // database.
            return prefix + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>Creates a course through the Create form (an Internal course of the parent organisation, 3 years, unless overridden); returns the Index page it lands on.</summary>
        private static string Create(SiteClient client, string name, params string[] fields)
        {
            // Fields passed in are added after these defaults, and Submit assigns changes in
            // order, so a caller's "Name=..." or category replaces the default one.
            var defaults = new[] { "Name=" + name, "Description=" + name, "SelectedTrainingCourseCategory=0d000000-0000-0000-0000-000000000005", "ExpiryValue=3", "SelectedTrainingCourseExpiryUnit=Year" };
            var response = Submit(client, "TrainingCoursesAdmin/Create", defaults.Concat(fields).ToArray());
            // A successful create redirects (302); a form that comes back with mistakes is 200 and
            // fails here.
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            return client.GetString("TrainingCoursesAdmin/Index");
        }

        /// <summary>Presses the page's button that posts to the action for the given id, as a browser would.</summary>
        private static HttpResponseMessage Press(SiteClient client, string page, string action, string id)
        {
            // The form is chosen by an action containing action?id=<id>; its inner HTML is scraped
            // with Fields, so the hidden anti-forgery token is posted too.
            var form = Regex.Match(page, "<form[^>]*action=\"([^\"]*" + action + "\\?id=" + id + "[^\"]*)\">(.*?)</form>");
            // Entities such as &amp; in the action are decoded, and the leading slash is dropped
            // to match the relative paths used elsewhere, such as TrainingCoursesAdmin/Index.
            return client.PostForm(WebUtility.HtmlDecode(form.Groups[1].Value).TrimStart('/'), Fields(form.Groups[2].Value));
        }

        /// <summary>Posts the page's form as a browser would, with the given fields changed.</summary>
        private static HttpResponseMessage Submit(SiteClient client, string page, params string[] changes)
        {
            var html = client.GetString(page);
            var fields = Fields(html);
            // Each change is split at its first '=', so the value keeps any later '=' and its
            // spaces; for example "Name= X " sets Name to " X ".
            foreach (var change in changes)
                fields[change.Substring(0, change.IndexOf('='))] = change.Substring(change.IndexOf('=') + 1);
            // Regex.Match takes the first form tag on the page, so a page with several forms posts
            // to the first one's action.
            return client.PostForm(WebUtility.HtmlDecode(Regex.Match(html, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value).TrimStart('/'), fields);
        }

        /// <summary>The values a browser would post from the page's form: inputs (checked boxes only, first value of a name), selects, text areas.</summary>
        private static Dictionary<string, string> Fields(string html)
        {
            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input\\b[^>]*>"))
            {
                var tag = input.Value;
                var name = Attribute(tag, "name");
                // The first input of a name wins. A checked box ahead of MVC's hidden "false"
                // input of the same name gives "true"; an unchecked box is skipped, so the hidden
                // "false" is used.
                if (name == null || fields.ContainsKey(name) || (tag.Contains("type=\"checkbox\"") && !Regex.IsMatch(tag, "\\schecked\\b"))) continue;
                fields[name] = Attribute(tag, "value") ?? "";
            }
            // Singleline lets a select span lines. The option marked selected is taken, or else
            // the first option, as a browser would post it.
            foreach (Match select in Regex.Matches(html, "<select[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"\\s*selected");
                if (!option.Success) option = Regex.Match(select.Groups[2].Value, "<option value=\"([^\"]*)\"");
                fields[select.Groups[1].Value] = WebUtility.HtmlDecode(option.Groups[1].Value);
            }
            foreach (Match area in Regex.Matches(html, "<textarea[^>]*name=\"([^\"]*)\"[^>]*>(.*?)</textarea>", RegexOptions.Singleline))
                fields[area.Groups[1].Value] = WebUtility.HtmlDecode(area.Groups[2].Value);
            return fields;
        }

        private static string Attribute(string tag, string name)
        {
            // The leading \s stops the pattern from matching the end of a longer attribute name;
            // for example "value" will not match inside data-value="...".
            var match = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        private static void AssertMistake(HttpResponseMessage response, string message)
        {
            // A mistake must come back as the form itself (200), with a field validation span
            // ending in the message; the message is encoded so that it matches the page text.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var html = Body(response);
            Assert.Contains("<form method=\"post\"", html);
            Assert.Contains("field-validation-error\" data-valmsg-for=\"", html);
            Assert.Contains(WebUtility.HtmlEncode(message) + "</span>", html);
        }

        private static string CourseId(SiteClient client, string name)
        {
            var index = client.GetString("TrainingCoursesAdmin/Index?searchCriteriaIncludeChildren=true&searchCriteriaName=" + Uri.EscapeDataString(name));
            // The search includes children, so courses of Child are found too; the first Edit link
            // gives the 36-character id.
            return Regex.Match(index, "TrainingCoursesAdmin/Edit/([0-9a-f-]{36})").Groups[1].Value;
        }

        /// <summary>The listed cells (name, organisation, category, status, group, sub group) of the first course found by name.</summary>
        private static string[] Row(SiteClient client, string name)
        {
            var index = client.GetString("TrainingCoursesAdmin/Index?searchCriteriaIncludeChildren=true&searchCriteriaName=" + Uri.EscapeDataString(name));
            // A course row is six text-only cells followed by a cell that opens with a link; only
            // the first such row is read, and its six cells are decoded.
            var row = Regex.Match(index, "<tr>\\s*((?:<td>[^<]*</td>\\s*){6})<td>\\s*<a");
            return Regex.Matches(row.Groups[1].Value, "<td>([^<]*)</td>").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToArray();
        }

        private static List<string> Names(string index)
        {
            // This uses the same row shape as Row but collects the first cell of every matching
            // row, in page order.
            return Regex.Matches(index, "<tr>\\s*<td>([^<]*)</td>\\s*(?:<td>[^<]*</td>\\s*){5}<td>\\s*<a").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)).ToList();
        }

        private static Dictionary<string, string> Form(params string[] fields)
        {
            // Each field is split at its first '=', as in Submit; a repeated name makes
            // ToDictionary throw.
            return fields.ToDictionary(f => f.Substring(0, f.IndexOf('=')), f => f.Substring(f.IndexOf('=') + 1));
        }

        private static string Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Runs SQL on the site's database with @p, @p1, @p2 ... as the values; returns the first value as text.</summary>
        private string Query(string sql, params string[] values)
        {
            // The site's database file is opened directly, not through the site, so tests can seed
            // rows and read stored values.
            using (var connection = new SQLiteConnection("Data Source=" + _site.DatabaseFile + ";BinaryGUID=False;Default Timeout=30"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    // values[0] binds @p, values[1] binds @p1 and values[2] binds @p2; for
                    // example, Query(sql, id, guid, org) gives @p = id, @p1 = guid and @p2 = org.
                    for (var i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue(i == 0 ? "@p" : "@p" + i, values[i]);
                    // The first column of the first row is turned into text; when there is no row
                    // the result is null, and Convert.ToString gives "" for it.
                    return Convert.ToString(command.ExecuteScalar());
                }
            }
        }
    }
}
