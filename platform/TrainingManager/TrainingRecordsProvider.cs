/*
 * Wraps EvidenceRecord persistence and RelationshipLink calls into the operations the training
 * manager runs on training records. Reads keep only active records; saving keeps the stored active
 * flag, so only DeleteTrainingRecord archives. A record reaches its course, its organisations and
 * its files through named links, and the link and delete methods keep them consistent: linking a
 * course replaces any earlier course link, and a file is deleted only when no evidence link
 * targets it any more. The three CalculateExpiryDate overloads all end in the string one, which
 * adds a day, month or year count to a completion date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.InputOutput.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using DaoExpiryUnit = SYNEMEX.Database.DAO.Components.Courses.Models.ExpiryUnit;
using LinkNames = SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums.RelationshipLinkNames;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    /// <summary>
    /// Training records: reading, saving, archiving, their links to courses, organisations and
    /// files, and expiry arithmetic.
    /// </summary>
    public class TrainingRecordsProvider : ITrainingRecordsProvider
    {
        /// <summary>
        /// One instance for the whole class, locked in GenerateReferenceId because Random is not
        /// safe for concurrent use.
        /// </summary>
        static readonly Random _random = new Random();

        public EvidenceRecord GetById(Guid id)
        {
            return EvidenceRecord.GetById(id);
        }

        public EvidenceRecord RetrieveEvidenceById(Guid id)
        {
            return EvidenceRecord.GetById(id);
        }

        /// <summary>
        /// The active (not archived) records.
        /// </summary>
        public List<EvidenceRecord> GetAll()
        {
            // Loads every record and filters in memory, so archived records never reach callers of
            // this or GetAllTrainingRecordsForUser.
            return EvidenceRecord.GetAll().Where(record => record.IsActive).ToList();
        }

        public List<EvidenceRecord> GetAllTrainingRecordsForUser(User user)
        {
            // A user without an Id becomes Guid.Empty and matches only records owned by
            // Guid.Empty; a null user throws NullReferenceException.
            var userId = user.Id.GetValueOrDefault();
            return GetAll().Where(record => record.OwnerId == userId).ToList();
        }

        /// <summary>
        /// Saves the record, new (given an Id) or existing; a new record starts active and an
        /// existing one keeps its active state (archiving is DeleteTrainingRecord's).
        /// </summary>
        public EvidenceRecord AddWithReturn(EvidenceRecord record, string userName)
        {
            // A null or empty Id counts as new, so no lookup is made.
            var stored = record.Id == null || record.Id == Guid.Empty ? null : EvidenceRecord.GetById(record.Id.Value);
            // New records start active; an existing archived record stays archived even if the
            // caller set IsActive to true, so saving cannot undo DeleteTrainingRecord.
            record.IsActive = stored == null || stored.IsActive;
            record.Save();
            return record;
        }

        /// <summary>
        /// A reference such as TR-20261214-4K7Q2Z.
        /// </summary>
        public string GenerateReferenceId()
        {
            // 24 letters and 8 digits, 32 characters, so six of them give 32^6, about 1.07 billion
            // suffixes per day of the local date.
            const string characters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            lock (_random)
            {
                return "TR-" + DateTime.Now.ToString("yyyyMMdd") + "-" + new string(Enumerable.Range(0, 6).Select(i => characters[_random.Next(characters.Length)]).ToArray());
            }
        }

        public DateTime? CalculateExpiryDate(DateTime? completed, ExpiryUnit? unit, int? value)
        {
            // A null unit gives null at once; otherwise the member name goes to the string
            // overload, so only names that also exist in DaoExpiryUnit give a date.
            return unit == null ? null : CalculateExpiryDate(completed, unit.Value.ToString(), value);
        }

        public DateTime? CalculateExpiryDate(DateTime? completed, DaoExpiryUnit? unit, int? value)
        {
            return unit == null ? null : CalculateExpiryDate(completed, unit.Value.ToString(), value);
        }

        /// <summary>
        /// The completion date plus value days, months or years. The unit is a name (Day, Month,
        /// Year) or its number (0, 1, 2). Null without a completion date, unit or positive value.
        /// </summary>
        public DateTime? CalculateExpiryDate(DateTime? completed, string unit, int? value)
        {
            DaoExpiryUnit parsed;
            // TryParse accepts any number as well as names (case ignored), so IsDefined is what
            // rejects numbers outside the enum, such as "7"; a zero or negative value also gives
            // null.
            if (completed == null || value == null || value <= 0 || !Enum.TryParse(unit, true, out parsed) || !Enum.IsDefined(typeof(DaoExpiryUnit), parsed))
            {
                return null;
            }
            switch (parsed)
            {
                case DaoExpiryUnit.Day:
                    return completed.Value.AddDays(value.Value);
                case DaoExpiryUnit.Month:
                    // AddMonths clamps to the month's last day: a completion on the 31st plus one
                    // month lands on the last day of a 30-day month.
                    return completed.Value.AddMonths(value.Value);
                // Covers Year and any other defined member; AddDays, AddMonths and AddYears throw
                // ArgumentOutOfRangeException past the largest DateTime.
                default:
                    return completed.Value.AddYears(value.Value);
            }
        }

        /// <summary>
        /// Archives the record (inactive), or with deactivateOnly false deletes it.
        /// </summary>
        public void DeleteTrainingRecord(EvidenceRecord record, bool deactivateOnly)
        {
            // Neither path removes links or files; DeleteAssociatedFilesAndLinks does that and
            // must be called separately.
            if (deactivateOnly)
            {
                record.IsActive = false;
                record.LastUpdated = DateTime.Now;
                record.Save();
            }
            else
            {
                record.Delete();
            }
        }

        public void DeleteAllTrainingRecordsForUser(Guid userId)
        {
            // Only active records are archived, so records already archived keep their LastUpdated
            // time.
            foreach (var record in EvidenceRecord.GetAll().Where(r => r.OwnerId == userId && r.IsActive))
            {
                DeleteTrainingRecord(record, true);
            }
        }

        public void DeleteAssociatedFilesAndLinks(EvidenceRecord record)
        {
            // Iterates a copy, so changes made by DeleteSupportingFile do not disturb the loop.
            foreach (Resource resource in record.Evidence.ToList())
            {
                DeleteSupportingFile(resource, record);
            }
            // Only the course and organisation links are removed; links under other names stay.
            foreach (var linkName in new[] { LinkNames.AccreditedTrainingCourse, LinkNames.LinkedOrganisation })
            {
                RelationshipLink.DeleteBySourceObjectAndLinkName(record, linkName);
            }
        }

        /// <summary>
        /// Takes the file off the record, and deletes it once nothing links to it. Returns the
        /// problem, or null when done.
        /// </summary>
        public Exception DeleteSupportingFile(Resource resource, EvidenceRecord record)
        {
            // Problems come back as a returned exception, not a throw, so callers must check the
            // result for null.
            if (resource == null || record == null)
            {
                return new ArgumentException("The supporting file or its training record was not found");
            }
            // Only this record's evidence links to this file are removed; a file attached to two
            // records survives the first call and is deleted on the second.
            var links = RelationshipLink.GetBySourceObjectAndLinkName(record, EvidenceRecord.EvidenceLinkName)
                .Where(link => link.TargetObjectId == resource.Id).ToList();
            links.ForEach(link => link.Delete());
            if (!RelationshipLink.GetByTargetObjectAndLinkName(resource, EvidenceRecord.EvidenceLinkName).Any())
            {
                resource.Delete();
            }
            return null;
        }

        public Course GetAssociatedTrainingCourse(EvidenceRecord record)
        {
            // A record without an Id returns null before any link query; of several course links
            // the first one wins.
            if (record == null || record.Id == null) return null;
            var link = RelationshipLink.GetBySourceObjectAndLinkName(record, LinkNames.AccreditedTrainingCourse).FirstOrDefault();
            return link != null ? Course.GetById(link.TargetObjectId) : null;
        }

        public void RelationshipLinkTrainingRecordWithTrainingCourse(EvidenceRecord record, Course course)
        {
            var links = RelationshipLink.GetBySourceObjectAndLinkName(record, LinkNames.AccreditedTrainingCourse);
            // Already linked to this course: nothing changes. Otherwise all other course links go
            // before the new one is made, leaving one course link; a null course throws.
            if (links.Any(link => link.TargetObjectId == course.Id)) return;
            links.ForEach(link => link.Delete());
            RelationshipLink.Create(record, LinkNames.AccreditedTrainingCourse, course);
        }

        public List<RelationshipLink> GetRecordToOrgLinks(EvidenceRecord record)
        {
            return RelationshipLink.GetBySourceObjectAndLinkName(record, LinkNames.LinkedOrganisation);
        }

        public void LinkRecordToOrg(EvidenceRecord record, Organisation organisation)
        {
            // No duplicate check, unlike course linking: linking the same organisation twice makes
            // two links.
            RelationshipLink.Create(record, LinkNames.LinkedOrganisation, organisation);
        }

        public Organisation GetSourceOrganisation(EvidenceRecord record)
        {
            if (record == null || record.Id == null) return null;
            // With several organisation links only the first is used.
            var link = GetRecordToOrgLinks(record).FirstOrDefault();
            return link != null ? Organisation.GetById(link.TargetObjectId) : null;
        }

        /// <summary>
        /// The source organisation's id and its parents' ids, up to and including the top level
        /// organisation.
        /// </summary>
        public List<Guid> GetSourceOrganisationParentOrgIds(Organisation source, Organisation topLevel)
        {
            var ids = new List<Guid>();
            var organisation = source;
            // Worked example: source A, parent B, top level C gives [A, B, C]; a null topLevel, or
            // one that is not an ancestor, walks up to the root; an organisation without an Id
            // ends the walk.
            while (organisation != null && organisation.Id != null)
            {
                ids.Add(organisation.Id.Value);
                if (topLevel != null && organisation.Id == topLevel.Id) break;
                organisation = organisation.Parent;
            }
            return ids;
        }

        public bool OrganisationIsInListOfOrgsIds(Organisation organisation, List<Guid> organisationIds)
        {
            // Any null argument or a null Id gives false rather than throwing.
            return organisation != null && organisation.Id != null && organisationIds != null && organisationIds.Contains(organisation.Id.Value);
        }
    }
}
