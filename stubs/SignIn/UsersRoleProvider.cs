// Stands in for the sign-in service's role provider: a user's roles are the comma-separated names in
// the Roles column of the Users table. Roles are managed elsewhere, so the other members are not
// supported.
using System;
using System.Collections.Generic;
using System.Web.Security;

namespace SignIn
{
    public class UsersRoleProvider : RoleProvider
    {
        public override string ApplicationName { get; set; } = "/";

        /// <summary>
        /// The role names as stored, trimmed; empty for an unknown user.
        /// </summary>
        public override string[] GetRolesForUser(string username)
        {
            List<string> roles = new List<string>();
            string stored = UsersTable.GetValue(username, "Roles");
            if (stored != null)
            {
                foreach (string role in stored.Split(','))
                {
                    if (role.Trim().Length > 0)
                    {
                        roles.Add(role.Trim());
                    }
                }
            }
            return roles.ToArray();
        }

        public override bool IsUserInRole(string username, string roleName)
        {
            return Array.Exists(GetRolesForUser(username), delegate(string role) { return string.Equals(role, roleName, StringComparison.OrdinalIgnoreCase); });
        }

        public override void AddUsersToRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public override void CreateRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override bool DeleteRole(string roleName, bool throwOnPopulatedRole)
        {
            throw new NotSupportedException();
        }

        public override string[] FindUsersInRole(string roleName, string usernameToMatch)
        {
            throw new NotSupportedException();
        }

        public override string[] GetAllRoles()
        {
            throw new NotSupportedException();
        }

        public override string[] GetUsersInRole(string roleName)
        {
            throw new NotSupportedException();
        }

        public override void RemoveUsersFromRoles(string[] usernames, string[] roleNames)
        {
            throw new NotSupportedException();
        }

        public override bool RoleExists(string roleName)
        {
            throw new NotSupportedException();
        }
    }
}
