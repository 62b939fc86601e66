using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the RDP Client settings.
    /// </summary>
    public class RdpClient : FilteredConfigurationSetting, ISameAs<RdpClient>
    {
        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public ActionType Action { get; set; }

        /// <summary>
        ///     Gets or sets the authentication method for the connection.
        /// </summary>
        /// <value>The authentication type.</value>
        public RdpAuthenticationType Authentication { get; set; }

        /// <summary>
        ///     Gets or sets the bandwidth type.
        /// </summary>
        /// <value>The type of the bandwidth.</value>
        public RdpBandwidthType Bandwidth { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to bypass the TS gateway for local connections.
        /// </summary>
        /// <value><c>true</c> if to bypass; otherwise, <c>false</c>.</value>
        public bool BypassTsGatewayForLocal { get; set; }

        /// <summary>
        ///     Gets or sets the color depth.
        /// </summary>
        /// <value>The color depth.</value>
        public RdpColorDepthType ColorDepth { get; set; }

        /// <summary>
        ///     Gets or sets the name of the computer.
        /// </summary>
        /// <value>The name of the computer.</value>
        public string Computer { get; set; }

        /// <summary>
        ///     Gets or sets the desktop size.
        /// </summary>
        /// <value>The size of the desktop.</value>
        public RdpDesktopSizeType DesktopSize { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to display the connection bar.
        /// </summary>
        /// <value><c>true</c> if to display; otherwise, <c>false</c>.</value>
        public bool DisplayConnectionBar { get; set; }

        /// <summary>
        ///     Gets or sets the domain.
        /// </summary>
        /// <value>The domain.</value>
        public string Domain { get; set; }

        /// <summary>
        ///     Gets or sets the type of gateway.
        /// </summary>
        /// <value>The type of the gateway.</value>
        public RdpGatewayType Gateway { get; set; }

        /// <summary>
        ///     Gets or sets the name of the TS gateway.
        /// </summary>
        /// <value>The name of the TS gateway.</value>
        public string GatewayName { get; set; }

        /// <summary>
        ///     Gets or sets the type of the keyboard setting.
        /// </summary>
        /// <value>The type of the keyboard.</value>
        public RdpKeyboardType Keyboard { get; set; }

        /// <summary>
        ///     Gets or sets the location of the connection.
        /// </summary>
        /// <value>The location.</value>
        public RdpLocationType Location { get; set; }

        /// <summary>
        ///     Gets or sets the type of logon method.
        /// </summary>
        /// <value>The type of the logon.</value>
        public RdpLogonType Logon { get; set; }

        /// <summary>
        ///     Gets or sets the name of the connection.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to overwrite.
        /// </summary>
        /// <value><c>true</c> if to overwrite; otherwise, <c>false</c>.</value>
        public bool Overwrite { get; set; }

        /// <summary>
        ///     Gets or sets the program's fullpath to execute upon connection.
        /// </summary>
        /// <value>The program full path.</value>
        public string ProgramFullPath { get; set; }

        /// <summary>
        ///     Gets or sets the program's starting directory.
        /// </summary>
        /// <value>The program start in.</value>
        public string ProgramStartIn { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to reconnect on disconnect.
        /// </summary>
        /// <value><c>true</c> if the connection should reconnect on disconnect; otherwise, <c>false</c>.</value>
        public bool ReconnectOnDisconnect { get; set; }

        /// <summary>
        ///     Gets or sets the resources to attach.
        /// </summary>
        /// <value>The resources.</value>
        public RdpResourceFlag Resources { get; set; }

        /// <summary>
        ///     Gets or sets the sound to play.
        /// </summary>
        /// <value>The type of the sound.</value>
        public RdpSoundType Sound { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to start the programs when connecting.
        /// </summary>
        /// <value><c>true</c> if to start programs; otherwise, <c>false</c>.</value>
        public bool StartPrograms { get; set; }

        /// <summary>
        ///     Gets or sets the username.
        /// </summary>
        /// <value>The username.</value>
        public string UserName { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(RdpClient o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object) this == o) return true;
            // All connection fields are compared, including those that only matter for some
            // gateway or logon choices; a stale GatewayName under a gateway type that ignores it
            // still makes two connections differ. Strings such as Computer, Domain and UserName
            // are compared case sensitively.
            return Action == o.Action &&
                   Authentication == o.Authentication &&
                   Bandwidth == o.Bandwidth &&
                   BypassTsGatewayForLocal == o.BypassTsGatewayForLocal &&
                   ColorDepth == o.ColorDepth &&
                   Computer == o.Computer &&
                   DesktopSize == o.DesktopSize &&
                   DisplayConnectionBar == o.DisplayConnectionBar &&
                   Domain == o.Domain &&
                   Gateway == o.Gateway &&
                   GatewayName == o.GatewayName &&
                   Keyboard == o.Keyboard &&
                   Location == o.Location &&
                   Logon == o.Logon &&
                   Name == o.Name &&
                   Overwrite == o.Overwrite &&
                   ProgramFullPath == o.ProgramFullPath &&
                   ProgramStartIn == o.ProgramStartIn &&
                   ReconnectOnDisconnect == o.ReconnectOnDisconnect &&
                   Resources == o.Resources &&
                   Sound == o.Sound &&
                   StartPrograms == o.StartPrograms &&
                   UserName == o.UserName &&
                   base.SameAs(o);
        }
    }
}
