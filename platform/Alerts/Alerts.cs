/*
 * Defines alert records and per-organisation alert settings, a provider that finds an
 * organisation's alert managers, and a data access class that stores new alerts. AlertsProvider
 * reads through Store, which loads every AlertManager row and filters in memory. It returns null
 * rather than an empty list when nothing matches, so callers must check for null. AlertDao works
 * through the AlertContext it is given and saves at once on each Add, stamping CreatedOn with
 * local time when it is unset.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using SYNEMEX.Data;

namespace SYNEMEX.PDL.Alerts.Domain
{
    public enum AlertStatus
    {
        Unread,
        Read
    }

    /// <summary>
    /// An online alert shown to its recipient (Alerts).
    /// </summary>
    [Table("Alerts")]
    public class Alert
    {
        public Guid Id { get; set; }
        public Guid? CreatedById { get; set; }
        public Guid RecipientId { get; set; }
        public string Message { get; set; }
        public AlertStatus Status { get; set; }
        public string ActionName { get; set; }
        public string ControllerName { get; set; }
        public Guid? LinkedObjectId { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>
    /// An organisation's settings for one alert type: which channels, and whom to send to.
    /// </summary>
    [Table("AlertManagers")]
    public class AlertManager
    {
        public Guid Id { get; set; }
        public Guid OrganisationId { get; set; }
        public string AlertTypeShortCode { get; set; }
        public bool Email { get; set; }
        public bool Online { get; set; }
        public bool SendToUser { get; set; }
        public bool SendToAdmin { get; set; }
    }

    public interface IAlertsProvider
    {
        /// <summary>
        /// The organisation's own alert managers, or null when it has none.
        /// </summary>
        List<AlertManager> GetAlertManagersForOrganisation(Guid organisationId);
    }

    public class AlertsProvider : IAlertsProvider
    {
        public List<AlertManager> GetAlertManagersForOrganisation(Guid organisationId)
        {
            var managers = Store.Where<AlertManager>(manager => manager.OrganisationId == organisationId);
            // Store.Where has already built a list, so Any() runs no extra query. An organisation
            // with no rows gives null, not an empty list.
            return managers.Any() ? managers : null;
        }
    }
}

namespace SYNEMEX.PDL.Alerts.Dao
{
    using SYNEMEX.PDL.Alerts.Domain;

    public class AlertContext : DbContext
    {
        public DbSet<Alert> Alerts { get; set; }
    }

    public class AlertDao
    {
        private readonly AlertContext _context;

        public AlertDao(AlertContext context)
        {
            _context = context;
        }

        public Alert Add(Alert alert)
        {
            // DateTime.MinValue is the default of an unset DateTime, so an alert built without
            // CreatedOn gets the current local time. A time set by the caller is kept.
            if (alert.CreatedOn == DateTime.MinValue) alert.CreatedOn = DateTime.Now;
            _context.Alerts.Add(alert);
            // SaveChanges also writes any other changes pending in the same context, not only this
            // alert.
            _context.SaveChanges();
            return alert;
        }
    }
}
