using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Flex assignee object
    /// </summary>
    public interface IAssignee
    {
        /// <summary>
        /// Plain text name
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Domain the name belongs to
        /// </summary>
        string Domain { get; set; }

        /// <summary>
        /// Type of object this name represents
        /// </summary>
        string Kind { get; set; }

        /// <summary>
        /// Security identifier of the assignee; Delete.Assignment takes this SID, not Id.
        /// </summary>
        string Sid { get; set; }

        /// <summary>
        /// Identifier of the assignee record.
        /// </summary>
        string Id { get; set; }

        /// <summary>
        /// Pools this assignee belongs to.
        /// </summary>
        IList<IPool> Pools { get; set; }
    }
}
