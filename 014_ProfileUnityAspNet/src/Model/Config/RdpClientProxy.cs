/*
 * Getter-only view over an RDP client entity. The constructor hands the entity to the
 * FilteredConfigurationSettingProxy base and keeps its own reference. Every property is a direct
 * read of the same-named entity member at call time. No value is converted, defaulted or checked
 * against another, so each enum and string reaches callers exactly as stored on the entity.
 */
using System;
using ProfileUnity.Public.Enums;
using rdp = ProfileUnity.Public.Entities.Modules.RdpClient;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class RdpClientProxy : FilteredConfigurationSettingProxy
    {
        public RdpClientProxy(rdp rdpClient)
            : base(rdpClient)
        {
            _rdpClient = rdpClient;
        }

        /// <summary>
        /// Assigned once in the constructor and never replaced. All properties below read through
        /// it.
        /// </summary>
        private readonly rdp _rdpClient;

        public ActionType Action
        {
            get
            {
                return _rdpClient.Action;
            }
        }

        /// <summary>
        /// Forwarded as stored. Whether an existing connection is replaced is left to the caller.
        /// </summary>
        public Boolean Overwrite
        {
            get
            {
                return _rdpClient.Overwrite;
            }
        }

        public String Name
        {
            get
            {
                return _rdpClient.Name;
            }
        }

        public RdpLocationType Location
        {
            get
            {
                return _rdpClient.Location;
            }
        }

        public String Computer
        {
            get
            {
                return _rdpClient.Computer;
            }
        }

        /// <summary>
        /// UserName and Domain are returned separately. This class does not join them into one
        /// account string.
        /// </summary>
        public String UserName
        {
            get
            {
                return _rdpClient.UserName;
            }
        }

        public String Domain
        {
            get
            {
                return _rdpClient.Domain;
            }
        }

        public RdpDesktopSizeType DesktopSize
        {
            get
            {
                return _rdpClient.DesktopSize;
            }
        }

        public RdpColorDepthType ColorDepth
        {
            get
            {
                return _rdpClient.ColorDepth;
            }
        }

        public Boolean DisplayConnectionBar
        {
            get
            {
                return _rdpClient.DisplayConnectionBar;
            }
        }

        public RdpSoundType Sound
        {
            get
            {
                return _rdpClient.Sound;
            }
        }

        public RdpKeyboardType Keyboard
        {
            get
            {
                return _rdpClient.Keyboard;
            }
        }

        /// <summary>
        /// Returned as the single stored enum value, with no expansion here.
        /// </summary>
        public RdpResourceFlag Resources
        {
            get
            {
                return _rdpClient.Resources;
            }
        }

        /// <summary>
        /// StartPrograms is forwarded separately from ProgramFullPath and ProgramStartIn. The paths
        /// are still returned when the flag is false.
        /// </summary>
        public Boolean StartPrograms
        {
            get
            {
                return _rdpClient.StartPrograms;
            }
        }

        public String ProgramFullPath
        {
            get
            {
                return _rdpClient.ProgramFullPath;
            }
        }

        public String ProgramStartIn
        {
            get
            {
                return _rdpClient.ProgramStartIn;
            }
        }

        public RdpBandwidthType Bandwidth
        {
            get
            {
                return _rdpClient.Bandwidth;
            }
        }

        public RdpAuthenticationType Authentication
        {
            get
            {
                return _rdpClient.Authentication;
            }
        }

        /// <summary>
        /// Gateway, GatewayName and BypassTsGatewayForLocal are three independent reads. Nothing
        /// here ties the name to the chosen gateway type.
        /// </summary>
        public RdpGatewayType Gateway
        {
            get
            {
                return _rdpClient.Gateway;
            }
        }

        public String GatewayName
        {
            get
            {
                return _rdpClient.GatewayName;
            }
        }

        public RdpLogonType Logon
        {
            get
            {
                return _rdpClient.Logon;
            }
        }

        public Boolean BypassTsGatewayForLocal
        {
            get
            {
                return _rdpClient.BypassTsGatewayForLocal;
            }
        }

        /// <summary>
        /// Forwarded unchanged, like every other setting in this class.
        /// </summary>
        public Boolean ReconnectOnDisconnect
        {
            get
            {
                return _rdpClient.ReconnectOnDisconnect;
            }
        }
    }
}
