/*
 * Generic directory object carrying the same six string fields as Computer, Group and Ou, none of
 * them set by default.
 */
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory;

public class DirectoryObject : IActiveDirectoryObject
{
    #region IDirectoryObject
	
	public string Name { get; set; }
	public string ObjectCategory { get; set; }
	public string ObjectClass { get; set; }
	public string ObjectGuid { get; set; }
	public string Path { get; set; }
	public string Sid { get; set; }
	
	#endregion
}
