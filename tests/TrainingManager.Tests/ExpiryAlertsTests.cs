using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.PDL.Alerts.Dao;
using SYNEMEX.PDL.Alerts.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.Alerts;
using TrainingManager.ScheduleHandlers;
using Xunit;

namespace TrainingManager.Tests
{
    /// <summary>
    /// Jobs 25 to 27 in-process, as the application joins them: the IoC registration, a fresh
    /// database from schema and seed, and the mail pickup folder.
    /// </summary>
    public class ExpiryAlertsTests
    {
        static readonly Guid _topOrganisation = new Guid("0a000000-0000-0000-0000-000000000001");
        static readonly Guid _childOrganisation = new Guid("0a000000-0000-0000-0000-000000000002");
        static readonly Guid _admin = new Guid("0c000000-0000-0000-0000-000000000001");
        static readonly Guid _member = new Guid("0c000000-0000-0000-0000-000000000002");
        static readonly string _mailFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "mail");

        public ExpiryAlertsTests()
        {
            TestEnvironment.Prepare();
        }

        static string Unique(string name)
        {
            return name + " " + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static EvidenceRecord MakeRecord(string name, Guid creator, int expiresInDays, bool active = true)
        {
            var record = new EvidenceRecord { Name = name, OwnerId = _member, CreatedByUserId = creator, IsActive = active, CompletedDate = DateTime.Today.AddYears(-1), ExpiryDate = DateTime.Today.AddDays(expiresInDays) };
            record.Save();
            return record;
        }

        static List<Alert> AlertsFor(string text)
        {
            using (var context = new AlertContext())
            {
                return context.Alerts.Where(alert => alert.Message.Contains(text)).ToList();
            }
        }

        /// <summary>The .eml files that mention the text, waiting for the background sends.</summary>
        static List<string> MailsAbout(string text, int expected)
        {
            Func<List<string>> read = () => Directory.Exists(_mailFolder)
                ? Directory.GetFiles(_mailFolder, "*.eml").Select(File.ReadAllText).Where(mail => mail.Contains(text)).ToList()
                : new List<string>();
            for (var i = 0; i < 100 && read().Count < expected; i++) Thread.Sleep(100);
            Thread.Sleep(300);
            return read();
        }

        static void SetAlertManager(bool email, bool online, bool toUser, bool toAdmin)
        {
            TestEnvironment.Execute("UPDATE AlertManagers SET Email = @p1, Online = @p2, SendToUser = @p3, SendToAdmin = @p4 WHERE OrganisationId = @p0",
                _topOrganisation, email, online, toUser, toAdmin);
        }

        // Job 25: records expiring today or on the threshold day get an alert and a "trexp" e-mail;
        // the admin copy goes to the record's creator.
        [Fact]
        public void ScheduleAlertsAndMailsOwnersAndCreatorsOfExpiringRecords()
        {
            var today = MakeRecord(Unique("Today"), _admin, 0);
            var threshold = MakeRecord(Unique("Threshold"), _admin, 14);
            var between = MakeRecord(Unique("Between"), _admin, 5);
            var archived = MakeRecord(Unique("Archived"), _admin, 0, false);
            var own = MakeRecord(Unique("Own"), _member, 14);

            new ScheduledExpirationHandler().SendExpiryNotifications();

            Assert.Equal(_member, Assert.Single(AlertsFor("'" + today.Name + "' has expired")).RecipientId);
            Assert.Equal(_member, Assert.Single(AlertsFor("'" + threshold.Name + "' is about to expire")).RecipientId);
            Assert.Equal(_admin, Assert.Single(AlertsFor("'" + threshold.Name + "' for user 'member' is expiring")).RecipientId);
            Assert.Empty(AlertsFor(between.Name));
            Assert.Empty(AlertsFor(archived.Name));
            Assert.Single(AlertsFor(own.Name));

            var mails = MailsAbout(threshold.Name, 2);
            Assert.Equal(2, mails.Count);
            Assert.Contains(mails, mail => mail.Contains("To: member@northfield.example") && mail.Contains("Dear Morgan Member (member@northfield.example)"));
            Assert.Contains(mails, mail => mail.Contains("To: admin@northfield.example") && mail.Contains("Dear Alex Admin"));
            Assert.All(mails, mail => Assert.Contains("Training Manager: <a href=\"http://127.0.0.1:8080/\">", mail));
            Assert.Single(MailsAbout(own.Name, 1));
            Assert.Empty(MailsAbout(between.Name, 0));
        }

        // A setting with no known copy roles copies its fixed addresses only, and the run goes on to the later records.
        [Theory]
        [InlineData("")]
        [InlineData("Foo")]
        public void EmptyCopyRolesStillMailAndTheRunGoesOn(string roles)
        {
            TestEnvironment.Execute("DELETE FROM EmailUserlink WHERE UserId = @p0", _member);
            TestEnvironment.Execute("INSERT INTO EmailUserlink (Id, UserId, EmailText, Roles) VALUES (@p0, @p1, 'records@northfield.example', @p2)", Guid.NewGuid(), _member, roles);
            var first = MakeRecord(Unique("NoRoles"), _admin, 14);
            var later = MakeRecord(Unique("NoRolesLater"), _admin, 14);

            new ScheduledExpirationHandler().SendExpiryNotifications();

            var mail = Assert.Single(MailsAbout(first.Name, 2), m => m.Contains("To: member@northfield.example"));
            Assert.Contains("records@northfield.example", mail);
            Assert.DoesNotContain("manager@northfield.example", mail);
            Assert.Contains(MailsAbout(later.Name, 2), m => m.Contains("To: member@northfield.example"));
        }

        // The organisation's alert manager switches the channels and recipients of the schedule.
        [Fact]
        public void AlertManagerSwitchesScheduleChannels()
        {
            SetAlertManager(email: false, online: true, toUser: false, toAdmin: true);
            var record = MakeRecord(Unique("Switched"), _admin, 0);

            new ScheduledExpirationHandler().SendExpiryNotifications();

            Assert.Equal(_admin, Assert.Single(AlertsFor(record.Name)).RecipientId);
            Assert.Empty(MailsAbout(record.Name, 0));
        }

        // A child organisation without alert managers takes its nearest parent's.
        [Fact]
        public void AlertManagersAreTakenFromTheNearestParent()
        {
            var handler = new ScheduledExpirationHandler();
            Assert.Equal("trexp", Assert.Single(handler.GetAlertManagers(_childOrganisation)).AlertTypeShortCode);
            Assert.Null(handler.GetAlertManagers(Guid.Empty));
        }

        // Job 26: an alert and an e-mail for the member, each switched by the alert manager and by the caller.
        [Fact]
        public void HandleAlertsSendsAlertAndMailAsSwitched()
        {
            var member = User.GetById(_member);
            var handler = new AlertsHandler();

            var both = Unique("Both");
            handler.HandleAlerts(_topOrganisation, member, both, DateTime.Today, "Alert " + both, "trexp", "Index", "TrainingRecords", Guid.NewGuid());
            Assert.Equal(_member, Assert.Single(AlertsFor(both)).RecipientId);
            Assert.Single(MailsAbout(both, 1));

            var callerOff = Unique("CallerOff");
            handler.HandleAlerts(_topOrganisation, member, callerOff, DateTime.Today, "Alert " + callerOff, "trexp", "Index", "TrainingRecords", Guid.NewGuid(), email: false);
            Assert.Single(AlertsFor(callerOff));
            Assert.Empty(MailsAbout(callerOff, 0));

            SetAlertManager(email: true, online: false, toUser: true, toAdmin: false);
            var managerOff = Unique("ManagerOff");
            handler.HandleAlerts(_topOrganisation, member, managerOff, DateTime.Today, "Alert " + managerOff, "trexp", "Index", "TrainingRecords", Guid.NewGuid());
            Assert.Empty(AlertsFor(managerOff));
            Assert.Single(MailsAbout(managerOff, 1));

            var noTemplate = Unique("NoTemplate");
            handler.HandleAlerts(Guid.NewGuid(), member, noTemplate, DateTime.Today, "Alert " + noTemplate, "trexp", "Index", "TrainingRecords", Guid.NewGuid());
            Assert.Single(AlertsFor(noTemplate));
            Assert.Empty(MailsAbout(noTemplate, 0));
        }

        // Job 27: the template e-mail copies the member's fixed addresses and managers.
        [Fact]
        public void ExpirationEmailCopiesTheMembersManagers()
        {
            var name = Unique("Copied");
            EmailGenerator.SendTrainingRecordExpirationEmail(_topOrganisation, _member, "Morgan", "Member", "member@northfield.example", "Training Manager", "http://127.0.0.1:8080/", name, DateTime.Today);

            var mail = Assert.Single(MailsAbout(name, 1));
            Assert.Contains("records@northfield.example", mail);
            Assert.Contains("manager@northfield.example", mail);
            Assert.Contains("admin@northfield.example", mail);
        }

        // The copy list: fixed addresses, then the managers found for each role of the user's settings.
        [Theory]
        [InlineData("EmployerAdmin", "admin@northfield.example")]
        [InlineData("LineManager", "member@northfield.example")]
        [InlineData("OrganisationManager", "member@northfield.example")]
        [InlineData("EmployerAdmin,LineManager", "admin@northfield.example,member@northfield.example")]
        public void CopyListFollowsTheUsersRoles(string roles, string managers)
        {
            var manager = new Guid("0c000000-0000-0000-0000-000000000003");
            TestEnvironment.Execute("INSERT INTO EmailUserlink (Id, UserId, EmailText, Roles) VALUES (@p0, @p1, 'copies@northfield.example', @p2)", Guid.NewGuid(), manager, roles);
            TestEnvironment.Execute("INSERT INTO tbl_metaDataItems (Id, objectId, metaKey, metaValue) VALUES (@p0, @p1, 'LineManager', @p2)", Guid.NewGuid(), manager, _member);
            TestEnvironment.Execute("INSERT INTO BusinessRoleUsers (BusinessRole, [User]) SELECT Id, @p0 FROM BusinessRoles WHERE Name = 'OrganisationManager'", _member);

            var copies = EmailGenerator.GetCcEmailAddresses(manager).ToList();

            Assert.Equal("copies@northfield.example", copies[0]);
            Assert.Equal(managers.Split(','), copies.Skip(1).Distinct().OrderBy(address => address));
            Assert.Empty(EmailGenerator.GetCcEmailAddresses(_admin));
        }
    }
}
