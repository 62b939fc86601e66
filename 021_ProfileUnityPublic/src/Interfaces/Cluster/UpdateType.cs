namespace ProfileUnity.Public.Interfaces.Cluster
{
    /// <summary>
    /// Implicit values: Add 0, Remove 1, Update 2.
    /// </summary>
    public enum UpdateType
    {
        Add,
        Remove,
        Update
    }
}
