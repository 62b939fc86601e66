/*
 * Converts an assignment into a PostAssignmentProxy by copying the disk id and lifting the
 * assignee's domain, kind, name, pools and sid onto the flat proxy.
 */
using System.Linq;
using ProfileUnity.FlexDisk.Proxies;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.FlexDisk.Extensions
{
    public static class FlexDiskExtensions
    {
        public static PostAssignmentProxy ToPostAssignmentProxy(this IAssignment assignmentProxy)
        {
            return new PostAssignmentProxy
            {
                DiskId = assignmentProxy.DiskId,
                Domain = assignmentProxy.Assignee.Domain,
                Kind = assignmentProxy.Assignee.Kind,
                Name = assignmentProxy.Assignee.Name,
                Pools = assignmentProxy.Assignee.Pools.ToList<object>(),
                Sid = assignmentProxy.Assignee.Sid
            };
        }
    }
}
