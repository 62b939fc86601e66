using ProfileUnity.Public.Interfaces.Services;

namespace ProfileUnity.WindowsManagement.Services
{
    /// <summary>
    /// A Windows service as found in the service control manager. ExecutablePath is the whole
    /// registered command line (ImagePath), arguments included.
    /// </summary>
    public class NtService : INtService
    {
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public string ExecutablePath { get; set; }
        public bool IsRunning { get; set; }
    }
}
