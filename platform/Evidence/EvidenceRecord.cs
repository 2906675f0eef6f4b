/*
 * EvidenceRecord maps er_evidenceRecord rows, holding a training record's dates, flags and
 * override fields, and reads and writes them through Store. Its Evidence list is loaded lazily on
 * first access from the resources linked to the record under the "Evidence" link name. That list
 * is cached until a Save, or until the property is set. Save chooses between insert and update by
 * looking the Id up, then clears the cache so the next read reloads the links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.InputOutput.Domain;

namespace SYNEMEX.Evidence.Domain
{
    /// <summary>
    /// A training record (er_evidenceRecord). Its Evidence is the files linked to it ('Evidence').
    /// </summary>
    [Table("er_evidenceRecord")]
    public class EvidenceRecord : ISynemexIdentifiable
    {
        public const string EvidenceLinkName = "Evidence";

        /// <summary>
        /// Null until Evidence is first read, and null again after Save.
        /// </summary>
        private List<ISynemexIdentifiable> _evidence;

        [Key, Column("evidenceRecordId")]
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid OwnerId { get; set; }
        public Guid CreatedByUserId { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CompletedDate { get; set; }
        public DateTime? ExpiryDate { get; set; }
        public string ExternalIdentifier { get; set; }
        public bool IsAccredited { get; set; }
        public bool IsActive { get; set; }
        public bool IsVerified { get; set; }
        [Column("createdDate")]
        public DateTime? RecordCreatedDate { get; set; }
        public string RecordType { get; set; }
        public string Source { get; set; }
        public DateTime? LastUpdated { get; set; }
        public bool ExpiryDateOverride { get; set; }
        public DateTime? OverrideExpiryDate { get; set; }
        public Guid? ExtensionReason { get; set; }
        public DateTime? ValidityDate { get; set; }
        public bool ValidityOverride { get; set; }
        public string Detail { get; set; }

        public List<ISynemexIdentifiable> Evidence
        {
            get
            {
                // The list is loaded once and cached. A record without an Id gets an empty list,
                // and that empty list is cached too. Links added later appear only after a Save,
                // or after Evidence is set to null.
                return _evidence ?? (_evidence = Id.HasValue
                    ? Resource.GetLinkedFrom(Id.Value, EvidenceLinkName).Cast<ISynemexIdentifiable>().ToList()
                    : new List<ISynemexIdentifiable>());
            }
            // Setting a list replaces the cache without changing stored links. Setting null makes
            // the next read reload.
            set { _evidence = value; }
        }

        public static EvidenceRecord GetById(Guid id)
        {
            return Store.First<EvidenceRecord>(record => record.Id == id);
        }

        public static List<EvidenceRecord> GetAll()
        {
            return Store.All<EvidenceRecord>();
        }

        /// <summary>
        /// Inserts a new record (giving it an Id) or updates the stored one.
        /// </summary>
        public void Save()
        {
            // Guid.Empty, and an Id not found in the store, both count as new and lead to an
            // insert.
            var isNew = Id == null || Id == Guid.Empty || GetById(Id.Value) == null;
            Store.Save(this, isNew);
            _evidence = null;
        }

        public void Delete()
        {
            // Removes only the record's row. The linked resources and their links are not changed
            // by this method.
            Store.Delete(new[] { this });
        }
    }
}
