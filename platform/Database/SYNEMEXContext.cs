using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using SYNEMEX.Database.DAO.Components.ActivityLog.Models;
using SYNEMEX.Database.DAO.Components.Courses.Models;
using SYNEMEX.Database.DAO.Components.Email.Models;

namespace SYNEMEX.Database.DAO
{
    /// <summary>
    /// The platform's data context: extended course data, record change log, extension rules,
    /// object meta data and the users' e-mail copy settings.
    /// </summary>
    public class SYNEMEXContext : DbContext
    {
        public DbSet<Course> Courses { get; set; }
        public DbSet<TrainingRecordChange> TrainingRecordChange { get; set; }
        public DbSet<ExtensionRule> ExtensionRule { get; set; }
        public DbSet<Components.ObjectMetaData.Models.ObjectMetaData> ObjectMetaData { get; set; }
        public DbSet<EmailUserlink> EmailUserlink { get; set; }
    }

    public static class ExtensionRuleQueries
    {
        /// <summary>
        /// Leaves out the rules that have been deleted (DeletedOn set).
        /// </summary>
        public static IQueryable<ExtensionRule> HideDeleted(this IQueryable<ExtensionRule> rules)
        {
            return rules.Where(rule => rule.DeletedOn == null);
        }
    }
}

namespace SYNEMEX.Database.DAO.Components.Courses.Models
{
    public enum ExpiryUnit
    {
        Day,
        Month,
        Year
    }

    /// <summary>
    /// The course row as the data context sees it, with its maximum expiry ("0" day, "1" month,
    /// "2" year).
    /// </summary>
    [Table("cour_course")]
    public class Course
    {
        [Key]
        public Guid CourseId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int? ExpiryValue { get; set; }
        public ExpiryUnit? ExpiryUnit { get; set; }
        public int? MaxExpiryValue { get; set; }
        public string MaxExpiryUnit { get; set; }
    }

    /// <summary>
    /// A reason for which a course's records may take another validity period.
    /// </summary>
    [Table("ef_ExtensionRule")]
    public class ExtensionRule
    {
        public Guid Id { get; set; }
        public Guid CourseId { get; set; }
        public string Reason { get; set; }
        public ExpiryUnit ExpiryPeriodUnit { get; set; }
        public int ExpiryPeriodValue { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid? CreatedBy { get; set; }
        public DateTime? DeletedOn { get; set; }
        public Guid? DeletedBy { get; set; }
    }
}

namespace SYNEMEX.Database.DAO.Components.ActivityLog.Models
{
    /// <summary>
    /// One change to a training record (ef_TrainingRecordChange).
    /// </summary>
    [Table("ef_TrainingRecordChange")]
    public class TrainingRecordChange
    {
        public Guid Id { get; set; }
        public Guid EvidenceRecordGuidId { get; set; }
        public Guid UserId { get; set; }
        public Guid? CourseId { get; set; }
        public Guid? OrganisationId { get; set; }
        public string Type { get; set; }
        public string BeforeValue { get; set; }
        public string AfterValue { get; set; }
        public string Reason { get; set; }
        public string DevelopmentKey { get; set; }
        public DateTime CreatedOn { get; set; }
        public Guid? CreatedBy { get; set; }
    }
}

namespace SYNEMEX.Database.DAO.Components.ObjectMetaData.Models
{
    /// <summary>
    /// A meta data value of an object, as the data context sees tbl_metaDataItems.
    /// </summary>
    [Table("tbl_metaDataItems")]
    public class ObjectMetaData
    {
        public Guid Id { get; set; }
        public Guid? ObjectId { get; set; }
        [Column("metaKey")]
        public string Name { get; set; }
        [Column("metaValue")]
        public string Value { get; set; }
    }
}

namespace SYNEMEX.Database.DAO.Components.Email.Models
{
    /// <summary>
    /// A user's e-mail copy settings: fixed addresses (comma list) and the manager roles to copy.
    /// </summary>
    [Table("EmailUserlink")]
    public class EmailUserlink
    {
        public Guid Id { get; set; }
        public Guid UserId { get; set; }
        public string EmailText { get; set; }
        public string Roles { get; set; }
    }
}
