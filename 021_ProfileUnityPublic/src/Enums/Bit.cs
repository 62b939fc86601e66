namespace ProfileUnity.Public.Enums;

/// <summary>
/// Computer architecture
/// </summary>
public enum Bit
{
	/// <summary>
	/// Implicit values: x64 is 0 and x86 is 1.
	/// </summary>
	x64,
	x86
}
