/*
 * Collects the training manager's shared names: enums for course categories, expiry units and
 * record types, the link names used to read and write relationship links between records, courses,
 * organisations and categories, and a setting turned into weeks. Link lookups compare stored link
 * names with these constant values, so the values matter, not the member names.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    public static class TrainingManagerEnums
    {
        public enum CategoryNames
        {
            TrainingCategory,
            Nsaa,
            Nsaq,
            Other,
            National_Governing_Body_NGB_Approved_Course,
            Professional_Registration_Qualification_Course,
            Other_Course
        }

        /// <summary>
        /// The link names as the given SQL reads them.
        /// </summary>
        public static class RelationshipLinkNames
        {
            public const string CourseToOrganisation = "CourseToOrganisation";
            public const string CourseToCategory = "CourseToCategory";
            /// <summary>
            /// The member names differ from the stored values, e.g. LinkedOrganisation holds
            /// TrainingRecordToOrganisation; changing a value stops lookups of links already saved
            /// under the old one.
            /// </summary>
            public const string LinkedOrganisation = "TrainingRecordToOrganisation";
            public const string AccreditedTrainingCourse = "TrainingRecordToCourse";
            public const string MasterCourse = "MasterCourse";
            public const string CourseToMasterCourse = "CourseToMasterCourse";
            public const string CourseAvailability = "CourseAvailability";
        }

        public enum TrainingCourseExpiryUnit
        {
            Day,
            Month,
            Year
        }

        public enum TrainingRecordType
        {
            All,
            Accredited,
            Qualification,
            Other,
            Unverified,
            Verified
        }

        /// <summary>
        /// Same names as TrainingRecordType but without All, so each number here is one lower
        /// (Accredited is 1 there and 0 here); convert between the two by name, not by cast.
        /// </summary>
        public enum TrainingRecordTypeShortCodes
        {
            Accredited,
            Qualification,
            Other,
            Unverified,
            Verified
        }
    }

    /// <summary>
    /// Settings the administrators see; the expiry warning in weeks follows the days threshold
    /// (Training.ExpiryDays.Threshold, default 14).
    /// </summary>
    public class AdminSettingsIdentifiable
    {
        public int GetWeeksExpiry()
        {
            var days = ConfigurationManager.AppSettings["Training.ExpiryDays.Threshold"];
            // Integer division truncates: no setting gives 14 / 7 = 2 weeks, 20 also gives 2, and
            // anything under 7 gives 0; text that is not a number makes Convert.ToInt32 throw.
            return (days != null ? Convert.ToInt32(days) : 14) / 7;
        }
    }
}

namespace SYNEMEX.PDL.TrainingManager.Domain.RelationshipLinkNames
{
    public static class LinkNames
    {
        /// <summary>
        /// An organisation links to the individual contractors it leads.
        /// </summary>
        public const string HomeOrganisation = "HomeOrganisation";
    }
}
