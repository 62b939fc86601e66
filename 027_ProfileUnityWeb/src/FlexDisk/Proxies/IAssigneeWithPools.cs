/*
 * Extends IAssignee with a settable, mutable list of Pool objects.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Web.Prou.Proxies;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
	public interface IAssigneeWithPools : IAssignee
	{
		IList<Pool> Pools { get; set; }
	}
}
