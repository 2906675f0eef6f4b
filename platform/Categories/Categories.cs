/*
 * Category maps ct_category rows and offers static lookups through Store, which loads every
 * category and filters them in memory. SystemCategory finds a top-level category by name, ignoring
 * case. GetByParentCategory then lists that category's children by SortOrder and then Name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;

namespace SYNEMEX.Categories.Domain
{
    /// <summary>
    /// A category (ct_category); categories hang under a system category by parentCategoryId.
    /// </summary>
    [Table("ct_category")]
    public class Category : ISynemexIdentifiable
    {
        [Key, Column("categoryId")]
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string ShortCode { get; set; }
        public Guid? ParentCategoryId { get; set; }
        public bool IsSystemCategory { get; set; }
        public int SortOrder { get; set; }

        public static Category GetById(Guid id)
        {
            // Gives null when no category has that id, because Store.First uses FirstOrDefault.
            return Store.First<Category>(c => c.Id == id);
        }

        public static List<Category> GetByParentCategory(Category parent)
        {
            // A null parent, such as a failed GetByName lookup, yields an empty list instead of an
            // exception.
            if (parent == null) return new List<Category>();
            // Ties in SortOrder fall back to Name. For example, two children with SortOrder 1
            // named B and A come out as A, then B.
            return Store.Where<Category>(c => c.ParentCategoryId == parent.Id).OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
        }
    }

    /// <summary>
    /// A top-level category that groups the categories of one kind.
    /// </summary>
    public class SystemCategory
    {
        public static Category GetByName(string name)
        {
            // Only system categories match, and the first match wins if two share a name.
            return Store.First<Category>(c => c.IsSystemCategory && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
