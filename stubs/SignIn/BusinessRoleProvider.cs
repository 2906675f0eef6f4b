// Stand-in for the platform's role service, which is not rebuilt here: answers the ASP.NET roles a user holds
// (aspnet_Roles, aspnet_UsersInRoles) and the platform's business roles (BusinessRoles, BusinessRoleUsers);
// a business role named X is the role BR_X.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Security;

namespace TrainingManager.Stubs.SignIn
{
    public class BusinessRoleProvider : RoleProvider
    {
        public override string ApplicationName { get; set; }

        public override string[] GetRolesForUser(string username)
        {
            var roles = new List<string>();
            if (string.IsNullOrEmpty(username)) return roles.ToArray();
            using (var connection = SqliteDatabase.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText =
                    "SELECT DISTINCT 'BR_' || r.Name FROM BusinessRoles r " +
                    "JOIN BusinessRoleUsers ru ON ru.BusinessRole = r.Id " +
                    "JOIN aspnet_Users u ON u.UserId = ru.[User] " +
                    "WHERE u.UserName = @name COLLATE NOCASE " +
                    "UNION SELECT r.RoleName FROM aspnet_Roles r " +
                    "JOIN aspnet_UsersInRoles ur ON ur.RoleId = r.RoleId " +
                    "JOIN aspnet_Users u ON u.UserId = ur.UserId " +
                    "WHERE u.UserName = @name COLLATE NOCASE";
                command.Parameters.AddWithValue("@name", username);
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) roles.Add(reader.GetString(0));
            }
            return roles.ToArray();
        }

        /// <summary>
        /// Only the per-user questions are answered in this stub: each other RoleProvider member
        /// below throws NotSupportedException, so calls such as Roles.GetAllRoles fail here.
        /// </summary>
        public override bool IsUserInRole(string username, string roleName)
        {
            return GetRolesForUser(username).Contains(roleName, StringComparer.OrdinalIgnoreCase);
        }

        public override bool RoleExists(string roleName) { throw new NotSupportedException(); }
        public override string[] GetAllRoles() { throw new NotSupportedException(); }
        public override string[] GetUsersInRole(string roleName) { throw new NotSupportedException(); }
        public override string[] FindUsersInRole(string roleName, string usernameToMatch) { throw new NotSupportedException(); }
        public override void CreateRole(string roleName) { throw new NotSupportedException(); }
        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole) { throw new NotSupportedException(); }
        public override void AddUsersToRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames) { throw new NotSupportedException(); }
    }
}
