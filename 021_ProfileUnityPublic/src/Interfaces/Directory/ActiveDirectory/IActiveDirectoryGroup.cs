using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory group.
    /// </summary>
    public interface IActiveDirectoryGroup : IGroup, IActiveDirectoryObject
    {
    }
}
