/*
 * Collects validation failures as two parallel lists, where the error at index i belongs to the
 * member-name list at index i. ValidateViewModel runs the data-annotation validator over every
 * property of a view model and returns null when the model is valid. The two-argument overload
 * passes that possibly-null result into ValidateDates, which creates an instance only when a date
 * string fails to parse. ErrorToMemberDictionary then turns the two lists into a lookup from each
 * member's name to its first error message, built on first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Web;
using TrainingManager.ViewModels;

namespace TrainingManager.Validation
{
    public class ValidationResultObject
    {
        public List<string> Errors { get; set; }
        /// <summary>
        /// Each entry holds the member names for the error at the same index in Errors.
        /// MapErrorToMember reads this list by error position, so every method that adds an error
        /// also adds exactly one entry here.
        /// </summary>
        public List<List<string>> MemberNames { get; set; }

        Dictionary<string, string> _errorToMemberDictionary;
        public Dictionary<string, string> ErrorToMemberDictionary
        {
            get
            {
                // The dictionary is built once, on the first read where Errors has items, so
                // errors added later are not reflected. With no errors the property returns null
                // rather than an empty dictionary.
                if (_errorToMemberDictionary == null && Errors != null && Errors.Any())
                {
                    _errorToMemberDictionary = MapErrorToMember(this);
                }
                return _errorToMemberDictionary;
            }
        }

        /// <summary>
        /// Each key is the member name to report and each value is the raw date text. Every value
        /// that DateTime.TryParse rejects under the current culture adds the same message and a
        /// one-name member list. The method returns the passed object, or a new one if it was null
        /// and a date failed, or null if it was null and every date parsed.
        /// </summary>
        public ValidationResultObject ValidateDates(ValidationResultObject validatedViewModel, Dictionary<string, string> dictDateStrings)
        {
            foreach (var dateString in dictDateStrings)
            {
                DateTime result;
                if (!DateTime.TryParse(dateString.Value, out result))
                {
                    if (validatedViewModel == null)
                    {
                        validatedViewModel = new ValidationResultObject();
                    }

                    //Add error
                    if (validatedViewModel.Errors == null)
                    {
                        validatedViewModel.Errors = new List<string>();
                    }
                    validatedViewModel.Errors.Add("* Please enter a valid date in the format dd/mm/yyyy");

                    //Add member
                    if (validatedViewModel.MemberNames == null)
                    {
                        validatedViewModel.MemberNames = new List<List<string>>() { new List<string>() { dateString.Key } };
                    }
                    else
                    {
                        validatedViewModel.MemberNames.Add(new List<string>() { dateString.Key });
                    }
                }
            }

            return validatedViewModel;
        }

        public ValidationResultObject ValidateViewModel(IAbstractResultsViewModel abstractViewModel, Dictionary<string, string> dictDateStrings)
        {
            // This is null when the model passes all annotations; ValidateDates accepts that and
            // creates an object only if a date fails.
            var model = ValidateViewModel(abstractViewModel);

            model = ValidateDates(model, dictDateStrings);

            return model;
        }

        public ValidationResultObject ValidateViewModel(IAbstractResultsViewModel abstractViewModel)
        {
            var context = new ValidationContext(abstractViewModel, serviceProvider: null, items: null);
            var results = new List<System.ComponentModel.DataAnnotations.ValidationResult>();

            // Passing true checks every validation attribute on each property, not only Required.
            var isModelStateValid = Validator.TryValidateObject(abstractViewModel, context, results, true);

            if (!isModelStateValid)
            {
                var formattedResult = new ValidationResultObject
                {
                    Errors = new List<string>(),
                    MemberNames = new List<List<string>>()
                };
                foreach (System.ComponentModel.DataAnnotations.ValidationResult validationResult in results)
                {
                    // A result can name no members; its empty list is still added so that indexes
                    // stay aligned with Errors.
                    formattedResult.MemberNames.Add(validationResult.MemberNames.ToList());
                    formattedResult.Errors.Add(validationResult.ErrorMessage);
                }

                return formattedResult;
            }

            // Callers take null, not an empty object, to mean the model is valid.
            return null;
        }

        //1:1 mapping, Code can only really handle 1
        public Dictionary<string, string> MapErrorToMember(ValidationResultObject validationResultObject)
        {
            // Only the first member name of each error is used, and when two errors name the same
            // member the earlier error wins; errors with an empty name list are skipped. Example:
            // Errors [a, b, c] with MemberNames [[Name], [], [Name, Date]] gives {Name: a}.
            var validationErrorDictionary = new Dictionary<string, string>();

            var errorCount = 0;
            foreach (var error in validationResultObject.Errors)
            {
                var memberName = string.Empty;

                // When MemberNames is null or empty, no errors are mapped and the result is an
                // empty dictionary.
                if (validationResultObject.MemberNames != null && validationResultObject.MemberNames.Any())
                {
                    // MemberNames must have at least as many entries as Errors, or this index goes
                    // out of range.
                    var validationResultList = validationResultObject.MemberNames[errorCount];

                    if (validationResultList.Any())
                    {
                        memberName = validationResultList[0];
                        if (!validationErrorDictionary.ContainsKey(memberName))
                        {
                            validationErrorDictionary.Add(memberName, error);
                        }
                    }

                }

                errorCount++;
            }
            return validationErrorDictionary;
        }
    }
}
