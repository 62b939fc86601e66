namespace ProfileUnity.Remote.Proxies
{
    /// <summary>
    /// The one field of a licence that leaves this install with the usage statistics.
    /// </summary>
    public class LicenseProxy
    {
        public string Organization { get; set; }
    }
}
