/*
 * Assignment contract that also exposes a settable concrete AssigneeProxy assignee.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public interface IAssignmentWithAssignee : IAssignment
    {
        AssigneeProxy Assignee { get; set; }
    }
}
