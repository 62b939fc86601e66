/*
 * Creates a stored User from a directory IUser; makeAdmin defaults to false.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Entity.Managers
{
    public interface IUserManager : IEntityManager<User>
    {
        // Public Methods
        User CreateUser(string userId, IUser adUser, bool makeAdmin = false);
    }
}
