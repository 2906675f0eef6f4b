/*
 * Flat transfer shape for one training record. Its completion, expiry and override dates are
 * strings rather than DateTime values, and it names both the user and the course by Guid,
 * alongside the username and the provider.
 */
using System;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.Library.Domain;

namespace TrainingManager.ViewModels
{
    public class TrainingRecordApiModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DateCompleted { get; set; }

        public string DateExpires { get; set; }

        public string ItemType { get; set; }

        public string NotificiationText { get; set; }
        public string NotificationText { get; set; }

        public Guid CourseId { get; set; }

        public string Provider { get; set; }

        public bool Verified { get; set; }

        public string Username { get; set; }

        public Guid UserId { get; set; }

        public string OverrideExpiryDate { get; set; }
    }
}
