/*
 * Binds IEntityManager to CloudCredential records; declares no members of its own.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface ICloudCredentialManager : IEntityManager<CloudCredential>
    {
    }
}
