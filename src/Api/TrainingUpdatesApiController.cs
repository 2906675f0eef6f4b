/*
 * Two GET routes both call UpdateRecords: the plain one recomputes expiry dates from the course's
 * expiry period, the Max one sets validity dates and caps expiry dates at the course's maximum.
 * The optional literal segment ManualOverride makes either skip records whose expiry date was
 * overridden. Records are found through the course's course links back to their records and then
 * kept only if active and linked to the organisation; only records whose expiry fields change are
 * saved, and a text answer reports the count. The provider is resolved from IoC on first use.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;

using LinkNames = SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums.RelationshipLinkNames;

namespace TrainingManager.Api
{
  /// <summary>
  /// Recalculates the expiry dates of a course's training records in one organisation after the
  /// course's expiry period changes; TrainingCoursesAdminController.Edit calls it at SystemUrl.
  /// </summary>
  public class TrainingUpdatesApiController : ApiController
  {
    private ITrainingRecordsProvider _trainingRecordsProvider;

    /// <summary>
    /// Resolved once per controller instance and reused for every record in the loop.
    /// </summary>
    protected ITrainingRecordsProvider TrainingRecordsProvider
    {
      get
      {
        if (_trainingRecordsProvider == null)
          _trainingRecordsProvider =
            SYNEMEX.Library.Domain.IoC.Resolve<ITrainingRecordsProvider>();
        return _trainingRecordsProvider;
      }
    }

    [HttpGet]
    [Route("api/trainingupdates/{organisationId:guid}/updateexpirydatesbycourse/{courseId:guid}")]
    [Route("api/trainingupdates/{organisationId:guid}/updateexpirydatesbycourse/{courseId:guid}/{manualOverride:regex(^ManualOverride$)}")]
    public async Task<IHttpActionResult> UpdateExpiryDatesByCourseAsync(
      Guid organisationId, Guid courseId, string manualOverride = null)
    {
      // The regex constraint lets only the literal ManualOverride fill this segment, so a non-null
      // value always means skip overridden records.
      return UpdateRecords(organisationId, courseId, manualOverride != null, false);
    }

    [HttpGet]
    [Route("api/trainingupdates/Max/{organisationId:guid}/updateexpirydatesbycourse/{courseId:guid}")]
    [Route("api/trainingupdates/Max/{organisationId:guid}/updateexpirydatesbycourse/{courseId:guid}/{manualOverride:regex(^ManualOverride$)}")]
    public async Task<IHttpActionResult> UpdateMaxExpiryDatesByCourseAsync(
      Guid organisationId, Guid courseId, string manualOverride = null)
    {
      return UpdateRecords(organisationId, courseId, manualOverride != null, true);
    }

    /// <summary>
    /// For the course's active records linked to the organisation: the expiry date from the
    /// completion date and the course's expiry period (no longer cut to the validity date), or with
    /// max the current expiry date capped at the course's maximum expiry (the validity date).
    /// Overridden expiry dates stay when excludeOverride is set.
    /// </summary>
    private IHttpActionResult UpdateRecords(Guid organisationId, Guid courseId,
      bool excludeOverride, bool max)
    {
      try
      {
        var course = Course.GetById(courseId);
        // A missing course answers 200 with a message, not 404, so callers must read the text.
        if (course == null)
          return Ok($"No course found with id {courseId}");

        // Holds the maximum expiry settings, which Course does not supply here; when no row
        // matches, the Max route skips every record.
        var courseData = new SYNEMEXContext().Courses
          .FirstOrDefault(a => a.CourseId == courseId);

        // Each link loads its record and then that record's organisation links, so the query count
        // grows with the number of records on the course.
        var records = RelationshipLink
          .GetByTargetObjectAndLinkName(course, LinkNames.AccreditedTrainingCourse)
          .Select(link => EvidenceRecord.GetById(link.SourceObjectId))
          .Where(record => record != null && record.IsActive &&
                           RelationshipLink.GetBySourceObjectAndLinkName(record, LinkNames.LinkedOrganisation)
                             .Any(link => link.TargetObjectId == organisationId))
          .Where(record => !(excludeOverride && record.ExpiryDateOverride))
          .ToList();

        var updated = 0;
        foreach (var record in records)
        {
          var expiryDate = record.ExpiryDate;
          var validityDate = record.ValidityDate;
          var validityOverride = record.ValidityOverride;
          var expiryDateOverride = record.ExpiryDateOverride;

          if (max)
          {
            // Without a maximum unit and value nothing can be capped, so the record is left
            // untouched.
            if (courseData == null || courseData.MaxExpiryUnit == null || courseData.MaxExpiryValue == null)
              continue;

            // Null when the record has no completion date; then the validity date is cleared and,
            // as a comparison with null is false, the expiry date is kept.
            var maxExpiryDate = TrainingRecordsProvider.CalculateExpiryDate(
              record.CompletedDate, courseData.MaxExpiryUnit, courseData.MaxExpiryValue);
            validityDate = maxExpiryDate;
            validityOverride = false;
            // Example: a maximum of 2 Year, expiry 3 years after completion: validity and expiry
            // both become completion plus 2 years, with ValidityOverride true; an expiry within
            // the maximum keeps its date with ValidityOverride false.
            if (expiryDate > maxExpiryDate)
            {
              expiryDate = maxExpiryDate;
              expiryDateOverride = false;
              validityOverride = true;
            }
          }
          else
          {
            // The validity date is left as stored; a missing completion date or a non-positive
            // period gives null, which clears the expiry date.
            expiryDate = TrainingRecordsProvider.CalculateExpiryDate(
              record.CompletedDate, course.ExpiryPeriodUnit, course.ExpiryPeriodValue);
            expiryDateOverride = false;
            validityOverride = false;
          }

          // Unchanged records are skipped, so their LastUpdated stays and they are not counted.
          if (expiryDate == record.ExpiryDate && validityDate == record.ValidityDate &&
              validityOverride == record.ValidityOverride && expiryDateOverride == record.ExpiryDateOverride)
            continue;

          record.ExpiryDate = expiryDate;
          record.ValidityDate = validityDate;
          record.ValidityOverride = validityOverride;
          record.ExpiryDateOverride = expiryDateOverride;
          record.LastUpdated = DateTime.Now;
          record.Save();
          updated++;
        }

        return Ok($"{updated} of {records.Count} training records of the course {course.Title} had their expiry dates updated");
      }
      catch (Exception ex)
      {
        // Any failure, including one part-way through the loop, answers 500; records already saved
        // stay saved.
        return InternalServerError(ex);
      }
    }
  }
}
