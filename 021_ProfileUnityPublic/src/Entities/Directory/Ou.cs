/*
 * Ou carries the same six string fields as Group and Computer, each null until assigned, and adds
 * no behavior of its own.
 */
using ProfileUnity.Public.Interfaces.Directory;
using ProfileUnity.Public.Interfaces.Directory.ActiveDirectory;

namespace ProfileUnity.Public.Entities.Directory;

public class Ou : IActiveDirectoryOu
{
    #region IDirectoryOU
	
	public string Name { get; set; }
	public string ObjectCategory { get; set; }
	public string ObjectClass { get; set; }
	public string ObjectGuid { get; set; }
	public string Path { get; set; }
	public string Sid { get; set; }
	
	#endregion
}
