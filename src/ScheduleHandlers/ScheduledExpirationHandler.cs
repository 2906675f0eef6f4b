/*
 * Sends expiry alerts for training records: it picks records whose expiry date is today or exactly
 * the configured number of days ahead, wraps each in a view model with the owner's first
 * organisation, and raises an online alert and an email for each one. Channels and recipients
 * start from defaults and can be replaced per organisation by an alert manager entry, looked up on
 * the organisation and then up its parent chain. Settings are read once in the constructor,
 * providers are resolved lazily and cached, and one alert context is shared by every alert
 * written.
 */
using System;
using SYNEMEX.PDL.Alerts.Dao;
using SYNEMEX.PDL.Alerts.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.Alerts;
using TrainingManager.ViewModels;
using SYNEMEX.Library.Domain;

namespace TrainingManager.ScheduleHandlers
{
    public class ScheduledExpirationHandler : IHandleScheduledExpiration
    {
        /// <summary>
        /// Number of days ahead at which a record counts as about to expire; set in the
        /// constructor, 14 when not configured.
        /// </summary>
        protected int ExpirationDaysThreshold;

        private ICoursesProvider _coursesProvider;
        /// <summary>
        /// Each provider property resolves its service from the container on first use and keeps it
        /// in the backing field, so later calls reuse that instance.
        /// </summary>
        protected ICoursesProvider CoursesProvider
        {
            get { return _coursesProvider ?? (_coursesProvider = IoC.Resolve<ICoursesProvider>()); }
        }

        private ITrainingRecordsProvider _trainingRecordsProvider;
        protected ITrainingRecordsProvider TrainingRecordsProvider
        {
            get { return _trainingRecordsProvider ?? (_trainingRecordsProvider = IoC.Resolve<ITrainingRecordsProvider>()); }
        }

        private ITrainingCoursesProvider _trainingCoursesProvider;
        protected ITrainingCoursesProvider TrainingCoursesProvider
        {
            get { return _trainingCoursesProvider ?? (_trainingCoursesProvider = IoC.Resolve<ITrainingCoursesProvider>()); }
        }

        /// <summary>
        /// When false, per-organisation alert manager entries are never read and HandleAlerts keeps
        /// its default flags.
        /// </summary>
        protected bool CanAccessAlertsManagerConfigSetting;

        private IAlertsProvider _alertsProvider;
        protected IAlertsProvider AlertsProvider
        {
            get { return _alertsProvider ?? (_alertsProvider = IoC.Resolve<IAlertsProvider>()); }
        }

        /// <summary>
        /// Created once in the constructor and handed to every AlertDao that HandleAlerts builds.
        /// </summary>
        protected AlertContext AlertContext;

        public void SendExpiryNotifications()
        {
            List<TrainingRecordViewModel> expiringRecords = GetExpiringTrainingRecords();

            foreach (TrainingRecordViewModel record in expiringRecords)
            {
                var alertMessage = string.Format("Your Training Record '{0}' is about to expire", record.Name);
                // Records picked on their expiry day get the expired wording, while those picked
                // at the threshold keep the about-to-expire wording; with a threshold of 0 both
                // checks select the same day, so every message says expired.
                if (record.ExpiryDate != null && DateTime.Now.Date >= record.ExpiryDate.Value.Date)
                {
                    alertMessage = string.Format("Your Training Record '{0}' has expired", record.Name);
                }
                // The same text serves as email and online message; "trexp" is the shortcode
                // matched against alert manager entries.
                HandleAlerts(alertMessage, alertMessage, "trexp", "MySkillsRecord", "SkillsRecord", record);
            }
        }

