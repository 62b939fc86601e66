/*
 * Extends IAssignee with a Pools list that callers can both read and replace.
 */
using System.Collections.Generic;
using ProfileUnity.AspNet.Model.FlexDisk.Assignment;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.FlexDisk.Assignment
{
    public interface IAssigneeWithPools : IAssignee
    {
        IList<Pool> Pools { get; set; }
    }
}
