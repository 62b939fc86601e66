/*
 * Exposes a remote desktop client setting read-only. It covers the action and overwrite choice,
 * the connection target and credentials, display, sound, keyboard and resource options, a program
 * to start, and bandwidth, authentication, gateway and logon choices. Every property reads the
 * wrapped entity on access, and the filter comes from the base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class RdpClientProxy : FilteredConfigurationSettingProxy
    {
        private readonly RdpClient _rdpClient;

        public RdpClientProxy(RdpClient rdpClient) : base(rdpClient)
        {
            _rdpClient = rdpClient;
        }

        /// <summary>
        /// Unlike most proxies here, this uses the general ActionType rather than a type specific
        /// to this module.
        /// </summary>
        public ActionType Action => _rdpClient.Action;

        public bool Overwrite => _rdpClient.Overwrite;

        public string Name => _rdpClient.Name;

        public RdpLocationType Location => _rdpClient.Location;

        public string Computer => _rdpClient.Computer;

        public string UserName => _rdpClient.UserName;

        public string Domain => _rdpClient.Domain;

        public RdpDesktopSizeType DesktopSize => _rdpClient.DesktopSize;

        public RdpColorDepthType ColorDepth => _rdpClient.ColorDepth;

        public bool DisplayConnectionBar => _rdpClient.DisplayConnectionBar;

        public RdpSoundType Sound => _rdpClient.Sound;

        public RdpKeyboardType Keyboard => _rdpClient.Keyboard;

        public RdpResourceFlag Resources => _rdpClient.Resources;

        public bool StartPrograms => _rdpClient.StartPrograms;

        /// <summary>
        /// ProgramFullPath and ProgramStartIn pass through whether or not StartPrograms is true.
        /// </summary>
        public string ProgramFullPath => _rdpClient.ProgramFullPath;

        public string ProgramStartIn => _rdpClient.ProgramStartIn;

        public RdpBandwidthType Bandwidth => _rdpClient.Bandwidth;

        public RdpAuthenticationType Authentication => _rdpClient.Authentication;

        public RdpGatewayType Gateway => _rdpClient.Gateway;

        public string GatewayName => _rdpClient.GatewayName;

        public RdpLogonType Logon => _rdpClient.Logon;

        public bool BypassTsGatewayForLocal => _rdpClient.BypassTsGatewayForLocal;

        public bool ReconnectOnDisconnect => _rdpClient.ReconnectOnDisconnect;
    }
}
