namespace ProfileUnity.Installer.CustomActions
{
    /// <summary>
    /// Whether a MongoDB cluster node can be updated in place.
    /// </summary>
    public enum ClusterUpdateStatus
    {
        UpdatesAvailable,
        AlreadyAtLatest,
        CannotUpgrade
    }
}
