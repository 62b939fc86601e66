/*
 * Plain record of a directory domain: its name and whether it is the current one.
 */
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory
{
    public class ActiveDirectoryDomain : IActiveDirectoryDomain
    {
        public bool IsCurrent { get; set; }
        public string Name { get; set; }
    }
}
