using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory user.
    /// </summary>
    public interface IActiveDirectoryUser : IUser, IActiveDirectoryObject
    {
    }
}
