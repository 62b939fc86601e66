/*
 * Saveable role settings: a username, a password exposed both as a property and through a Get/Set
 * method pair, and a cache reload time in minutes.
 */
using ProfileUnity.Public.Interfaces.Manager;
using System.ComponentModel.DataAnnotations;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface IRoleProuSettings : IProuSettings, ISaveSettings
    {
        string Password { get; set; }
        string Username { get; set; }

        string GetPassword();
        void SetPassword(string password);

        int UserRoleCacheReloadTimeInMinutes { get; set; }
    }
}
