using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Members are numbered implicitly from 0 up to EntityLockDenied at 18, so inserting one in the
/// middle renumbers every stored entry after it.
/// </summary>
public enum AuditEntryType
{
	[EnumDescription(Name = "Record Updated")]
	RecordUpdate,
	[EnumDescription(Name = "Record Added")]
	RecordAdd,
	[EnumDescription(Name = "Record Deleted")]
	RecordDelete,
	[EnumDescription(Name = "User Login")]
	UserLogin,
	[EnumDescription(Name = "User Logout")]
	UserLogout,
	[EnumDescription(Name = "FlexDisk Call")]
	FlexDiskCall,
	[EnumDescription(Name = "Configuration Created")]
	ConfigCreated,
	[EnumDescription(Name = "Configuration Deleted")]
	ConfigDeleted,
	[EnumDescription(Name = "Configuration Copied")]
	ConfigCopied,
	[EnumDescription(Name = "Configuration Edited")]
	ConfigEdited,
	[EnumDescription(Name = "Configuration Deployed")]
	ConfigDeployed,
	[EnumDescription(Name = "Configuration Pdf Downloaded")]
	ConfigToPdf,
	[EnumDescription(Name = "Configuration Text Downloaded")]
	ConfigToTxt,
	[EnumDescription(Name = "Configuration JSON Downloaded")]
	ConfigToJson,
	[EnumDescription(Name = "Configuration INI Downloaded")]
	ConfigToIni,
	[EnumDescription(Name = "Entity Lock Opened")]
	EntityLockAdded,
	[EnumDescription(Name = "Entity Lock Closed")]
	EntityLockRemoved,
	[EnumDescription(Name = "Entity Lock Timed Out")]
	EntityLockTimeout,
	[EnumDescription(Name = "Entity Lock In Use")]
	EntityLockDenied,
	/// <summary>
	/// Pinned to 30, which leaves 19 to 29 unused. Later members continue from 31.
	/// </summary>
	[EnumDescription(Name = "Service Account Credential Read")]
	ServiceAccountCredentialRead = 30,
}
