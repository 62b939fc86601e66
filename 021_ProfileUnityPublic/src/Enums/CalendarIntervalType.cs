using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Units of work for "Service Interval"
/// </summary>
public enum CalendarIntervalType
{
	/// <summary>
	/// Explicit values make Months 0, Weeks 1 and Days 2.
	/// </summary>
	[EnumDescription(Name = "Months", Description = "")]
	Months = 0,
	[EnumDescription(Name = "Weeks", Description = "")]
	Weeks = 1,
	[EnumDescription(Name = "Days", Description = "")]
	Days = 2,
}
