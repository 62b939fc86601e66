/*
 * Internal contract exposing a settable List of IAssignee values; it extends no interface.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
	internal interface IDiskWithAssignees
	{
		List<IAssignee> Assignees { get; set; }
	}
}
