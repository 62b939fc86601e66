namespace ProfileUnity.Public.Entities.Modules;

/// <summary>
/// Defines the type of a registry value
/// </summary>
public enum SettingType
{
	/// <summary>
	/// The registry scope of a setting: user, machine or both.
	/// </summary>
	User,
	Machine,
	Both,
	Unknown,
	Computer = Machine
}
