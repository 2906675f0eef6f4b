/*
 * Course maps cour_course rows: title, code, status, grouping, and an optional expiry period made
 * of a value and a unit (day, month or year). GetById reads through Store. Save first looks the Id
 * up to choose between insert and update, then passes that choice to Store.Save.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;

namespace SYNEMEX.Courses.Domain
{
    public enum ExpiryUnit
    {
        Day,
        Month,
        Year
    }

    public enum CourseStatus
    {
        Active,
        Inactive,
        Live,
        Deleted
    }

    /// <summary>
    /// A training course (cour_course).
    /// </summary>
    [Table("cour_course")]
    public class Course : ISynemexIdentifiable
    {
        [Key, Column("courseId")]
        public Guid? Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string Comment { get; set; }
        public CourseStatus Status { get; set; }
        [Column("expiryValue")]
        public int? ExpiryPeriodValue { get; set; }
        [Column("expiryUnit")]
        public ExpiryUnit? ExpiryPeriodUnit { get; set; }
        public string GroupName { get; set; }
        public string SubGroupName { get; set; }
        public bool? AllowApiUpdate { get; set; }
        public bool? ExpiryLimit { get; set; }

        public static Course GetById(Guid id)
        {
            return Store.First<Course>(c => c.Id == id);
        }

        public void Save()
        {
            // A null Id, or one not found in the store, makes an insert. A found Id makes an
            // update. The lookup reloads every course, because GetById goes through Store.First.
            var isNew = Id == null || GetById(Id.Value) == null;
            Store.Save(this, isNew);
        }
    }
}
