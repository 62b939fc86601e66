namespace ProfileUnity.Public.Entities.Modules;

/// <summary>
/// Defines a set of possible registry values types
/// </summary>
public enum SettingValueType
{
	/// <summary>
	/// Delete a value
	/// </summary>
	Delete,

	/// <summary>
	/// Short decimal
	/// </summary>
	ShortDecimal,

	/// <summary>
	/// Long decimal
	/// </summary>
	LongDecimal,

	/// <summary>
	/// A string
	/// </summary>
	String
}
