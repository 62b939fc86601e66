/*
 * Ties a disk id to one Assignee.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Assignment
{
    public class Assignment : IAssignmentWithAssignee
    {
        public string DiskId { get; set; }

        /// <summary>
        /// The setter casts with as, so an IAssignee of any other type stores null.
        /// </summary>
        IAssignee IAssignment.Assignee
        {
            get => Assignee;
            set => Assignee = value as Assignee;
        }
        public Assignee Assignee { get; set; }
    }
}
