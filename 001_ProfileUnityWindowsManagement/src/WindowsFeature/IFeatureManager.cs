namespace ProfileUnity.WindowsManagement.WindowsFeature
{
    /// <summary>
    /// Turns on optional Windows features.
    /// </summary>
    public interface IFeatureManager
    {
        void EnableFeature(string featureName);
    }
}
