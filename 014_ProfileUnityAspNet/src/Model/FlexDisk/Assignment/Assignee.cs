/*
 * Assignee record that holds concrete Pool objects while still meeting the interface's
 * IList<IPool> shape.
 */
using ProfileUnity.Public.Interfaces.FlexDisk;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Model.FlexDisk.Assignment
{
    public class Assignee : IAssigneeWithPools
    {
        public string Name { get; set; }
        public string Domain { get; set; }
        public string Kind { get; set; }
        public string Sid { get; set; }
        public string Id { get; set; }
        public IList<Pool> Pools { get; set; }

        /// <summary>
        /// Each read copies Pools into a new List&lt;IPool&gt;, so edits to the returned list never
        /// reach Pools.
        /// </summary>
        IList<IPool> IAssignee.Pools
        {
            get => Pools.ToList<IPool>();
            set { } // surpress the serializer errors without the expense of extra properties
        }
    }
}
