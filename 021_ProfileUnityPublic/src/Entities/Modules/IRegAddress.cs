namespace ProfileUnity.Public.Entities.Modules;

/// <summary>
/// Enables us to work with settings more generically where they need to be manipulated.
/// </summary>
public interface IRegAddress
{
	/// <summary>
	/// Registry key path and value name that identify one setting.
	/// </summary>
	string RegKey { get; }
	string RegValueName { get; }
}