        public List<TrainingRecordViewModel> GetExpiringTrainingRecords()
        {
            // Only exact day matches are selected, compared by date so the time of day is ignored:
            // with a threshold of 14, a record expiring today or in 14 days is picked, one
            // expiring in 13 days is not.
            var expiringRecords =
                TrainingRecordsProvider.GetAll()
                                      .Where(record => record.ExpiryDate.HasValue)
                                      .Where(record => record.ExpiryDate.Value.Date == DateTime.Now.Date ||
                                                        record.ExpiryDate.Value.Date ==
                                                        DateTime.Now.AddDays(ExpirationDaysThreshold).Date);

            var records = new List<TrainingRecordViewModel>();
            // The owner's first organisation is attached to each record because HandleAlerts reads
            // its Id to find the alert settings.
            records.AddRange(expiringRecords.Select(expiringRecord => new
            {
                expiringRecord,
                organisation = Organisation.GetFirstOrganisationForUser(expiringRecord.OwnerId)
            }).Select(t => new TrainingRecordViewModel
            {
                Id = t.expiringRecord.Id,
                UserId = t.expiringRecord.OwnerId,
                Name = t.expiringRecord.Name,
                OwnerId = t.expiringRecord.OwnerId,
                ExpiryDate = t.expiringRecord.ExpiryDate,
                Organisation = t.organisation
            }));
            return records;
        }

        /// <summary>
        /// Starts from online and email alerts to the owner only; a matching alert manager entry
        /// may replace all four flags, and the email and online arguments can also switch a channel
        /// off, so a message goes out only when both the setting and the argument allow it. A null
        /// view model sends nothing.
        /// </summary>
        public void HandleAlerts(string emailMessage, string alertMessage, string alertTypeShortcode, string actionName, string controllerName, TrainingRecordViewModel trainingRecordViewModel, bool email = true, bool online = true)
        {
            if (trainingRecordViewModel == null) return;

            var user = User.GetById(trainingRecordViewModel.OwnerId);
            // A missing organisation id becomes Guid.Empty, for which GetAlertManagers returns
            // null, so the defaults stay in force.
            var orgId = trainingRecordViewModel.Organisation.Id.GetValueOrDefault();
            // The view model's CreatedByUserId is the signed-in admin, so the creator is read from the stored record.
            var createdByUserId = TrainingRecordsProvider.GetById(trainingRecordViewModel.Id.GetValueOrDefault()).CreatedByUserId;
            var creator = User.GetById(createdByUserId);

            var sendEmail = true;
            var sendOnline = true;
            var sendToUserAdmin = false;
            var sendToUser = true;
            // When the owner created the record, the creator copy is skipped so the same person is
            // not alerted twice.
            var isCreatorUser = createdByUserId.Equals(user.Id);

            if (CanAccessAlertsManagerConfigSetting)
            {
                //figure out which alerts the user should receive
                var alertManagers = GetAlertManagers(orgId);
                if (alertManagers != null)
                {

                    // Only the first entry whose shortcode matches is used; no match, including an
                    // empty list, keeps the defaults.
                    var alertManager = alertManagers.FirstOrDefault(manager => manager.AlertTypeShortCode.Equals(alertTypeShortcode));
                    if (alertManager != null)
                    {
                        sendEmail = alertManager.Email;
                        sendOnline = alertManager.Online;
                        sendToUserAdmin = alertManager.SendToAdmin;
                        sendToUser = alertManager.SendToUser;
                    }
                }
            }

            if (sendOnline)
            {
                if (online)
                {
                    //create the online alert
                    var alertDao = new AlertDao(AlertContext);

                    if (sendToUser)
                    {
                        // The owner's alert links back to the training record through
                        // LinkedObjectId and to the given action and controller.
                        var alert = new Alert
                        {
                            ActionName = actionName,
                            ControllerName = controllerName,
                            CreatedById = createdByUserId,
                            RecipientId = user.Id.GetValueOrDefault(),
                            Message = alertMessage,
                            Status = AlertStatus.Unread,
                            LinkedObjectId = trainingRecordViewModel.Id
                        };
                        alertDao.Add(alert);
                    }
                    // The second alert goes to the record's creator with a message naming the
                    // owner, and is marked as created by the creator too.
                    if (sendToUserAdmin && !isCreatorUser)
                    {
                        var adminAlertMessage = string.Format("The training record '{0}' for user '{1}' is expiring", trainingRecordViewModel.Name, user.UserName);

                        var alert = new Alert
                        {
                            ActionName = actionName,
                            ControllerName = controllerName,
                            CreatedById = createdByUserId,
                            RecipientId = createdByUserId,
                            Message = adminAlertMessage,
                            Status = AlertStatus.Unread,
                            LinkedObjectId = trainingRecordViewModel.Id
                        };
                        alertDao.Add(alert);
                    }
                }
            }

            if (sendEmail)
            {
                if (email)
                {
                    //send email
                    if (sendToUser)
                    {
                        // Missing SystemName or SystemUrl settings are passed as empty strings.
                        EmailGenerator.SendTrainingRecordExpirationEmail(orgId, user.Id.GetValueOrDefault(), user.FirstName, user.LastName, user.Email,
                                       ConfigurationManager.AppSettings["SystemName"] ?? "",
                                       ConfigurationManager.AppSettings["SystemUrl"] ?? "",
                                       trainingRecordViewModel.Name,
                                       trainingRecordViewModel.ExpiryDate.GetValueOrDefault());
                    }
                    if (sendToUserAdmin && !isCreatorUser)
                    {
                        // The copy goes to the record's creator, as the admin alert above.
                        EmailGenerator.SendTrainingRecordExpirationEmail(orgId, creator.Id.GetValueOrDefault(), creator.FirstName, creator.LastName, creator.Email,
                               ConfigurationManager.AppSettings["SystemName"] ?? "",
                               ConfigurationManager.AppSettings["SystemUrl"] ?? "",
                               trainingRecordViewModel.Name,
                               trainingRecordViewModel.ExpiryDate.GetValueOrDefault());
                    }
                }
            }
        }

