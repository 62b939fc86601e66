/*
 * Audit event kinds, each with a display label. Description is never set here, so it stays null
 * rather than the empty string other enums pass.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Members are numbered implicitly from 0 up to LockAlreadyExists at 18, so inserting one in the
/// middle renumbers every stored entry after it.
/// </summary>
public enum AuditEntryType
{
	[EnumDescription(Name = "Record Updated")]
	Modification,
	[EnumDescription(Name = "Record Added")]
	Addition,
	[EnumDescription(Name = "Record Deleted")]
	Deletion,
	/// <summary>
	/// Create and Expire carry the labels User Login and User Logout, so UI text must come from the
	/// attribute Name rather than from the member name.
	/// </summary>
	[EnumDescription(Name = "User Login")]
	Create,
	[EnumDescription(Name = "User Logout")]
	Expire,
	[EnumDescription(Name = "FlexDisk Call")]
	API,
	[EnumDescription(Name = "Configuration Created")]
	ConfigMgmt_Save,
	[EnumDescription(Name = "Configuration Deleted")]
	ConfigMgmt_Delete,
	[EnumDescription(Name = "Configuration Copied")]
	ConfigMgmt_Clone,
	[EnumDescription(Name = "Configuration Edited")]
	ConfigMgmt_Update,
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
	LockCreated,
	[EnumDescription(Name = "Entity Lock Closed")]
	LockRemoved,
	[EnumDescription(Name = "Entity Lock Timed Out")]
	LockExpired,
	[EnumDescription(Name = "Entity Lock In Use")]
	LockAlreadyExists,
	/// <summary>
	/// Explicitly 30, which leaves 19 to 29 unused. A member added after this one without a value
	/// becomes 31, while one inserted before it continues from 19.
	/// </summary>
	[EnumDescription(Name = "Service Account Credential Read")]
	ServiceAccountCredentialRead = 30,
}
