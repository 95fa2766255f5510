/*
 * Wraps an authenticated identity together with the role names that Roles.GetRolesForUser returns
 * for its name. Those roles are read once, in the constructor, and kept in an array. IsInRole and
 * HasPermission check that array, so a role granted later is not seen by this principal.
 */
using System;
using System.Security.Principal;
using System.Web.Security;

namespace SYDALIX.CIP
{
    /// <summary>
    /// The signed-in user of a request. Each CIPPermission is a role of the same name.
    /// </summary>
    public class CIPPrinciple : IPrincipal
    {
        private IIdentity identity;
        private string[] roles;

        public CIPPrinciple(IIdentity identity)
        {
            this.identity = identity;
            this.roles = Roles.GetRolesForUser(identity.Name);
        }

        public IIdentity Identity
        {
            get { return identity; }
        }

        public bool IsInRole(string role)
        {
            // Array.IndexOf compares strings exactly and case-sensitively, so a role must match
            // the stored name in full.
            return Array.IndexOf(roles, role) >= 0;
        }

        public bool HasPermission(CIPPermission permission)
        {
            // The enum member's name is the role name, so renaming a member changes which role it
            // checks.
            return IsInRole(permission.ToString());
        }
    }

    public enum CIPPermission
    {
        UIOPT_GLOBAL_SAVEDSEARCH_WRITE,
        UpdateConfiguration,
        UpdateDatafieldUserShown,
        UpdateIncrementalPartNumber,
        Admin_Rules
    }
}
