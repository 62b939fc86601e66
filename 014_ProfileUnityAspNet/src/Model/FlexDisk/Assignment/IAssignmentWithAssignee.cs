/*
 * Extends IAssignment with a settable Assignee, so an assignment object carries its assignee
 * directly.
 */
using ProfileUnity.AspNet.Model.FlexDisk.Assignment;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Assignment
{
    public interface IAssignmentWithAssignee : IAssignment
    {
        Assignee Assignee { get; set; }
    }
}
