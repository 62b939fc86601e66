/*
 * Lists the events that can fire a trigger point, each with a display Name and either an Order or
 * a Disabled flag; ServiceStart has both, plus a Description. The values run explicitly from 1 to
 * 21 with no member at 0, so a field of this type left unassigned holds 0, which matches no name.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum TriggerPointType
    {
        /// <summary>
        /// ConsoleConnect, ConsoleDisconnect, SessionLogon, SessionLogoff and SessionRemoteControl
        /// are Disabled and have no Order.
        /// </summary>
        [EnumDescription(
            Name = "Console Connect",
            Disabled = true)]
        ConsoleConnect = 1,

        [EnumDescription(
            Name = "Console Disconnect",
            Disabled = true)]
        ConsoleDisconnect = 2,

        [EnumDescription(
            Name = "RDP Connect",
            Order = 7)]
        RemoteConnect = 3,

        [EnumDescription(
            Name = "RDP Disconnect",
            Order = 8)]
        RemoteDisconnect = 4,

        [EnumDescription(
            Name = "Session Logon",
            Disabled = true)]
        SessionLogon = 5,

        [EnumDescription(
            Name = "Session Logoff",
            Disabled = true)]
        SessionLogoff = 6,

        /// <summary>
        /// Order reverses this pair: SessionUnlock has Order 9 and comes before SessionLock at 10,
        /// even though its value is higher.
        /// </summary>
        [EnumDescription(
            Name = "Desktop Lock",
            Order = 10)]
        SessionLock = 7,

        [EnumDescription(
            Name = "Desktop Unlock",
            Order = 9)]
        SessionUnlock = 8,

        [EnumDescription(
            Name = "Session Remote Control",
            Disabled = true)]
        SessionRemoteControl = 9,

        [EnumDescription(
            Name = "Interval",
            Order = 1)]
        Interval = 10,

        [EnumDescription(
            Name = "ICA Connect",
            Order = 5)]
        IcaConnect = 11,

        [EnumDescription(
            Name = "ICA Disconnect",
            Order = 6)]
        IcaDisconnect = 12,

        [EnumDescription(
            Name = "IP Address Change",
            Order = 11)]
        IpAddressChange = 13,

        /// <summary>
        /// ServiceStart is shown as Computer Startup and keeps Order 14 while Disabled. It carries
        /// the only non-empty Description in this enum.
        /// </summary>
        [EnumDescription(
            Name = "Computer Startup",
            Disabled = true,
            Description = "Please set the Computer INI path using GPO or local GPO",
            Order = 14)]
        ServiceStart = 14,

        [EnumDescription(
            Name = "Computer Shutdown",
            Order = 15)]
        ServiceStop = 15,

        [EnumDescription(
            Name = "PCoIP/Blast Connect",
            Order = 3)]
        PcoIpConnect = 16,

        /// <summary>
        /// PcoIpReconnect has Order 2, ahead of PcoIpConnect at 3.
        /// </summary>
        [EnumDescription(
            Name = "PCoIP/Blast Reconnect",
            Order = 2)]
        PcoIpReconnect = 17,

        [EnumDescription(
            Name = "PCoIP/Blast Disconnect",
            Order = 4)]
        PcoIpDisconnect = 18,

        [EnumDescription(
            Name = "Application Open",
            Order = 12)]
        ProcessCreated = 19,

        [EnumDescription(
            Name = "Application Close",
            Order = 13)]
        ProcessDestroyed = 20,

        /// <summary>
        /// PostLogin has both the highest value, 21, and the highest Order, 16.
        /// </summary>
        [EnumDescription(
            Name = "Post Login",
            Order = 16)]
        PostLogin = 21
    }
}
