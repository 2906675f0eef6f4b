/*
 * Declares the contract for scheduled expiry handling: collecting training records that are
 * expiring, raising an alert for one record, and sending the expiry notifications.
 */
using System.Collections.Generic;
using System.Web;
using SYNEMEX.Categories.Domain;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Alerts.Domain;
using SYNEMEX.PDL.EmailGeneration.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.Users.Domain;
using TrainingManager.ViewModels;
using static SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums;

namespace TrainingManager.ScheduleHandlers
{
    public interface IHandleScheduledExpiration
    {
        List<TrainingRecordViewModel> GetExpiringTrainingRecords();

        /// <summary>
        /// The email and online flags both default to true, so callers pass false only to suppress
        /// one of the two channels.
        /// </summary>
        void HandleAlerts(string emailMessage, string alertMessage, string alertTypeShortcode, string actionName, string controllerName, TrainingRecordViewModel trainingRecordViewModel, bool email = true, bool online = true);

        void SendExpiryNotifications();
    }
}
