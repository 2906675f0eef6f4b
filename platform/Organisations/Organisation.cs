/*
 * Models an organisation tree held entirely in RelationshipLinks: a child is the source of a
 * 'Parent' link to its parent. An organisation is the source of 'UserGroup' links to its groups,
 * and each group links on to its users with 'User'. Parent, Children and the static lookups query
 * the links afresh on every call and load organisations by id, so walking the tree costs queries
 * at each node. RecursivelyIndentChildrenByHierarchy flattens a subtree into display copies, and
 * GetUsers reuses it to find the organisations whose groups it reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;
using SYNEMEX.PDL.Users.Domain;

namespace SYNEMEX.PDL.Organisations.Domain
{
    /// <summary>
    /// An organisation (tbl_organisations). A child links to its parent with 'Parent'; its user
    /// groups hang off it with 'UserGroup'.
    /// </summary>
    [Table("tbl_organisations")]
    public class Organisation : ISynemexIdentifiable
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public DateTime? Terminated { get; set; }

        public Organisation Parent
        {
            get
            {
                if (Id == null) return null;
                // If several 'Parent' links exist, the oldest one decides the parent.
                var link = RelationshipLink.GetBySourceIdAndLinkName(Id.Value, "Parent").FirstOrDefault();
                return link != null ? GetById(link.TargetObjectId) : null;
            }
        }

        public List<Organisation> Children
        {
            get
            {
                // An unsaved organisation has no links, so it gets an empty list rather than a
                // query.
                if (Id == null) return new List<Organisation>();
                // Drops links whose source no longer loads and children with a Terminated date,
                // then sorts by name. A terminated child's whole subtree is therefore left out of
                // the hierarchy and out of GetUsers.
                return RelationshipLink.GetByTargetIdAndLinkName(Id.Value, "Parent")
                    .Select(link => GetById(link.SourceObjectId))
                    .Where(org => org != null && org.Terminated == null)
                    .OrderBy(org => org.Name).ToList();
            }
        }

        /// <summary>
        /// Climbs 'Parent' links until an organisation has none and returns that root. The cast
        /// throws if the root is not a T.
        /// </summary>
        public T GetTopLevelParent<T>() where T : Organisation
        {
            var organisation = this;
            var parent = organisation.Parent;
            while (parent != null)
            {
                organisation = parent;
                parent = organisation.Parent;
            }
            return (T)organisation;
        }

        /// <summary>
        /// The users in this organisation's user groups, and with includeChildren in those of its
        /// children too.
        /// </summary>
        public List<User> GetUsers(bool includeChildren)
        {
            // The flattened copies keep the original ids, which is all the loop reads, so the
            // empty indent does not matter here.
            var organisations = includeChildren ? RecursivelyIndentChildrenByHierarchy(this, "", 0) : new List<Organisation> { this };
            var userIds = new List<Guid>();
            foreach (var organisation in organisations)
            {
                foreach (var groupLink in RelationshipLink.GetBySourceIdAndLinkName(organisation.Id.GetValueOrDefault(), "UserGroup"))
                {
                    // Collects the user ids that each group links to. A user in several groups or
                    // organisations is repeated here and reduced to one entry by Distinct below.
                    userIds.AddRange(RelationshipLink.GetBySourceIdAndLinkName(groupLink.TargetObjectId, "User").Select(link => link.TargetObjectId));
                }
            }
            return User.GetByIds(userIds.Distinct());
        }

        public static Organisation GetById(Guid id)
        {
            return Store.First<Organisation>(org => org.Id == id);
        }

        public static Organisation GetFirstOrganisationForUser(Guid userId)
        {
            // Builds a stub user carrying only the id for the group lookup. The first group that
            // some organisation claims as its group decides the result.
            foreach (var group in UserGroup.GetGroupsForUser(new User { Id = userId }))
            {
                var organisation = GetByPrimaryUserGroup(group);
                if (organisation != null) return organisation;
            }
            return null;
        }

        public static Organisation GetByPrimaryUserGroup(UserGroup group)
        {
            if (group == null || group.Id == null) return null;
            // When several organisations link to the group, the oldest link's source is returned.
            var link = RelationshipLink.GetByTargetIdAndLinkName(group.Id.Value, "UserGroup").FirstOrDefault();
            return link != null ? GetById(link.SourceObjectId) : null;
        }

        /// <summary>
        /// The organisation and its descendants, depth first, each child's name prefixed with the
        /// indent once per level below the first.
        /// </summary>
        public static List<Organisation> RecursivelyIndentChildrenByHierarchy(Organisation organisation, string indent, int level)
        {
            // Builds a copy rather than renaming the original, carrying only Id, Name and
            // Terminated. The indent is repeated once per level: with indent "--", the root at
            // level 0 keeps its name and a grandchild at level 2 becomes "----Name".
            var result = new List<Organisation>
            {
                new Organisation { Id = organisation.Id, Name = string.Concat(Enumerable.Repeat(indent, level)) + organisation.Name, Terminated = organisation.Terminated }
            };
            foreach (var child in organisation.Children)
            {
                result.AddRange(RecursivelyIndentChildrenByHierarchy(child, indent, level + 1));
            }
            return result;
        }
    }
}
