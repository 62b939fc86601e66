/*
 * Extends IAssignment with a settable concrete Assignee object.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
	public interface IAssignmentWithAssignee : IAssignment
	{
		Assignee Assignee { get; set; }
	}
}
