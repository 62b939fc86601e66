/*
 * A pool entry with a display name and id, listed on each assignee.
 */
namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    /// <summary>
    /// Pool
    /// </summary>
    public interface IPool
    {
        string DisplayName { get; set; }

        string Id { get; set; }
    }
}
