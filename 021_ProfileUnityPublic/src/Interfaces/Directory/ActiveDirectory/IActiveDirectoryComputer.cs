using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory computer.
    /// </summary>
    public interface IActiveDirectoryComputer : IComputer, IActiveDirectoryObject
    {
    }
}
