/*
 * Collected record holding only an application's Name, kept in SystemCollector.Applications.
 */
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public class ApplicationCollector : SystemChild
{
	#region ctor

	public string Name { get; set; }

	#endregion ctor
}
