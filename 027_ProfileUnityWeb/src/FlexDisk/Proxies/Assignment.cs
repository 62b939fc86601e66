/*
 * Pairs a disk id with an assignee, exposed both as the concrete Assignee and through IAssignment.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
    public class Assignment : IAssignmentWithAssignee
    {
        IAssignee IAssignment.Assignee
        {
            get => Assignee;
            // Values that are not an Assignee are stored as null.
            set => Assignee = value as Assignee;
        }

        public string DiskId { get; set; }

        public Assignee Assignee { get; set; }
    }
}
