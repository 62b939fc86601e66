using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Types of log entries captured during execution of a configuration.  This probably doesn't work 100% right with
/// the Json serializer, but it doesn't really matter.
/// </summary>
[Flags]
public enum ConfigurationLogLevelType
{
	/// <summary>
	/// Log Fatal errors only
	/// </summary>
	[EnumDescription(Name = "FATAL", Description = "")]
	FATAL = 0x0001,
	/// <summary>
	/// Disabled hides ERROR, WARNING and INFO from the UI. They remain valid flag values, so only
	/// FATAL and DEBUG can be chosen there.
	/// </summary>
	[EnumDescription(Name = "ERROR", Description = "", Disabled = true)]
	ERROR = 0x0002,
	[EnumDescription(Name = "WARNING", Description = "", Disabled = true)]
	WARNING = 0x0004,
	[EnumDescription(Name = "INFO", Description = "", Disabled = true)]
	INFO = 0x0008,
	/// <summary>
	/// Log entries for debugging and fatal exception messages
	/// </summary>
	[EnumDescription(Name = "DEBUG", Description = "")]
	DEBUG = 0x0010
}
