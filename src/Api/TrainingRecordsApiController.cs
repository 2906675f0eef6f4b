/*
 * Handles HTTP requests that create training evidence records for a user, and exposes PUT and
 * DELETE routes on the same path. A POST is checked for user identity, permission and required
 * fields. It is then turned into a TrainingRecordViewModel, filled in by several helper steps
 * (owner, reference, dates, organisation), and converted to an EvidenceRecord. That record is
 * saved through the resolved ITrainingRecordsProvider and linked to its organisation and course.
 * The helper steps share the view model, and later steps read fields that earlier ones set, so
 * their order in each task list matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Instrumentation;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Security;
using SYNEMEX.Courses.Domain;
using SYNEMEX.Database.DAO;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Organisations.Domain;
using SYNEMEX.PDL.TrainingManager.Domain;
using SYNEMEX.PDL.TrainingManager.Domain.RelationshipLinkNames;
using SYNEMEX.PDL.Users.Domain;

using LinkNames = SYNEMEX.PDL.TrainingManager.Domain.TrainingManagerEnums.RelationshipLinkNames;
using TrainingManager.Controllers;
using TrainingManager.ViewModels;

namespace TrainingManager.Api
{
  /// <summary>
  /// Every route requires an authenticated caller; role checks further down use the same identity.
  /// </summary>
  [Authorize]
  public class TrainingRecordsApiController : ApiController
  {
    /// <summary>
    /// Cached per controller instance by CurrentUser, so the user lookup runs at most once per
    /// request.
    /// </summary>
    private User _currentUser;

    private ITrainingRecordsProvider _trainingRecordsProvider;

    protected ITrainingRecordsProvider TrainingRecordsProvider
    {
      get
      {
        // Resolved from the IoC container on first use and then reused for the rest of the
        // request.
        if (_trainingRecordsProvider == null)
          _trainingRecordsProvider =
            SYNEMEX.Library.Domain.IoC.Resolve<ITrainingRecordsProvider>();
        return _trainingRecordsProvider;
      }
    }

    protected User CurrentUser
    {
      get
      {
        if (_currentUser == null)
        {
          // The authenticated identity name is treated as the username for the domain lookup.
          var username = User.Identity.Name;
          _currentUser = SYNEMEX.PDL.Users.Domain.User.GetByUserName(username);
        }

        return _currentUser;
      }
    }

    [HttpPost]
    [Route("api/trainingrecords")]
    public async Task<IHttpActionResult> CreateTrainingRecordAsync(
      TrainingRecordApiModel model)
    {
      // This check sits outside the try block, so its exception propagates instead of being
      // wrapped in a failure ResponseModel.
      if (model.UserId == Guid.Empty && string.IsNullOrEmpty(model.Username))
      {
        throw new ArgumentNullException("model",
          "must contain either the users userid or username");
      }

      try
      {
        // A non-empty UserId takes precedence; Username is only used when UserId is empty.
        var user = model.UserId != Guid.Empty
          ? SYNEMEX.PDL.Users.Domain.User.GetById(model.UserId)
          : SYNEMEX.PDL.Users.Domain.User.GetByUserName(model.Username);

        // When both identifiers are supplied and no user is found, the username message is
        // reported, because this check runs first.
        if (user == null && !string.IsNullOrEmpty(model.Username))
          throw new InstanceNotFoundException(
            "No user found with given username");

        if (user == null && Guid.Empty != model.UserId)
          throw new InstanceNotFoundException(
            "No user found with given userid");

        // Callers may always create records for themselves; creating them for anyone else needs
        // the BR_EmployerAdmin or BR_SystemAdmin role.
        if (!user.Id.Equals(CurrentUser.Id) &&
            !User.IsInRole("BR_EmployerAdmin") && !User.IsInRole("BR_SystemAdmin"))
          throw new UnauthorizedAccessException(
            "Not permitted to create training records for this user");

        // These fields are required even when a course is given, although the course later
        // replaces Name and Description.
        if (string.IsNullOrEmpty(model.Name) ||
            string.IsNullOrEmpty(model.Description) ||
            string.IsNullOrEmpty(model.DateCompleted))
        {
          ModelState.AddModelError("RequiredFields",
            "Please enter values for Name, Description and Completed Date");
          return BadRequest(ModelState);
        }

        var evidence = await CreateRecord(model, user);

        var response = new ResponseModel
        {
          Expired = evidence.ExpiryDate < DateTime.Now,
          Id = evidence.Id.GetValueOrDefault(),
          Name = evidence.Name,
          Result = true,
          ResultText = $"Successfully created training record {evidence.Name}",
          UserId = evidence.OwnerId
        };

        return Ok(response);
      }
      catch (Exception ex)
      {
        // Any failure after the identity check, including not-found and permission errors, is
        // reported as HTTP 200 with Result false and the exception message.
        return Ok(new ResponseModel
        {
          Result = false,
          ResultText = $"Error creating training record: {ex.Message}"
        });
      }
    }

    /// <summary>
    /// Builds a view model from the API model and runs the shared fill steps. An ExpiryDateOverride
    /// flag is set here whenever an override string is present; SetDateValues then parses that
    /// string.
    /// </summary>
    private async Task<EvidenceRecord> CreateRecord(
      TrainingRecordApiModel model, User user)
    {
      try
      {
        var recordViewModel = new TrainingRecordViewModel
        {
          Id = model.Id,
          Source = model.Provider,
          IsVerified = model.Verified,
          ExpiryDateOverride = !string.IsNullOrEmpty(model.OverrideExpiryDate),
          SelectedItemType = model.ItemType,
          Name = model.Name,
          Description = model.Description
        };

        var course = await SetupCourseViewModel(model.CourseId);

        var userId = user.Id ?? Guid.Empty;

        // None of these helpers awaits anything that is still pending, so each runs to completion
        // as its task is created, in list order. FillViewModel must come before SetOrganisation,
        // which reads the UserName and OwnerId it sets.
        var tasks = new List<Task>
        {
          FillViewModel(recordViewModel, userId, user, course),
          SetReference(recordViewModel),
          SetDateValues(recordViewModel, model.DateExpires,
            model.DateCompleted,
            model.OverrideExpiryDate, course),
          SetOrganisation(recordViewModel, user)
        };

        await Task.WhenAll(tasks);

        return await SaveTrainingRecord(recordViewModel, course);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Overload for callers that already hold a view model and a completed DateTime. It requires a
    /// course, because the expiry is computed from that course's period before the dates are set.
    /// </summary>
    public async Task<EvidenceRecord> CreateRecord(
      TrainingRecordViewModel trainingRecordModel, User user, Guid courseId,
      DateTime dateCompleted)
    {
      try
      {
        var course = await SetupCourseViewModel(courseId);

        var expiryDate = TrainingRecordsProvider.CalculateExpiryDate(
          dateCompleted, course.ExpiryPeriodUnit,
          course.ExpiryPeriodValue);

        var userId = user.Id ?? Guid.Empty;
        var tasks = new List<Task>
        {
          FillViewModel(trainingRecordModel, userId, user, course),
          SetReference(trainingRecordModel),
          SetDateValues(trainingRecordModel, expiryDate.ToString(),
            dateCompleted.ToString(CultureInfo.CurrentCulture),
            null, course),
          SetOrganisation(trainingRecordModel, user)
        };
        await Task.WhenAll(tasks);

        return await SaveTrainingRecord(trainingRecordModel, course);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Persists the record, then adds the organisation and course links and, for course records,
    /// calls BaseController.ArchiveCourses with the action "Add".
    /// </summary>
    private async Task<EvidenceRecord> SaveTrainingRecord(
      TrainingRecordViewModel viewModel, Course course)
    {
      try
      {
        // Converts the view model and applies the course's maximum-expiry cap before anything is
        // stored.
        EvidenceRecord evidenceModel =
          await SetEvidenceRecordValues(viewModel);
        evidenceModel = TrainingRecordsProvider.AddWithReturn(
          evidenceModel, viewModel.UserName);

        // Because the link helpers complete on creation, both links already exist when
        // ArchiveCourses runs.
        var tasks = new List<Task>
        {
          LinkToOrganisation(evidenceModel, viewModel.Organisation),
          LinkToCourse(evidenceModel, course)
        };

        //run the db operations
        if (course != null)
        {
          var baseController = new BaseController();
          baseController.ArchiveCourses(evidenceModel, course,
            viewModel.Organisation, viewModel.CreatedByUserId, "Add");
        }

        await Task.WhenAll(tasks);

        // A record without an id after AddWithReturn is treated as a failed save.
        if (!evidenceModel.Id.HasValue)
          throw new Exception("Evidence record was not created");

        return evidenceModel;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Adds a LinkedOrganisation link from the evidence to the organisation, unless the evidence
    /// already has any link of that name. Repeated calls therefore add no second link. A null
    /// argument makes it do nothing.
    /// </summary>
    private async Task LinkToOrganisation(EvidenceRecord evidence,
      Organisation organisation)
    {
      try
      {
        if (organisation == null || evidence == null)
          return;

        var organisationLink = RelationshipLink.GetBySourceObjectAndLinkName(
          evidence, LinkNames.LinkedOrganisation);

        if (organisationLink.Any() == false)
        {
          RelationshipLink.Create(evidence, LinkNames.LinkedOrganisation,
            organisation);
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Same pattern as LinkToOrganisation, using the AccreditedTrainingCourse link name.
    /// </summary>
    private async Task LinkToCourse(EvidenceRecord evidence,
      Course course)
    {
      try
      {
        if (course == null || evidence == null)
          return;

        var courseLink = RelationshipLink.GetBySourceObjectAndLinkName(
          evidence, LinkNames.AccreditedTrainingCourse);

        if (courseLink.Any() == false)
        {
          RelationshipLink.Create(evidence, LinkNames.AccreditedTrainingCourse,
            course);
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// An explicit override expiry date replaces the computed one. Either result is then capped by
    /// the course's maximum expiry, when the course row defines both MaxExpiryUnit and
    /// MaxExpiryValue.
    /// </summary>
    private async Task<EvidenceRecord> SetEvidenceRecordValues(
      TrainingRecordViewModel viewModel)
    {
      try
      {
        var expiryDate = viewModel.ExpiryDate;
        var expiryDateOverride = false;

        if (viewModel.OverrideExpiryDate != null &&
            !string.IsNullOrEmpty(viewModel.OverrideExpiryDate.ToString()))
        {
          expiryDate = viewModel.OverrideExpiryDate.Value;
          expiryDateOverride = true;
        }

        //need to check that dummy course has submitted expiry data and set correctly
        DateTime? validityDate = null;
        var validityOverride = false;
        if (viewModel.AccreditedTrainingCourse != null &&
            viewModel.AccreditedTrainingCourse.Id.HasValue)
        {
          using var context = new SYNEMEXContext();
          var dummyCourse = context.Courses.FirstOrDefault(
            a => a.CourseId == viewModel.AccreditedTrainingCourse.Id.Value);

          //load mandatory data
          if (dummyCourse != null && dummyCourse.MaxExpiryUnit != null &&
              dummyCourse.MaxExpiryValue != null)
          {
            // Example: if the maximum works out at 36 months after completion and the chosen
            // expiry is 60 months after, the expiry drops to the 36-month date. ValidityOverride
            // becomes true and ExpiryDateOverride is cleared. If the chosen expiry is earlier, it
            // stays, and only ValidityDate records the maximum.
            var maxExpiryDate =
              TrainingRecordsProvider.CalculateExpiryDate(
                viewModel.CompletedDate, dummyCourse.MaxExpiryUnit,
                dummyCourse.MaxExpiryValue);

            // is the current expiry date greater than max expiry date?
            if (expiryDate > maxExpiryDate)
            {
              expiryDateOverride = false;

              validityDate = maxExpiryDate;
              expiryDate = maxExpiryDate.Value;

              validityOverride = true;
            }
            else
            {
              validityDate = maxExpiryDate;
            }
          }
        }

        var evidenceRecord = new EvidenceRecord
        {
          Name = viewModel.Name,
          Description = viewModel.Description,
          OwnerId = viewModel.OwnerId,
          CreatedByUserId = viewModel.CreatedByUserId,
          CompletedDate = viewModel.CompletedDate,
          ExpiryDate = expiryDate,
          ExternalIdentifier = viewModel.ExternalIdentifier,
          IsAccredited = viewModel.IsAccredited,
          IsActive = viewModel.IsActive,
          IsVerified = viewModel.IsVerified,
          RecordCreatedDate = viewModel.RecordCreatedDate ?? DateTime.Now,
          RecordType = viewModel.SelectedItemType,
          Source = viewModel.Source,
          LastUpdated = DateTime.Now,
          ExpiryDateOverride = expiryDateOverride,
          ValidityDate = validityDate,
          ValidityOverride = validityOverride,
          Id = (viewModel.Id == null || viewModel.Id == Guid.Empty)
            ? null
            : viewModel.Id
        };

        // This replaces the value set in the initializer. A record is verified only when someone
        // other than the owner creates it and either the caller marked it verified or holds an
        // admin role. A self-created record is therefore never verified, even for an admin.
        evidenceRecord.IsVerified = viewModel.OwnerId != viewModel.CreatedByUserId &&
                       (viewModel.IsVerified ||
                        User.IsInRole("BR_EmployerAdmin") ||
                        User.IsInRole("BR_SystemAdmin"));

        return evidenceRecord;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    private async Task SetReference(TrainingRecordViewModel model)
    {
      try
      {
        // Each new record gets a fresh external identifier from the provider; any identifier
        // already on the model is overwritten.
        model.ExternalIdentifier =
          TrainingRecordsProvider.GenerateReferenceId();
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Sets CompletedDate and either an override expiry or a computed expiry. An unparsable
    /// completed date or override date raises FormatException, which CreateTrainingRecordAsync
    /// reports as a failure result.
    /// </summary>
    private async Task SetDateValues(TrainingRecordViewModel model,
      string dateExpiry, string dateCompleted, string dateExpiryOverride,
      TrainingCourseViewModel course)
    {
      try
      {
        if (!DateTime.TryParse(dateCompleted, out var compDate))
          throw new FormatException("Please enter a valid completed date");
        model.CompletedDate = compDate;

        //if they have submitted a dateExpiry then it must be an override
        if (!string.IsNullOrEmpty(dateExpiryOverride))
        {
          if (!DateTime.TryParse(dateExpiryOverride, out var expDate))
            throw new FormatException("Please enter a valid override expiry date");
          model.OverrideExpiryDate = expDate;
          model.ExpiryDateOverride = true;
        }
        else
        {
          DateTime? expDate;

          // if they are using an accredited course then use the course expiry date where possible
          if (course != null && course.Id != null)
          {
            model.Name = course.Name;
            model.Description = course.Description;

            //this was taking the course title, but if the description is set we should use that (as in a custom course)
            if (string.IsNullOrEmpty(model.Description))
            {
              model.Description = course.Name;
            }

            expDate = TrainingRecordsProvider.CalculateExpiryDate(compDate,
              course.ExpiryPeriodUnit,
              course.ExpiryPeriodValue);
          }
            // otherwise use the date provided
          else
          {
            // A failed parse leaves DateTime.MinValue, which is mapped to null. An empty or
            // invalid expiry therefore means the record has no expiry.
            DateTime.TryParse(dateExpiry, out var tempDate);
            if (tempDate == DateTime.MinValue)
              expDate = null;
            else
              expDate = tempDate;
          }

          model.ExpiryDate = expDate;
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// Copies owner and username from the target user. CreatedByUserId comes from the caller, so
    /// owner and creator differ when an admin records training for someone else, which feeds the
    /// IsVerified rule.
    /// </summary>
    private async Task FillViewModel(TrainingRecordViewModel model,
      Guid ownerId, User user, TrainingCourseViewModel course)
    {
      try
      {
        model.OwnerId = ownerId;
        model.UserName = user.UserName;

        if (course != null)
        {
          model.Name = course.Name;
          model.Description = string.IsNullOrEmpty(course.Description)
            ? course.Name
            : course.Description;
        }

        model.CreatedByUserId = CurrentUser.Id.GetValueOrDefault();
        model.AccreditedTrainingCourse = course;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    private async Task SetOrganisation(TrainingRecordViewModel model,
      User user)
    {
      try
      {
        //if they are an individual, set the org as the lead org for the user
        var isIndividual = Roles.IsUserInRole(model.UserName, "BR_Individual");
        if (isIndividual)
          model.Organisation = await GetLeadOrganisationForUser(user);
        else
          model.Organisation =
            Organisation.GetFirstOrganisationForUser(model.OwnerId);
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    public async Task<Organisation> GetLeadOrganisationForUser(User user)
    {
      Organisation organisation = null;

      // The home organisation link points from the organisation to the user, so the user is looked
      // up as the target and the organisation is read from the link's source id.
      var organisationLink = RelationshipLink
        .GetByTargetObjectAndLinkName(user,
          SYNEMEX.PDL.TrainingManager.Domain.RelationshipLinkNames.LinkNames.HomeOrganisation)
        .FirstOrDefault();

      if (organisationLink != null)
      {
        organisation = Organisation.GetById(organisationLink.SourceObjectId);
      }

      return organisation;
    }

    /// <summary>
    /// Returns null for an empty id or an unknown course, which callers treat as a record without a
    /// course. Otherwise it merges the domain course (title, description, expiry period) with the
    /// max-expiry columns from the database row.
    /// </summary>
    protected async Task<TrainingCourseViewModel> SetupCourseViewModel(
      Guid courseId)
    {
      try
      {
        if (courseId == Guid.Empty) return null;

        var course = Course.GetById(courseId);

        if (course == null) return null;

        using var context = new SYNEMEXContext();
        var courseData =
          context.Courses.FirstOrDefault(a => a.CourseId == courseId);

        var viewModel = new TrainingCourseViewModel
        {
          Id = course.Id,
          Name = course.Title,
          Description = course.Description,
          ExpiryPeriodUnit = course.ExpiryPeriodUnit,
          ExpiryPeriodValue = course.ExpiryPeriodValue
        };

        if (courseData != null)
        {
          // The nullable value is stored as text; a null value becomes an empty string.
          viewModel.MaxExpiryValue = courseData.MaxExpiryValue.ToString();
          viewModel.MaxExpiryUnit = courseData.MaxExpiryUnit;
        }

        return viewModel;
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }


    /// <summary>
    /// Answers 200 with no body; the handler reads no input and changes nothing.
    /// </summary>
    [Route("api/trainingrecords")]
    [HttpPut]
    public async Task<IHttpActionResult> EditTrainingRecordAsync()
    {
      try
      {
        return Ok();
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }

    /// <summary>
    /// Answers 200 with no body; the handler reads no input and deletes nothing.
    /// </summary>
    [HttpDelete]
    [Route("api/trainingrecords")]
    public async Task<IHttpActionResult> DeleteTrainingRecordAsync()
    {
      try
      {
        return Ok();
      }
      catch (Exception ex)
      {
        return InternalServerError(ex);
      }
    }
  }
}
