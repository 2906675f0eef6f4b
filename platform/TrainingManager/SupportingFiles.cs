/*
 * Attaches uploaded files to evidence records and sends them back: an upload becomes a Resource,
 * linked from the record under EvidenceRecord.EvidenceLinkName. Association, lookup and removal
 * all work on those links. IndividualContractorsStrategy decides contractor status from a business
 * role and finds a user's lead organisation through a HomeOrganisation link. A second namespace
 * holds an Entity Framework context whose CourseIntegrations rows mark courses as exposed, one row
 * per course when rows are added through the context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;
using SYNEMEX.PDL.InputOutput.DAO;
using SYNEMEX.PDL.InputOutput.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.TrainingManager.Domain.RelationshipLinkNames;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    /// <summary>
    /// A record's supporting files: resources linked from the record with 'Evidence'.
    /// </summary>
    public class SupportingFilesProvider : ISupportingFilesProvider
    {
        public IEvidenceManagerItem GetById(Guid id)
        {
            return Resource.GetById(id);
        }

        public IEvidenceManagerItem CreateSupportingFileForTrainingRecord(HttpPostedFileBase file, Guid creatorId, EvidenceRecord record, Guid? ownerId)
        {
            // The owner falls back to the creator when ownerId is null. Path.GetFileName keeps
            // only the last segment of the file name the client supplied.
            var resource = Resource.CreateIfNotExistsAndNameNotMatch(ownerId ?? creatorId, file.InputStream, Path.GetFileName(file.FileName));
            // With no record, the resource is created but left unattached.
            if (record != null)
            {
                AssociateItemWithTrainingRecord(resource, record);
            }
            return resource;
        }

        public IEnumerable<IEvidenceManagerItem> GetItemsAssociatedWithTrainingRecord(EvidenceRecord record)
        {
            // A record with a null id is queried as Guid.Empty.
            return Resource.GetLinkedFrom(record.Id.GetValueOrDefault(), EvidenceRecord.EvidenceLinkName);
        }

        public void AssociateItemWithTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record)
        {
            if (GetItemAssociationWithTrainingRecord(item, record) == null)
            {
                // The link target is the Resource reloaded by the item's id, so the stored target
                // type is Resource's, whatever concrete item was passed.
                RelationshipLink.Create(record, EvidenceRecord.EvidenceLinkName, (Resource)GetById(item.Id.GetValueOrDefault()));
            }
        }

        public void DissociateItemFromTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record)
        {
            var link = GetItemAssociationWithTrainingRecord(item, record);
            // Re-queries after each delete until no link remains, so duplicate associations are
            // all removed.
            while (link != null)
            {
                link.Delete();
                link = GetItemAssociationWithTrainingRecord(item, record);
            }
        }

        public RelationshipLink GetItemAssociationWithTrainingRecord(IEvidenceManagerItem item, EvidenceRecord record)
        {
            // item.Id is nullable, and a null id matches no link.
            return RelationshipLink.GetBySourceObjectAndLinkName(record, EvidenceRecord.EvidenceLinkName)
                .FirstOrDefault(link => link.TargetObjectId == item.Id);
        }

        /// <summary>
        /// Writes the file to the current response as an attachment, under its name without the
        /// DAO's time stamp.
        /// </summary>
        public void DownloadSupportingFileResource(Guid id)
        {
            var resource = Resource.GetById(id);
            // HttpContext.Current is null outside a request, so calling this there throws.
            var response = HttpContext.Current.Response;
            if (resource == null)
            {
                // A missing resource gets only a 404 status, with no body and no headers.
                response.StatusCode = 404;
                return;
            }
            byte[] content;
            // The whole file is buffered before the response is touched, so a read failure happens
            // before earlier output is cleared.
            using (var stream = resource.OpenContent())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                content = memory.ToArray();
            }
            // Clearing drops any buffered output so that only the file body is sent.
            response.Clear();
            // MimeMapping chooses the type from the file name's extension. The original name is
            // preferred and the stored FileName is the fallback, and the same choice names the
            // attachment below.
            response.ContentType = MimeMapping.GetMimeMapping(resource.OriginalFileName ?? resource.FileName);
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + (resource.OriginalFileName ?? resource.FileName) + "\"");
            response.BinaryWrite(content);
            response.Flush();
        }
    }

    /// <summary>
    /// Individual contractors: users with the business role Individual, led by the organisation
    /// that links to them with 'HomeOrganisation'.
    /// </summary>
    public class IndividualContractorsStrategy : IIndividualContractorsStrategy
    {
        public bool UserIsAnIndividualContractor(User user)
        {
            // A null user is not a contractor.
            return user != null && user.HasBusinessRole("Individual");
        }

        public bool UserIsAnIndividualContractor(Guid userId)
        {
            // When the id loads no user, the User overload returns false.
            return UserIsAnIndividualContractor(User.GetById(userId));
        }

        public Organisation GetLeadOrganisationForUser(Guid userId)
        {
            // The user is the target of a link whose source is the organisation. If there are
            // several, the oldest link's source wins.
            var link = RelationshipLink.GetByTargetIdAndLinkName(userId, LinkNames.HomeOrganisation).FirstOrDefault();
            return link != null ? Organisation.GetById(link.SourceObjectId) : null;
        }
    }
}

namespace SYNEMEX.PDL.TrainingManager.Dao
{
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.Entity;

    /// <summary>
    /// A course exposed to external systems (CourseIntegrations).
    /// </summary>
    [Table("CourseIntegrations")]
    public class CourseIntegration
    {
        public Guid Id { get; set; }
        public Guid CourseId { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    public class TrainingManagerContext : DbContext
    {
        public DbSet<CourseIntegration> CourseIntegrations { get; set; }

        public bool CourseIsExposed(Guid courseId)
        {
            // Entity Framework runs this Any as a query against the CourseIntegrations table.
            return CourseIntegrations.Any(integration => integration.CourseId == courseId);
        }

        public void CreateCourseIntegrationForCourse(Guid courseId)
        {
            // Checking first keeps a single row per course among rows added through this method.
            if (CourseIsExposed(courseId)) return;
            CourseIntegrations.Add(new CourseIntegration { CourseId = courseId, CreatedOn = DateTime.Now });
            SaveChanges();
        }

        public void DeleteCourseIntegrationForCourse(Guid courseId)
        {
            // Removes every row for the course, duplicates included. SaveChanges runs even when
            // there is nothing to remove.
            CourseIntegrations.RemoveRange(CourseIntegrations.Where(integration => integration.CourseId == courseId).ToList());
            SaveChanges();
        }
    }
}