        public List<AlertManager> GetAlertManagers(Guid orgId, bool getParentWhenNull = true)
        {
            // An empty id gives null without any organisation lookup.
            if (orgId == Guid.Empty) return null;

            var organisation = Organisation.GetById(orgId);

            return GetAlertManagers(organisation, true);
        }

        public List<AlertManager> GetAlertManagers(Organisation organisation, bool getParentWhenNull = true)
        {
            if (organisation == null) return null;

            // The organisation's own entries are checked before any parent's.
            var managers = AlertsProvider.GetAlertManagersForOrganisation(organisation.Id.GetValueOrDefault());

            var parentOrg = organisation.Parent;

            // Climbs the parent chain only while the lookup returns null; any non-null list, even
            // an empty one, stops the search, and null comes back when no organisation up to the
            // root has one.
            while (managers == null && parentOrg != null)
            {
                managers = AlertsProvider.GetAlertManagersForOrganisation(parentOrg.Id.GetValueOrDefault());
                parentOrg = parentOrg.Parent;
            }

            return managers;
        }

        public ScheduledExpirationHandler()
        {
            // Convert.ToInt16 throws on a non-numeric value or one outside the short range, so a
            // bad setting fails construction.
            if (ConfigurationManager.AppSettings["Training.ExpiryDays.Threshold"] == null)
                ExpirationDaysThreshold = 14; // default training course expiration threshold is 2 weeks
            else
                ExpirationDaysThreshold = Convert.ToInt16(ConfigurationManager.AppSettings["Training.ExpiryDays.Threshold"]);

            // A missing setting means off; a present one must read as true or false, otherwise
            // Convert.ToBoolean throws.
            CanAccessAlertsManagerConfigSetting = ConfigurationManager.AppSettings["Config.AlertsManager"] != null &&
                                 Convert.ToBoolean(ConfigurationManager.AppSettings["Config.AlertsManager"]);

            AlertContext = new AlertContext();
        }
    }
}
