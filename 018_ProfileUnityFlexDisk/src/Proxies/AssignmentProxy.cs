/*
 * Links a disk id to an assignee and backs the interface's Assignee with a concrete AssigneeProxy.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Proxies
{
    public class AssignmentProxy : IAssignmentWithAssignee
    {
        public string DiskId { get; set; }
        /// <summary>
        /// The as-cast stores null for any IAssignee that is not an AssigneeProxy.
        /// </summary>
        IAssignee IAssignment.Assignee { get { return Assignee; } set { Assignee = value as AssigneeProxy; } }

        public AssigneeProxy Assignee { get; set; }
    }
}
