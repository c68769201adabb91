using System.Collections.Immutable;
using ObreVia.Core.API.Models.Results;

namespace ObreVia.Core.API
{
    /// <summary>
    /// The roles the server knows, loaded once by ApiClient.GetTenants and read by every rights
    /// check.
    /// </summary>
    public static class DocumentUserRoleService
    {
        private static ImmutableDictionary<Guid, ImmutableDocumentUserRole> roles = ImmutableDictionary<Guid, ImmutableDocumentUserRole>.Empty;

        public static void InitRoleList(ImmutableDictionary<Guid, ImmutableDocumentUserRole> roleList)
        {
            roles = roleList;
        }

        /// <summary>
        /// Callers dereference the result, so a role the list lacks comes back with no rights
        /// rather than null.
        /// </summary>
        public static ImmutableDocumentUserRole GetDocumentUserRole(Guid id)
        {
            return roles.TryGetValue(id, out var role)
                ? role
                : new ImmutableDocumentUserRole(id, string.Empty, false, false, false, false, false, false, false, false, false, false, false);
        }
    }
}
