/*
 * Finds training course categories as the children of one system category, whose name comes from
 * the enum-to-name dictionary, and offers lookups and select lists over them. Each member starts
 * with GetTrainingCourseCategories, so every call runs the category queries again and nothing is
 * cached. The single-item lookups return null when no category matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Categories.Domain;
using WebPagesSelectListItem = System.Web.WebPages.Html.SelectListItem;

namespace SYNEMEX.PDL.TrainingManager.Domain
{
    /// <summary>
    /// The training course categories: those under the system category named for TrainingCategory.
    /// Every list is built afresh on each call.
    /// </summary>
    public class CategoriesForNsan : ITrainingCategoriesProvider
    {
        /// <summary>
        /// Pairs of enum members map to the same display name, so either member gives the same
        /// category name. This class reads only the TrainingCategory entry, and looking up a member
        /// missing from the dictionary throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<TrainingManagerEnums.CategoryNames, string> DictionaryCategoryNames = new Dictionary<TrainingManagerEnums.CategoryNames, string>
        {
            { TrainingManagerEnums.CategoryNames.TrainingCategory, "Training Course Categories" },
            { TrainingManagerEnums.CategoryNames.Nsaa, "National Governing Body (NGB) Approved Course" },
            { TrainingManagerEnums.CategoryNames.National_Governing_Body_NGB_Approved_Course, "National Governing Body (NGB) Approved Course" },
            { TrainingManagerEnums.CategoryNames.Nsaq, "Professional Registration / Qualification Course" },
            { TrainingManagerEnums.CategoryNames.Professional_Registration_Qualification_Course, "Professional Registration / Qualification Course" },
            { TrainingManagerEnums.CategoryNames.Other, "Other Course" },
            { TrainingManagerEnums.CategoryNames.Other_Course, "Other Course" }
        };

        public List<Category> GetTrainingCourseCategories()
        {
            return Category.GetByParentCategory(SystemCategory.GetByName(DictionaryCategoryNames[TrainingManagerEnums.CategoryNames.TrainingCategory]));
        }

        public Category GetCategory(string name)
        {
            // Matches the name ignoring case and returns the first match in the order the
            // categories are returned, or null if none matches.
            return GetTrainingCourseCategories().FirstOrDefault(category => string.Equals(category.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public Category GetCategory(Guid id)
        {
            return GetTrainingCourseCategories().FirstOrDefault(category => category.Id == id);
        }

        public Category GetCategoryByShortCode(string shortCode)
        {
            // CoursesProvider looks up its master lists through this with the short codes
            // "Accredited" and "Qualification", again ignoring case.
            return GetTrainingCourseCategories().FirstOrDefault(category => string.Equals(category.ShortCode, shortCode, StringComparison.OrdinalIgnoreCase));
        }

        public List<WebPagesSelectListItem> GetTrainingCourseCategoriesAsSelectList()
        {
            // The option value is the category id as a string. The next two lists use the short
            // code instead, so posted values differ by list.
            return GetTrainingCourseCategories().Select(category => new WebPagesSelectListItem { Text = category.Name, Value = category.Id.ToString() }).ToList();
        }

        public List<WebPagesSelectListItem> GetTrainingCourseCategoriesAsSelectListWithShortnames()
        {
            return GetTrainingCourseCategories().Select(category => new WebPagesSelectListItem { Text = category.Name, Value = category.ShortCode }).ToList();
        }

        public List<WebPagesSelectListItem> GetCategoryTypesSelectListAsShortNames()
        {
            // Both the text and the value are the short code, so the category name does not appear
            // in this list.
            return GetTrainingCourseCategories().Select(category => new WebPagesSelectListItem { Text = category.ShortCode, Value = category.ShortCode }).ToList();
        }
    }
}
