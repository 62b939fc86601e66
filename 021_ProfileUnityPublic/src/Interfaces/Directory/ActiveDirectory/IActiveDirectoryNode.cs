using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Tree node over an Active Directory object.
    /// </summary>
    public interface IActiveDirectoryNode : IDirectoryNode<IDirectoryObject>
    {
    }
}
