namespace ProfileUnity.Public.Entities.Modules;

/// <summary>
/// Setting value categories
/// </summary>
public enum SettingValueCategory
{
	/// <summary>
	/// Groups setting values by whether they apply when enabled, when disabled, or per element.
	/// </summary>
	EnabledValue,
	DisabledValue,
	EnabledList,
	DisabledList,
	ElementValue,
	ElementList
}
