using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Defines how to mount a vhdx where you want it.
/// </summary>
public enum DiskMountLocationType
{
	/// <summary>
	/// This is the classic path - Mount up the disk, set a drive letter, etc
	/// </summary>
	[EnumDescription(Name = "Mount to Drive Letter", Description = "")]
	DriveLetter = 0,
	/// <summary>
	/// Now, that we're in Server 2016, as of ProfUnity 6.8.2, you can mount it to a path.  This allows
	/// us to mount it to a normal, standard user folder and break a ton of previously existing
	/// applications that could hard-code the path.
	/// </summary>
	[EnumDescription(Name = "Mount to Path", Description = "")]
	MountPath = 1
}
