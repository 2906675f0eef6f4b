/*
 * Handles uploading, downloading, deleting and linking of supporting files for training records
 * through MVC actions. Upload and delete actions resolve the current user and call the helpers
 * PostSupportingFiles or DeleteSupportingFile. They then send the outcome back to the
 * TrainingRecords SupportingFiles page as a json route value, or write it straight to the
 * response. Linking actions look up both the file and the record, check that the caller is an
 * employer admin or the record's owner, and then ask SupportingFilesProvider to add or remove the
 * association. The Ajax variants wrap the boolean outcome in hand-built JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using SYNEMEX.Evidence.Domain;
using SYNEMEX.PDL.Users.Domain;
using SYNEMEX.PDL.EvidenceManager.Domain.Contracts;

namespace TrainingManager.Controllers.TrainingManager
{
    public class SupportingFilesController : BaseController
    {
        
        /// <summary>
        /// Redirect to the supporting files of the training record.
        /// </summary>
        public ActionResult Details(Guid evidenceId, Guid userId, string layout = "")
        {
            // Only forwards: the three parameters are renamed to the route values id, userGuid and
            // layoutString that the SupportingFiles action takes.
            return RedirectToAction("SupportingFiles", "TrainingRecords", new { id = evidenceId, userGuid = userId, layoutString = layout });
        }

        /// <summary>
        /// Upload supporting files for a training record
        /// </summary>
        /// <returns>Redirect to the supporting files of the training record</returns>
        [HttpPost]
        public ActionResult Create(FormCollection formCollection, IEnumerable<HttpPostedFileBase> fileSupportingFiles, Guid? ownerId = null, bool embedded = false ) 
        {
            String trainingRecordId = formCollection["trainingRecordId"];
            String userName = formCollection["userName"];
            String layout = formCollection["layout"];
            String result = string.Empty;

            //try to get the user id from the current user or generate a guid
            Guid currentUserId = Guid.NewGuid();
            // The Guid.NewGuid default stays when no user matches the login name, so the redirect
            // then carries a random userGuid that belongs to no user.
            User currentUser = SYNEMEX.PDL.Users.Domain.User.GetByUserName(User.Identity.Name);
            if (currentUser != null && currentUser.Id != null)
                currentUserId = currentUser.Id.Value;

            try
            {
                // ToList materializes the posted files once. The helper gets ownerId and the
                // resolved user id, and its returned text is passed on below.
                result = PostSupportingFiles(fileSupportingFiles.ToList(), trainingRecordId, ownerId, currentUserId);
            }
            catch (Exception ex)
            {
                // Any failure becomes JSON-shaped text with result false. JavaScriptStringEncode
                // escapes the message, so a quote in it, as in Bad "name", becomes \" and cannot
                // end the string literal early.
                result = "{\"result\" : false, \"resultText\" : \"" + HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}";
            }
            // The outcome travels as the json query value, so the SupportingFiles page can show it
            // after the redirect.
            return RedirectToAction("SupportingFiles", "TrainingRecords",   new { id = trainingRecordId, userGuid = currentUserId, layoutString = layout, json = result });
        }

        /// <summary>
        /// Upload supporting files for a training record without redirecting
        /// </summary>
        [HttpPost]
        public void CreateNoRedirect(FormCollection formCollection, IEnumerable<HttpPostedFileBase> fileSupportingFiles, bool embedded = false)
        {
            String recordId = formCollection["trainingRecordId"];
            String userName = formCollection["userName"];
            String layout = formCollection["layout"];
            String result = string.Empty;

            //try to get the user id from the current user or generate a guid
            Guid currentUserId = Guid.NewGuid();
            // Unlike Create, the user is looked up by the userName form field rather than the
            // signed-in identity, and the resolved id is not passed to the helper.
            User currentUser = SYNEMEX.PDL.Users.Domain.User.GetByUserName(userName);
            if (currentUser != null && currentUser.Id != null)
                currentUserId = currentUser.Id.Value;

            try
            {
                result = PostSupportingFiles(fileSupportingFiles.ToList(), recordId);
            }
            catch (Exception ex)
            {
                result = "{\"result\" : false, \"resultText\" : \"" + HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}";
            }
            // No view or redirect is returned: the raw result text is the whole response body, for
            // a caller that posts without leaving the page.
            Response.Write(result);
        }

        /// <summary>
        /// Download the resource of a supporting file
        /// </summary>
        public void DownloadSupportingFileResource(Guid supportingFileId)
        {
            SupportingFilesProvider.DownloadSupportingFileResource(supportingFileId);
        }
        /// <summary>
        /// Delete a supporting file from a training record
        /// </summary>
        /// <returns>Redirect to the supporting files of the training record</returns>
        [HttpPost]
        public ActionResult Delete(String command, String resourceId, String recordId, Guid userId, string lyt = "")
        {
            // Only the exact, case-sensitive command Yes deletes. Null or any other value skips
            // the deletion.
            if (command != null && command.Equals("Yes"))
            {
                try
                {
                    String result = DeleteSupportingFile(resourceId, recordId);
                    return RedirectToAction("SupportingFiles", "TrainingRecords", new { id = recordId, userGuid = userId, layoutString = lyt, json = result });
                }
                catch (Exception ex)
                {
                    return RedirectToAction("SupportingFiles", "TrainingRecords", new { id = recordId, userGuid = userId, layoutString = lyt, json = "{\"result\" : false, \"resultText\" : \"" + HttpUtility.JavaScriptStringEncode(ex.Message) + "\"}" });
                }
            }
            // A null ActionResult makes MVC send an empty response rather than a redirect.
            return null;
        }

        #region Private


        [HttpPost]
        [ValidateAntiForgeryToken]
        public bool LinkSupportingFile(Guid id, Guid trainingRecordId)
        {
            IEvidenceManagerItem supportingFile = SupportingFilesProvider.GetById(id);
            EvidenceRecord trainingRecord = EvidenceRecord.GetById(trainingRecordId);

            // Both lookups must succeed, and the caller must be in the BR_EmployerAdmin role or
            // own the record. The role is checked first, so an admin skips the current-user
            // lookup.
            if (supportingFile != null && trainingRecord != null && (User.IsInRole("BR_EmployerAdmin") || trainingRecord.OwnerId == GetCurrentLoggedInUser().Id))
            {
                SupportingFilesProvider.AssociateItemWithTrainingRecord(supportingFile, trainingRecord);
                return true;
            }
            else
            {
                return false;
            }

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public bool UnlinkSupportingFile(Guid id, Guid trainingRecordId)
        {
            IEvidenceManagerItem supportingFile = SupportingFilesProvider.GetById(id);
            EvidenceRecord trainingRecord = EvidenceRecord.GetById(trainingRecordId);

            // Uses the same access rule as LinkSupportingFile. False covers a missing file, a
            // missing record and a refused caller alike.
            if (supportingFile != null && trainingRecord != null && (User.IsInRole("BR_EmployerAdmin") || trainingRecord.OwnerId == GetCurrentLoggedInUser().Id))
            {
                SupportingFilesProvider.DissociateItemFromTrainingRecord(supportingFile, trainingRecord);
                return true;
            }
            else
            {
                return false;
            }

        }

        public bool IsLinked(Guid id, Guid trainingRecordId)
        {
            IEvidenceManagerItem supportingFile = SupportingFilesProvider.GetById(id);
            EvidenceRecord trainingRecord = EvidenceRecord.GetById(trainingRecordId);

            if (supportingFile != null && trainingRecord != null)
            {
                // Any non-null association counts as linked. Unlike the link actions, no role or
                // owner check is made.
                var result = SupportingFilesProvider.GetItemAssociationWithTrainingRecord(supportingFile, trainingRecord);

                if (result != null)
                    return true;
                else
                    return false;
            }
            else
            {
                return false;
            }

        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult LinkSupportingFileViaAjax(Guid supportingFileId, Guid trainingRecordId)
        {
            var result = LinkSupportingFile(supportingFileId, trainingRecordId);
            var jsonResult = "{";
            // Concatenating a bool gives True or False, so the text is {"result" : "True"}, with
            // the value as a quoted string rather than a JSON boolean.
            jsonResult += "\"result\" : \"" + result + "\"";
            jsonResult += "}";

            // Json is given a string, so the response is that text serialized once more as a JSON
            // string literal, and the client must parse the decoded string again to reach result.
            return Json(jsonResult, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UnlinkSupportingFileAction(Guid supportingFileId, Guid trainingRecordId, Guid userId, string lyt = "")
        {
            var result = UnlinkSupportingFile(supportingFileId, trainingRecordId);

            // When unlinking fails, null is returned, giving an empty response instead of going
            // back to the list.
            if (result)
            {
                return RedirectToAction("SupportingFiles", "TrainingRecords", new { id = trainingRecordId, userGuid = userId, layoutString = lyt });
            }

            return null;
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UnlinkSupportingFileViaAjax(Guid supportingFileId, Guid trainingRecordId)
        {
            var result = UnlinkSupportingFile(supportingFileId, trainingRecordId);
            var jsonResult = "{";
            jsonResult += "\"result\" : \"" + result + "\"";
            jsonResult += "}";

            return Json(jsonResult, JsonRequestBehavior.AllowGet);
        }

        public ActionResult IsLinkedToTrainingRecord(Guid supportingFileId, Guid trainingRecordId)
        {
            // Reports the IsLinked check in the same quoted True/False text format as the Ajax
            // link actions.
            var result = IsLinked(supportingFileId, trainingRecordId);
            var jsonResult = "{";
            jsonResult += "\"result\" : \"" + result + "\"";
            jsonResult += "}";

            return Json(jsonResult, JsonRequestBehavior.AllowGet);
        }

        #endregion
    }
}
