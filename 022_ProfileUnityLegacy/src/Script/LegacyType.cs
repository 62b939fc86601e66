/*
 * Names integer codes for kinds of checks, from group membership and Windows versions to session
 * protocols, registry and file tests. A member without an initializer takes the previous value
 * plus one, so its position sets its code.
 */
namespace ProfileUnity.Legacy.Script
{
    public enum LegacyType
    {
        /// <summary>
        /// Counting starts at 1, so default(LegacyType), which is 0, matches no member, and this
        /// run ends with DomainController at 17.
        /// </summary>
        GroupMembership = 1,
        PrimaryGroup,
        Username,
        TcpIpAddress,
        HostName,
        ComputerName,
        MacAddress,
        Domain,
        LogonDomain,
        LogonServer,
        Site,
        TsClientName,
        TsSessionName,

        /// <summary>
        /// Desktop/laptop check is overloaded with New as a legacy importing check
        /// - previously, ProfileUnity would disable auto-detection of desktop/laptop if
        /// either New or Desktop was selected.
        /// </summary>
        DesktopLaptop,
        TerminalServer,
        MemberServer,
        DomainController,

        /// <summary>
        /// Pinned to 22, which leaves 18 to 21 unnamed, and the run continues through IcaClientName
        /// at 52.
        /// </summary>
        Win2000 = 22,
        WinXp,
        Win2003,
        Lan,
        DialupVpn,
        WinVista,
        CustomFunction,
        OuUser,
        OuComputer,
        Win2008,
        Win7,
        ViewClientName,
        OsArchitecture,
        ViewClientIp,
        ViewClientMac,
        ViewClientProtocol,
        ViewClientType,
        ViewUserDomain,
        ViewUserName,
        ViewMachineDomain,
        EnvironmentVariable,
        RegistryValue,
        Win8,
        Win2012,
        RegistryKey,
        File,
        Directory,
        Win81,
        Win2012R2,
        IcaClientAddress,
        IcaClientName,
        /// <summary>
        /// From here through 62 every value is explicit, so these codes stay fixed whatever changes
        /// above, and 53 and 54 are unnamed.
        /// </summary>
        ServiceExists = 55,
        ServiceRunning = 56,
        RegistryValueExists = 57,
        IpAddressRange = 58,
        LogonLogoff = 58,
        TriggerPoints = 59,
        ProcessRunning = 60,

        /// <summary>
        /// Overloaded with 'New'
        /// </summary>
        Desktop = 61,

        /// <summary>
        /// Overloaded with 'New'
        /// </summary>
        Laptop = 62,
        /// <summary>
        /// Implicit counting resumes from 63, giving DNSLookup 86, and adding a member anywhere but
        /// the end would shift every implicit value after it.
        /// </summary>
        DateTime = 63,
        RdpSession,
        IcaSession,
        PcoipSession,
        ConsoleSession,

        MachineGroupMembership,
        LdapAttribute,
        Win10,
        Win2016,
        Win2019,
        VmwareBlast,
        AwsAppStream,
        DizzionFrame,
        Win11,
        Win2022,
        AwsWSP,
        AzureGroupMembership,
        AzureTenant,
        PowerShellScript,
        Win10IoT,
        Win11IoT,
        TsClientIp,
        Win2025,
        DNSLookup
    }
}
