/*
 * Builds and sends HTML e-mails and fills in organisation e-mail templates. Callers collect To and
 * Cc addresses on an Email, which trims them and drops blank ones. EmailService.Send reads the
 * smtp mail settings, chooses a From address, and sends through SmtpClient. For pickup-folder
 * delivery it first resolves and creates the folder. SendMailOnBackgroundThread runs Send on the
 * thread pool and only traces failures. EmailTemplateProvider picks a template by type, walks up
 * the organisation's parents when asked, and replaces {name} tokens in text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Threading.Tasks;
using SYNEMEX.Data;
using SYNEMEX.PDL.EmailGeneration.Domain.ProviderContracts;
using SYNEMEX.PDL.Emails.Domain.DataContracts;
using SYNEMEX.PDL.Organisations.Domain;

namespace SYNEMEX.PDL.Emails.Domain
{
    /// <summary>
    /// An e-mail to send: subject, HTML body, recipients and copies.
    /// </summary>
    public class Email
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public List<string> Recipients { get; } = new List<string>();
        public List<string> CcRecipients { get; } = new List<string>();

        public void AddRecipient(string address)
        {
            // Blank or whitespace-only addresses are dropped and the rest are trimmed. Duplicates
            // are kept.
            if (!string.IsNullOrWhiteSpace(address)) Recipients.Add(address.Trim());
        }

        public void AddCcRecipients(IEnumerable<string> addresses)
        {
            // Applies the same filtering as AddRecipient to each address. A null sequence throws
            // ArgumentNullException.
            CcRecipients.AddRange(addresses.Where(address => !string.IsNullOrWhiteSpace(address)).Select(address => address.Trim()));
        }
    }

    /// <summary>
    /// Sends e-mail through System.Net.Mail with the configuration's mail settings; a relative
    /// pickup folder is taken from the application's root.
    /// </summary>
    public class EmailService : IEmailService
    {
        public Task SendMailOnBackgroundThread(Email email)
        {
            // Exceptions from Send are caught and traced inside the task, so the returned task
            // completes normally even when sending fails.
            return Task.Run(() =>
            {
                try
                {
                    Send(email);
                }
                catch (Exception exception)
                {
                    Trace.TraceError("E-mail not sent: " + exception);
                }
            });
        }

        public void Send(Email email)
        {
            // With no To recipient nothing is sent, even if there are Cc recipients.
            if (!email.Recipients.Any()) return;
            // This is null when the section is missing, and each use below checks for that.
            var settings = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (var message = new MailMessage())
            using (var client = new SmtpClient())
            {
                // From falls back in order: the smtp settings' From, then the SystemEmailAddress
                // app setting, then a fixed default address.
                message.From = new MailAddress(settings != null && !string.IsNullOrEmpty(settings.From)
                    ? settings.From
                    : ConfigurationManager.AppSettings["SystemEmailAddress"] ?? "training-portal@mail.example");
                // MailAddressCollection.Add throws FormatException on a malformed address, which
                // stops the send.
                email.Recipients.ForEach(message.To.Add);
                email.CcRecipients.ForEach(message.CC.Add);
                message.Subject = email.Subject;
                message.Body = email.Body;
                message.IsBodyHtml = true;
                if (settings != null && settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    var folder = settings.SpecifiedPickupDirectory.PickupDirectoryLocation;
                    // A relative folder such as "mail" becomes the application base directory plus
                    // "mail". A rooted path is used unchanged.
                    if (!Path.IsPathRooted(folder))
                    {
                        folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder);
                    }
                    // CreateDirectory does nothing when the folder already exists, and it ensures
                    // the pickup folder is present before sending.
                    Directory.CreateDirectory(folder);
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = folder;
                }
                client.Send(message);
            }
        }
    }
}

namespace SYNEMEX.PDL.Emails.Domain.DataContracts
{
    public interface IEmailService
    {
        Task SendMailOnBackgroundThread(SYNEMEX.PDL.Emails.Domain.Email email);
    }
}

namespace SYNEMEX.PDL.EmailGeneration.Domain
{
    /// <summary>
    /// An organisation's e-mail template for one e-mail type (EmailTemplates); tokens are written
    /// as {name}.
    /// </summary>
    [Table("EmailTemplates")]
    public class EmailTemplate
    {
        public Guid Id { get; set; }
        public string TypeShortCode { get; set; }
        public Guid? OrganisationId { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public bool EnableCcAddresses { get; set; }
    }

    public class EmailTemplateProvider : IEmailTemplateProvider
    {
        /// <summary>
        /// The organisation's template of that type; with useParents, the nearest parent's when the
        /// organisation has none. Null when there is none.
        /// </summary>
        public EmailTemplate GetTemplate(string typeShortCode, Guid organisationId, bool useParents)
        {
            // All templates of the type are loaded once, matching the type code ignoring case, so
            // walking up the parents needs no further reads.
            var templates = Store.Where<EmailTemplate>(template => string.Equals(template.TypeShortCode, typeShortCode, StringComparison.OrdinalIgnoreCase));
            var organisation = Organisation.GetById(organisationId);
            while (organisation != null)
            {
                var template = templates.FirstOrDefault(t => t.OrganisationId == organisation.Id);
                // Without useParents the loop stops at the first organisation and returns its
                // template or null.
                if (template != null || !useParents) return template;
                // With useParents the search moves up one level. The loop ends when it reaches an
                // organisation with no parent.
                organisation = organisation.Parent;
            }
            // Reached when the organisation is not found, or when no organisation up the chain has
            // a template.
            return null;
        }

        public string GetTokenReplacedString(string text, Dictionary<string, string> tokens)
        {
            if (text == null) return null;
            // Tokens are replaced one after another in the dictionary's order, case-sensitively,
            // and a null value becomes empty. For example, "Hi {name}" with name=Ann gives "Hi
            // Ann".
            return tokens.Aggregate(text, (current, token) => current.Replace("{" + token.Key + "}", token.Value ?? ""));
        }
    }
}

namespace SYNEMEX.PDL.EmailGeneration.Domain.ProviderContracts
{
    public interface IEmailTemplateProvider
    {
        SYNEMEX.PDL.EmailGeneration.Domain.EmailTemplate GetTemplate(string typeShortCode, Guid organisationId, bool useParents);
        string GetTokenReplacedString(string text, Dictionary<string, string> tokens);
    }
}
