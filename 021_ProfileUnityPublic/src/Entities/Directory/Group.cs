/*
 * Property bag for a directory group: name, category, class, GUID, path and SID strings, each null
 * until assigned.
 */
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory;

public class Group : IActiveDirectoryGroup
{
    #region IDirectoryGroup
	
	public string Name { get; set; }
	public string ObjectCategory { get; set; }
	public string ObjectClass { get; set; }
	public string ObjectGuid { get; set; }
	public string Path { get; set; }
	public string Sid { get; set; }
	
	#endregion
}
