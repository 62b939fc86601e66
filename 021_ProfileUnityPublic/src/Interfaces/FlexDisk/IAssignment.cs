namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// IAssignment
    /// </summary>
    public interface IAssignment
    {
        /// <summary>
        /// Disk Id
        /// </summary>
        string DiskId { get; set; }

        /// <summary>
        /// Assignee
        /// </summary>
        IAssignee Assignee { get; set; }
    }
}
