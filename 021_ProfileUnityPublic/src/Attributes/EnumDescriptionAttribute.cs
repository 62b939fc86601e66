using System;

namespace ProfileUnity.Public.Attributes;

/// <summary>
/// Serves as the basis of all enums that need to have friendly names and examples.
/// Properly applied, it enables strongly typed setting objects to have safer assignment
/// options as well as providing a really nice UI experience.
/// </summary>
/// <remarks>All enums going forward that have string properties need to be based upon this object.</remarks>
public class EnumDescriptionAttribute : Attribute
{
	/// <summary>
	/// This is the user friendly name that should be displayed on a user interface.  Should not be used
	/// for persisting the data in the database.
	/// </summary>
	/// <example>Visual Studio Code</example>
	public string Name { get; set; }

	/// <summary>
	/// This is a text description of the value.  It can be shown on screen, or in a tool tip, but it should be
	/// something VERY short.
	/// </summary>
	/// <example>All programs based on .NET Framework</example>
	public string Description { get; set; }

	/// <summary>
	/// An example value of what this property value could hold
	/// </summary>
	/// <example>\Filesystem\Local\Microsoft\VisualStudioCode\Code.exe</example>
	public string Example { get; set; }

	/// <summary>
	/// For sorting purposes.
	/// </summary>
	/// <example>100</example>
	public int Order { get; set; }

	/// <summary>
	/// Tells the UI that this enum member should be excluded from the display list.  If you were to use this
	/// enum for constructing the Json, it should still deserialize just fine into the right tyoe.
	/// </summary>
	public bool Disabled { get; set; }
}
