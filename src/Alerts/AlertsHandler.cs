/*
 * Records an in-app alert and/or sends a training-record expiry email for one user. Each channel
 * must pass two gates to fire: the organisation's alert-manager entry for the given alert type
 * short code, which is read only when the config flag is true, and the caller's email/online
 * arguments. With no matching manager, or with the flag off, both manager gates stay open and only
 * the arguments decide. The email itself is built and sent by EmailGenerator.
 */
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Alerts.Dao;
using SYNEMEX.PDL.Alerts.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.EmailGeneration.Domain.ProviderContracts;
using SYNEMEX.PDL.Emails.Domain.DataContracts;
using SYNEMEX.PDL.Emails.Domain;
using System.Configuration;
using System.Linq;
using System;

namespace TrainingManager.Alerts
{
    public class AlertsHandler
    {
        // A new context on each use: a shared one is not safe across threads and keeps failed adds.
        protected static AlertContext Ac { get { return new AlertContext(); } }
        /// <summary>
        /// Read once when the instance is built. A missing key gives false without throwing, while
        /// a present value that is not a boolean makes Convert.ToBoolean throw during construction.
        /// </summary>
        protected bool CanAccessAlertsManagerConfigSetting =
            System.Configuration.ConfigurationManager.AppSettings["Config.AlertsManager"] != null &&
            Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["Config.AlertsManager"]);
        private IAlertsProvider _alertsProvider;
        /// <summary>
        /// Resolved from the container on first access and cached on this instance, so each new
        /// handler resolves it again.
        /// </summary>
        protected IAlertsProvider AlertsProvider
        {
            get
            {
                return _alertsProvider
                    ??
                    (_alertsProvider =
                        IoC.Resolve<IAlertsProvider>());
            }
        }

        /// <summary>
        /// Does nothing for a null user. Example: flag on, manager for the short code with
        /// Email=false and Online=true, and the caller passes online=true: only the alert is stored
        /// and no email is sent.
        /// </summary>
        public void HandleAlerts(Guid orgId, User user, string trainingRecordName, DateTime expiryDate, 
            string alertMessage, string alertTypeShortcode, string actionName, 
            string controllerName, Guid linkedObjectId, bool email = true, bool online = true)
        {
            if (user == null)
            {
                return;
            }
            
            var sendEmail = true;

            var sendAlerts = true;

            if (CanAccessAlertsManagerConfigSetting)
            {
                var alertManagers = AlertsProvider.GetAlertManagersForOrganisation(orgId);
                if (alertManagers != null)
                {
                    // Match is an exact, case-sensitive string comparison; when several managers
                    // share a short code, the first one returned wins.
                    var trainingRecordExpiryManager = alertManagers.FirstOrDefault(manager => manager.AlertTypeShortCode.Equals(alertTypeShortcode));
                    if (trainingRecordExpiryManager != null)
                    {
                        sendEmail = trainingRecordExpiryManager.Email;
                        sendAlerts = trainingRecordExpiryManager.Online;
                    }
                }
            }

            if (sendAlerts)
            {
                if (online)
                {
                    var alertDao = new AlertDao(Ac);
                    // The user is both creator and recipient. A null user Id becomes Guid.Empty
                    // for RecipientId, while CreatedById takes user.Id as it is.
                    var alert = new Alert
                    {
                        ActionName = actionName,
                        ControllerName = controllerName,
                        CreatedById = user.Id,
                        RecipientId = user.Id.GetValueOrDefault(),
                        Message = alertMessage,
                        Status = AlertStatus.Unread,
                        LinkedObjectId = linkedObjectId
                    };
                    
                    alertDao.Add(alert);
                }
            }
            
            if (sendEmail)
            {
                if (email)
                {
                    // System name and URL come from app settings and are passed as null when those
                    // keys are absent.
                    EmailGenerator.SendTrainingRecordExpirationEmail(orgId, user.Id.GetValueOrDefault(), user.FirstName, user.LastName, user.Email,
                        ConfigurationManager.AppSettings["SystemName"], ConfigurationManager.AppSettings["SystemUrl"],
                        trainingRecordName, expiryDate);
                }
            }
        }
    }
}
