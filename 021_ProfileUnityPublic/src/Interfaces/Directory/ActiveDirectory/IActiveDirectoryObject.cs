using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory object.
    /// </summary>
    public interface IActiveDirectoryObject : IDirectoryObject
    {
    }
}
