namespace ProfileUnity.Public.Interfaces.GroupPolicy
{
    /// <summary>
    /// GPO object summary
    /// </summary>
    public interface IGpo
    {
        /// <summary>
        /// Friendly Name of the GPO
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Unique Identifier of the GPO
        /// </summary>
        string Id { get; set; }
    }
}
