using ProfileUnity.Public.Interfaces.Directory;

namespace ProfileUnity.Public.Interfaces.Directory.ActiveDirectory
{
    /// <summary>
    /// Active Directory organizational unit.
    /// </summary>
    public interface IActiveDirectoryOu : IOu, IActiveDirectoryObject
    {
    }
}
