using System;
using System.Collections.Generic;
using System.Linq;
using SYNEMEX.Data;
using SYNEMEX.Library.Domain;

namespace SYNEMEX.PDL.Users.Domain
{
    /// <summary>
    /// A user of the system: aspnet_Users joined to aspnet_Membership for the e-mail address.
    /// </summary>
    public class User : ISynemexIdentifiable
    {
        const string Select = "SELECT u.UserId AS Id, u.UserName, u.FirstName, u.LastName, m.Email FROM aspnet_Users AS u LEFT JOIN aspnet_Membership AS m ON m.UserId = u.UserId";

        public Guid? Id { get; set; }
        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }

        public string FullName
        {
            get { return (FirstName + " " + LastName).Trim(); }
        }

        public static User GetById(Guid id)
        {
            return Store.Query<User>(Select + " WHERE u.UserId = @p0", id).FirstOrDefault();
        }

        public static User GetByUserName(string userName)
        {
            if (string.IsNullOrEmpty(userName)) return null;
            return Store.Query<User>(Select + " WHERE u.UserName = @p0", userName).FirstOrDefault();
        }

        public static List<User> GetByIds(IEnumerable<Guid> ids)
        {
            var wanted = new HashSet<Guid>(ids);
            return Store.Query<User>(Select).Where(u => wanted.Contains(u.Id.GetValueOrDefault())).ToList();
        }

        /// <summary>
        /// Whether the user holds the platform's business role of that name (BusinessRoles).
        /// </summary>
        public bool HasBusinessRole(string roleName)
        {
            return Store.Query<Guid>("SELECT r.Id FROM BusinessRoles AS r INNER JOIN BusinessRoleUsers AS bru ON bru.BusinessRole = r.Id WHERE bru.[User] = @p0 AND r.Name = @p1", Id.GetValueOrDefault(), roleName).Any();
        }
    }

    /// <summary>
    /// A group of users (user_group); an organisation links to its groups ('UserGroup') and a
    /// group to its users ('User').
    /// </summary>
    public class UserGroup : ISynemexIdentifiable
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }

        public static List<UserGroup> GetGroupsForUser(User user)
        {
            if (user == null || user.Id == null) return new List<UserGroup>();
            return Store.Query<UserGroup>("SELECT g.id AS Id, g.name AS Name FROM tbl_relationshipLinks AS rl INNER JOIN user_group AS g ON g.id = rl.sourceObjectID WHERE rl.targetObjectID = @p0 AND rl.linkName = 'User' ORDER BY rl.CreatedOn, rl.rowid", user.Id.Value);
        }
    }
}
