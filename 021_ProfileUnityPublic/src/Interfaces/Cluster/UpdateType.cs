namespace ProfileUnity.Public.Interfaces.Cluster
{
    /// <summary>
    /// Implicit values: Added 0, Removed 1, Changed 2.
    /// </summary>
    public enum UpdateType
    {
        Added,
        Removed,
        Changed
    }
}
