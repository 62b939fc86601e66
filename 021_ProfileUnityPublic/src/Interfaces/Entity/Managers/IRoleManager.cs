/*
 * Role permission manager exposing the service account and role settings. It offers admin checks
 * by user id or User object, entity and configuration permission lists, and service account
 * validation.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IRoleManager : IEntityManager<RolePermission>
    {
        // Public Properties

        IWindowsCredentials ServiceAccount { get; }

        IRoleProuSettings Settings { get; }

        // Public Methods

        Dictionary<string, IList<string>> GetConfigurationPermissions(string userId);

        IList<string> GetEntityPermissions(string userId, ProuEntity entity);

        /// <summary>
        /// credentials is optional in both IsAdmin overloads.
        /// </summary>
        bool IsAdmin(string userId, ICredentials credentials = null);

        bool IsAdmin(User user, ICredentials credentials = null);

        bool ValidateServiceAccount(IWindowsCredentials serviceCredentials = null);
    }
}
