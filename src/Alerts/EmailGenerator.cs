/*
 * Fills an organisation's email template with a user's details and sends it, optionally copying in
 * people linked to that user. The public expiry method passes the "trexp" short code to the shared
 * template routine. That routine copies the static token map, sets per-user values, replaces
 * tokens in body and subject, and hands the message to the email service. When both a config flag
 * and the template allow it, CC addresses come from GetCcEmailAddresses. It reads the user's
 * email-setting row and builds one SQL statement from role-specific SELECTs joined by UNION.
 */
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.EmailGeneration.Domain.ProviderContracts;
using SYNEMEX.PDL.Emails.Domain;
using SYNEMEX.PDL.Emails.Domain.DataContracts;
using System;
using System.Collections.Generic;
using System.Configuration;
using SYNEMEX.Database.DAO;
using System.Data.SqlClient;
using System.Linq;
using SYNEMEX.Database.DAO.Components.Email.Models;

namespace TrainingManager.Alerts
{
    /// <summary>
    /// Builds emails from organisation templates and sends them. Providers are resolved once and held
    /// statically; each use of the database context gets a new one.
    /// </summary>
    public class EmailGenerator
    {
        /// <summary>
        /// Static cache shared by every caller: resolved on first access and then kept for the life
        /// of the process.
        /// </summary>
        private static IEmailTemplateProvider _emailTemplateProvider;
        protected static IEmailTemplateProvider EmailTemplateProvider
        {
            get
            {
                return _emailTemplateProvider
                    ??
                    (_emailTemplateProvider =
                        IoC.Resolve<IEmailTemplateProvider>());
            }
        }

        private static IEmailService _emailService;
        protected static IEmailService EmailService
        {
            get
            {
                return _emailService
                    ??
                    (_emailService =
                        IoC.Resolve<IEmailService>());
            }
        }

        /// <summary>
        /// Falls back to a fixed address when the SystemEmailAddress setting is absent.
        /// </summary>
        protected static string SystemEmail
        {
            get
            {
                return
                    ConfigurationManager.AppSettings["SystemEmailAddress"] ??
                    "training-portal@mail.example";
            }
        }

        
        /// <summary>
        /// Default token map. The shown code only copies it, so per-user values never leak into
        /// this shared dictionary between sends. Username, password and assessmentDetails stay
        /// empty strings here.
        /// </summary>
        protected static Dictionary<string, string> fields = new Dictionary<string, string>
                {
                    { "firstName", "" },
                    { "lastName", "" },
                    { "userEmail", "" },
                    { "systemName", "" },
                    { "systemURL", "" },
                    { "userUsername", "" },
                    { "userPassword", "" },
                    { "assessmentDetails", "" }
                };

        protected static SYNEMEXContext SynemexContext
        {
            // A new context on each use: a shared one is not safe across threads and keeps stale rows.
            get { return new SYNEMEXContext(); }
        }

        //Non role specific email sending.
        private static void SendEmailUsingTemplate(
            string templateTypeShortCode, Guid organisationId, 
            Guid userId, string firstname = "", string lastname = "", string email = "",
            string systemName = "", string systemUrl = "",
            string trainingRecordName = "", DateTime? expiryDate = null)
        {
            // Works on a copy. The two training-record keys are not in the defaults, and the
            // indexer adds them.
            var templatefields = new Dictionary<string, string>(fields);
            templatefields["firstName"] = firstname;
            templatefields["lastName"] = lastname;
            templatefields["userEmail"] = email;
            templatefields["systemName"] = systemName;
            templatefields["systemURL"] = systemUrl;
            // Null when no date is given; otherwise the date's default string form for the current
            // culture.
            templatefields["trainingRecordExpiryDate"] = expiryDate.HasValue ? expiryDate.ToString() : null;
            templatefields["trainingRecordName"] = trainingRecordName;

            // When no template comes back, nothing is sent and no error is raised.
            var template = EmailTemplateProvider.GetTemplate(templateTypeShortCode, organisationId, true);

            if (template != null)
            {
                var templateText = template.Message;
                var subjectText = template.Subject;
                // Body and subject are filled from the same token map, so a token means the same
                // value in both.
                var targetedEmailHtml = EmailTemplateProvider.GetTokenReplacedString(templateText, templatefields);
                var targetedSubject = EmailTemplateProvider.GetTokenReplacedString(subjectText, templatefields);

                var templatedEmail = new Email()
                {
                    Body = targetedEmailHtml,
                    Subject = targetedSubject
                };

                // The user's own address is the only direct recipient; any others are added as CC.
                templatedEmail.AddRecipient(email);

                //Cc admin who's role matches logged in user role.
                if (Convert.ToBoolean(ConfigurationManager.AppSettings["Email.CCConfig"]) && template.EnableCcAddresses)
                {
                    var ccRecipients = GetCcEmailAddresses(userId);
                    templatedEmail.AddCcRecipients(ccRecipients);
                }
                
                EmailService.SendMailOnBackgroundThread(templatedEmail);

            }
        }

