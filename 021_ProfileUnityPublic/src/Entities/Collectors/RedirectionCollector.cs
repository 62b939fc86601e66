/*
 * Collected record of one redirected shell folder, with its current location, target location and
 * state, all kept as plain strings.
 */
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Public.Entities.Collectors;

public class RedirectionCollector : SystemChild
{
	#region ctor

	public string ShellFolder { get; set; }
	public string CurrentLocation { get; set; }
	public string TargetLocation { get; set; }
	public string State { get; set; }

	#endregion ctor
}
