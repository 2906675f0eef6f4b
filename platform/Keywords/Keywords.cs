/*
 * Keeps keywords and their links to tagged objects, and reads or rewrites a course's keyword set.
 * CourseKeywordsProvider reads the links for the course's Id and returns the matching keywords
 * sorted by text. Save parses a comma list, creates unknown keywords, and refuses protected ones
 * unless adding is allowed, recording a message in Errors for each refusal. It then makes the
 * course's links match the wanted set, removing and adding links in one KeywordsContext with one
 * SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Linq;
using SYNEMEX.Courses.Domain;
using SYNEMEX.PDL.Keywords.Dao;

namespace SYNEMEX.PDL.Keywords.Domain
{
    /// <summary>
    /// A keyword that courses can be tagged with. Protected ones are for administrators only;
    /// Master ones are shown on the keyword wheel.
    /// </summary>
    [Table("Keywords")]
    public class Keywords
    {
        public Guid Id { get; set; }
        public string Keyword { get; set; }
        public bool Protected { get; set; }
        public bool Master { get; set; }
        public bool Addable { get; set; }
        public Guid? OrganisationId { get; set; }
        public DateTime? CreatedOn { get; set; }
    }

    /// <summary>
    /// A keyword's link to a tagged object.
    /// </summary>
    [Table("KeyWordLinkObject")]
    public class KeyWordLinkObject
    {
        public Guid Id { get; set; }
        public Guid KeyWordId { get; set; }
        public Guid ObjectId { get; set; }
    }

    /// <summary>
    /// Reads and saves a course's keywords from a comma list. A keyword not yet known is created;
    /// a protected keyword is only linked when adding is allowed, else it is reported in Errors.
    /// </summary>
    public class CourseKeywordsProvider
    {
        private readonly Course _course;
        private readonly string _keywords;
        /// <summary>
        /// Also marks newly created keywords as Addable, and lets protected keywords be linked.
        /// </summary>
        private readonly bool _setAddable;
        /// <summary>
        /// Guid.Empty leaves new keywords with no organisation.
        /// </summary>
        private readonly Guid _trainingProviderId;

        /// <summary>
        /// Filled by Save and not cleared, so a second Save adds to the earlier messages.
        /// </summary>
        public List<string> Errors { get; private set; }

        /// <summary>
        /// Meant for reading: with no keyword list, Save would remove all of the course's links.
        /// </summary>
        public CourseKeywordsProvider(Course course) : this(course, null, false, Guid.Empty)
        {
        }

        public CourseKeywordsProvider(Course course, string keywords, bool setAddable, Guid trainingProviderId)
        {
            _course = course;
            _keywords = keywords;
            _setAddable = setAddable;
            _trainingProviderId = trainingProviderId;
            Errors = new List<string>();
        }

        public List<Keywords> Keywords
        {
            get
            {
                // A course without an Id reads the links stored under Guid.Empty.
                var courseId = _course.Id.GetValueOrDefault();
                using (var ctx = new KeywordsContext())
                {
                    // Two queries: the linked keyword ids are loaded first, then used in a
                    // Contains filter.
                    var ids = ctx.KeyWordLinkObject.Where(link => link.ObjectId == courseId).Select(link => link.KeyWordId).ToList();
                    return ctx.Keywords.Where(keyword => ids.Contains(keyword.Id)).OrderBy(keyword => keyword.Keyword).ToList();
                }
            }
        }

        public void Save()
        {
            var courseId = _course.Id.GetValueOrDefault();
            // For example, " a, B ,,b" gives a and B: parts are trimmed, empty parts are dropped,
            // and among case-insensitive duplicates the first spelling is kept.
            var names = (_keywords ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            using (var ctx = new KeywordsContext())
            {
                var wanted = new List<Guid>();
                foreach (var name in names)
                {
                    // The lookup ignores case, so "sql" reuses an existing "SQL" keyword and keeps
                    // its stored spelling.
                    var keyword = ctx.Keywords.FirstOrDefault(k => string.Equals(k.Keyword, name, StringComparison.OrdinalIgnoreCase));
                    if (keyword == null)
                    {
                        // The new keyword is only added to the context here, and it is written
                        // with the links by the SaveChanges below. New keywords are not marked
                        // Protected.
                        keyword = ctx.Keywords.Add(new Keywords
                        {
                            Id = Guid.NewGuid(),
                            Keyword = name,
                            Addable = _setAddable,
                            OrganisationId = _trainingProviderId == Guid.Empty ? (Guid?)null : _trainingProviderId,
                            CreatedOn = DateTime.Now
                        });
                    }
                    else if (keyword.Protected && !_setAddable)
                    {
                        // The keyword is skipped. Any existing link to it is then removed below,
                        // because it is not in wanted.
                        Errors.Add(string.Format("The keyword '{0}' is for administrators only and was not added", name));
                        continue;
                    }
                    wanted.Add(keyword.Id);
                }

                // Removing unwanted links and adding missing ones leaves exactly the wanted set.
                // For example, links {A, B} with wanted {B, C} removes A and adds C.
                var links = ctx.KeyWordLinkObject.Where(link => link.ObjectId == courseId).ToList();
                ctx.KeyWordLinkObject.RemoveRange(links.Where(link => !wanted.Contains(link.KeyWordId)).ToList());
                foreach (var id in wanted.Where(id => links.All(link => link.KeyWordId != id)))
                {
                    ctx.KeyWordLinkObject.Add(new KeyWordLinkObject { Id = Guid.NewGuid(), KeyWordId = id, ObjectId = courseId });
                }
                // A single save writes the new keywords, the removed links and the added links.
                ctx.SaveChanges();
            }
        }
    }
}

namespace SYNEMEX.PDL.Keywords.Dao
{
    using SYNEMEX.PDL.Keywords.Domain;

    public class KeywordsContext : DbContext
    {
        public DbSet<Keywords> Keywords { get; set; }
        public DbSet<KeyWordLinkObject> KeyWordLinkObject { get; set; }

        /// <summary>
        /// Gives null when no keyword has that id.
        /// </summary>
        public Keywords GetKeywordsById(Guid id)
        {
            return Keywords.FirstOrDefault(keyword => keyword.Id == id);
        }

        /// <summary>
        /// Removes the keyword and saves every pending change of this context.
        /// </summary>
        public void DeleteKeyword(Keywords keyword)
        {
            // Links in KeyWordLinkObject that point to this keyword are not removed by this
            // method.
            Keywords.Remove(keyword);
            SaveChanges();
        }
    }
}
