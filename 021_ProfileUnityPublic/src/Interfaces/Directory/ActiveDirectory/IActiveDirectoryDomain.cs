using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory domain.
    /// </summary>
    public interface IActiveDirectoryDomain : IDomain
    {
    }
}