        public static void SendTrainingRecordExpirationEmail(Guid organisationId, 
            Guid userId, string firstname, string lastname, string email, 
            string systemName, string systemUrl, string trainingRecordName, DateTime expiryDate)
        {
            SendEmailUsingTemplate("trexp", organisationId,
                userId, firstname, lastname, email,
                systemName, systemUrl, trainingRecordName, expiryDate);
        }

        /// <summary>
        /// Returns the comma-split addresses stored in the user's email setting, followed by emails
        /// found by the role query. A user with no setting row gets an empty list. Example: Roles
        /// "LineManager,TeamManager" builds the shared CTE text, then the LineManager SELECT,
        /// UNION, and the TeamManager SELECT.
        /// </summary>
        public static IEnumerable<string> GetCcEmailAddresses(Guid userId)
        {
            try
            {
                var ccRecipients = new List<string>();

                // The query is deferred, so Any and First each run against the database. Every
                // SynemexContext access here creates a fresh context.
                var retrievedEmailSetting =
                        SynemexContext.EmailUserlink.Where(link => link.UserId == userId);

                if (retrievedEmailSetting.Any())
                {
                    var emailSetting = retrievedEmailSetting.First();
                    if (emailSetting == null)
                    {
                        return ccRecipients;
                    }
                    // Entries are neither trimmed nor filtered: "a@x, b@y" yields "a@x" and "
                    // b@y", and an empty EmailText yields one empty string.
                    ccRecipients.AddRange(emailSetting.EmailText.Split(','));
                    // Roles are split the same way. Intersect and Contains compare exactly and
                    // case-sensitively, so " LineManager" with a leading space matches no role.
                    var userRoles = emailSetting.Roles.Split(',');
                    // Without a known role the query would have no SELECT, so none is run.
                    if (userRoles.Intersect(new[] { "EmployerAdmin", "LineManager", "ExternalViewer", "OrganisationManager", "TeamManager" }).Any())
                    {
                        //Need to add this string to the start of an sql statement that uses it
                        var staticCommandsForSql = @"
--The orgs the user is 'directly' in - i.e. not parents
WITH Usersorgs(id)
AS
(
	SELECT rlOrg.sourceObjectID
	FROM tbl_relationshipLinks as rlOrgUser
	INNER JOIN tbl_relationshipLinks as rlUg on rlUg.targetObjectID = @userId and rlUg.linkName like 'User'
	INNER JOIN tbl_relationshipLinks as rlOrg on rlOrg.targetObjectID = rlug.sourceObjectID and rlOrg.linkName like 'UserGroup'
	INNER JOIN tbl_organisations as o on o.id = rlOrg.sourceObjectID
)

--Employer admins - users in users org with employer admin role
, orgemployeradmins(Email, name, UserName, UserId)
AS
(
	SELECT memOrg.Email, o.name, u.UserName, u.UserId
	FROM tbl_relationshipLinks as rlOrg
	INNER JOIN Usersorgs on Usersorgs.id = rlOrg.sourceObjectID and rlOrg.linkName = 'usergroup'
	INNER JOIN tbl_relationshipLinks as rlOrgUg on rlOrgUg.sourceObjectID = rlOrg.targetObjectID and rlOrgUg.linkName like 'user'
	INNER JOIN aspnet_Membership as memOrg on memOrg.UserId = rlOrgUg.targetObjectID
	INNER JOIN tbl_organisations as o on o.id = rlOrg.sourceObjectID
	INNER JOIN aspnet_Users as u on u.UserId = rlOrgUg.targetObjectID
	INNER JOIN BusinessRoles as brEa on brEa.Name = 'EmployerAdmin'
	INNER JOIN BusinessRoleUsers as brU on brU.BusinessRole = brEa.Id and brU.[User] = u.UserId
)

--Organisation managers - users in users org with organisation manager role
, orgmanagers(Email, name, UserName, UserId)
AS
(
	SELECT memOrg.Email, o.name, u.UserName, u.UserId
	FROM tbl_relationshipLinks as rlOrg
	INNER JOIN Usersorgs on Usersorgs.id = rlOrg.sourceObjectID and rlOrg.linkName = 'usergroup'
	INNER JOIN tbl_relationshipLinks as rlOrgUg on rlOrgUg.sourceObjectID = rlOrg.targetObjectID and rlOrgUg.linkName like 'user'
	INNER JOIN aspnet_Membership as memOrg on memOrg.UserId = rlOrgUg.targetObjectID
	INNER JOIN tbl_organisations as o on o.id = rlOrg.sourceObjectID
	INNER JOIN aspnet_Users as u on u.UserId = rlOrgUg.targetObjectID
	INNER JOIN BusinessRoles as brOm on brOm.Name = 'OrganisationManager'
	INNER JOIN BusinessRoleUsers as brU on brU.BusinessRole = brOm.Id and brU.[User] = u.UserId
)
";
                        //Employer Admin Select
                        if (userRoles.Contains("EmployerAdmin"))
                        {
                            // The WITH block stays at the start because common table expressions
                            // must precede the one statement that uses them. Each role's SELECT is
                            // appended after it in a fixed order.
                            staticCommandsForSql += @"

--EmployerAdmins
SELECT oe.UserId as UserId, oe.UserName as UserName, oe.Email as Email, 'EmployerAdmin' as Relationship
FROM orgemployeradmins as oe
";
                            //If there are other posibilies - union is needed
                            if (userRoles.Contains("LineManager") || userRoles.Contains("ExternalViewer") || userRoles.Contains("OrganisationManager") || userRoles.Contains("TeamManager"))
                            {
                                // UNION is appended only when some later role block will follow,
                                // so the text never ends on a dangling UNION. For example,
                                // EmployerAdmin plus OrganisationManager gives EA SELECT, UNION,
                                // OM SELECT.
                                staticCommandsForSql = $@"
{staticCommandsForSql}
Union
";
                            }
                        }

                        //Line Manager Select
                        if (userRoles.Contains("LineManager"))
                        {
                            // Line managers are found through metadata items keyed 'linemanager'
                            // on the user's own object. The metaValue is joined to a membership
                            // UserId.
                            staticCommandsForSql =
                                $@"
{staticCommandsForSql}
--LineManager
SELECT u.UserId as UserId, u.UserName as UserName, memLm.Email as Email, 'LineManager' as Relationship
FROM tbl_metaDataItems as meta
	INNER JOIN aspnet_Membership as memLm on memLm.UserId = meta.metaValue 
	AND meta.metaKey like 'linemanager' 
	AND meta.objectId = @userId
	INNER JOIN aspnet_Users as u on u.UserId = memLm.UserId
";
                            //If there are other posibilies - union is needed
                            if (userRoles.Contains("ExternalViewer") || userRoles.Contains("OrganisationManager") || userRoles.Contains("TeamManager"))
                            {
                                // The UNION check here only looks at roles whose blocks come later
                                // in the order.
                                staticCommandsForSql = $@"
{staticCommandsForSql}
Union
";
                            }
                        }

                        //External Viewer
                        if (userRoles.Contains("ExternalViewer"))
                        {
                            // Viewers of teams whose members group contains the user qualify only
                            // when their competence-assessment visibility rule is 'true'. Their
                            // rows are labelled 'TeamViewer'.
                            staticCommandsForSql = $@"
{staticCommandsForSql}
--Teamviewers - external viewers of teams this user is member of -a member of a team is linked using user group
SELECT u.UserId as UserId, u.UserName as UserName, memVwr.Email as Email, 'TeamViewer' as Relationship
from tbl_relationshipLinks as rlUg 
	INNER JOIN user_group as ug on ug.id = rlUg.sourceObjectID
	INNER JOIN Teams as tm on tm.MembersGroupId = ug.id
	INNER JOIN Viewers as vwr on vwr.TeamId = tm.TeamId
	INNER JOIN aspnet_Membership as memVwr on memVwr.UserId = vwr.UserId
	INNER JOIN aspnet_Users as u on u.UserId = memVwr.UserId
	--This checks if the teamviewer has access to view competence assessments for the team
	INNER JOIN ConcreteRules as crAs on crAs.LinkedObjectId = vwr.ViewerId
	INNER JOIN VisibilityRules as vrAs on vrAs.Id = crAs.VisibilityRuleId and vrAs.Name = 'Can view Competence Assessments' and crAs.RuleValue = 'true'
	where rlUg.targetObjectID = @userId
";
                            //If there are other posibilies - union is needed
                            if (userRoles.Contains("OrganisationManager") || userRoles.Contains("TeamManager"))
                            {
                                // Same rule: a separator only if the OrganisationManager or
                                // TeamManager block follows.
                                staticCommandsForSql = $@"
{staticCommandsForSql}
Union
";
                            }
                        }

                        //Organisation Manager
                        if (userRoles.Contains("OrganisationManager"))
                        {
                            // Reads from the orgmanagers expression defined in the WITH block.
                            staticCommandsForSql =
                                $@"
{staticCommandsForSql}
--OrganisationManagers
SELECT om.UserId as UserId, om.UserName as UserName, om.Email as Email, 'OrganisationManager' as Relationship
FROM orgmanagers as om
";
                            //If there are other posibilies - union is needed
                            if (userRoles.Contains("TeamManager"))
                            {
                                staticCommandsForSql = $@"
{staticCommandsForSql}
Union
";
                            }
                        }

                        //Team Manager
                        if (userRoles.Contains("TeamManager"))
                        {
                            // Follows the same team-viewer path, but also requires the TeamManager
                            // business role and the training-records rule. It is the last block,
                            // so nothing is appended after it.
                            staticCommandsForSql = $@"
{staticCommandsForSql}
--TeamManagers - viewers, internal to the users org, of teams this user is member of -a member of a team is linked using user group
SELECT u.UserId as UserId, u.UserName as UserName, memVwr.Email as Email, 'TeamManager' as Relationship
from tbl_relationshipLinks as rlUg 
	INNER JOIN user_group as ug on ug.id = rlUg.sourceObjectID
	INNER JOIN Teams as tm on tm.MembersGroupId = ug.id
	INNER JOIN Viewers as vwr on vwr.TeamId = tm.TeamId
	INNER JOIN aspnet_Membership as memVwr on memVwr.UserId = vwr.UserId
	INNER JOIN aspnet_Users as u on u.UserId = memVwr.UserId
	INNER JOIN BusinessRoles as brTm on brTm.Name = 'TeamManager'
	INNER JOIN BusinessRoleUsers as brU on brU.BusinessRole = brTm.Id and brU.[User] = u.UserId 
	--This checks if the teamviewer has access to view training records for the team
	INNER JOIN ConcreteRules as crTr on crTr.LinkedObjectId = vwr.ViewerId
	INNER JOIN VisibilityRules as vrTr on vrTr.Id = crTr.VisibilityRuleId and vrTr.Name = 'Can view Training Records' and crTr.RuleValue = 'true'
	where rlUg.targetObjectID = @userId
";
                        }

                        // The appended SQL is fixed text chosen by role, and the user id travels
                        // only as the @userId parameter. Result columns are mapped by name onto
                        // UserEmailAddressModel properties.
                        var recipientsRetrieved =
                            SynemexContext.Database.SqlQuery<UserEmailAddressModel>(staticCommandsForSql,
                                new SqlParameter("@userId", userId));

                        // ToList runs the query. Only Email is kept; UNION removes only rows
                        // identical in all four columns, so a person reached through two
                        // relationships appears twice.
                        var managerEmails = recipientsRetrieved.Select(model => model.Email).ToList();

                        // Results are not merged with the setting's own addresses, so the same
                        // address can be added more than once.
                        ccRecipients.AddRange(managerEmails);
                    }
                }

                return ccRecipients;
            }
            catch (Exception)
            {
                // Rethrows the original exception with its stack trace unchanged.
                throw;
            }
        }
    }

    /// <summary>
    /// Row shape for the CC query; the property names must match the SELECT column aliases for
    /// mapping to work.
    /// </summary>
    public class UserEmailAddressModel
    {
        public Guid UserId { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Relationship { get; set; }
    }
}
