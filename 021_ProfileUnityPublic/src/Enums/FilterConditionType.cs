/*
 * Lists the conditions a filter rule can test, such as directory group membership, network
 * identity, registry, files, services, processes, time of day and scripts. Each member carries a
 * display name, a sample of the expected input and an Order used to sort the choices. Values are
 * implicit, so a member's number is its position, while Order sets a separate display sequence.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Number and Order differ: MachineGroupMembership is number 35 by position but has Order 5, so
    /// a sort by Order places it right after the four entries with Order 1 to 4.
    /// </summary>
    public enum FilterConditionType
    {
        /// <summary>
        /// GroupMembership is explicitly 0, which makes it the default for an unset condition; each
        /// later member counts up from it by one.
        /// </summary>
        [EnumDescription(Name = "Active Directory User Group Membership", Example = "e.g. Accounting", Order = 1)]
        GroupMembership = 0,
        [EnumDescription(Name = "Active Directory User Primary Group", Example = "e.g. Accounting", Order = 2)]
        PrimaryGroup,
        [EnumDescription(Name = "Username", Example = "e.g. jdoe", Order = 6)]
        Username,
        [EnumDescription(Name = "IP Address", Example = "e.g. 10.0.0.1", Order = 7)]
        TcpIpAddress,
        [EnumDescription(Name = "Host Name", Example = "e.g. atl-001.xyz.com", Order = 8)]
        HostName,
        [EnumDescription(Name = "Computer Name", Example = "e.g. atl-001", Order = 9)]
        ComputerName,
        [EnumDescription(Name = "MAC Address", Example = "e.g. 00306E053085", Order = 10)]
        MacAddress,
        [EnumDescription(Name = "Domain", Example = "e.g. xyz", Order = 11)]
        Domain,
        [EnumDescription(Name = "Logon Domain", Example = "e.g. abc", Order = 12)]
        LogonDomain,
        [EnumDescription(Name = "Logon Server", Example = "e.g. adc01", Order = 13)]
        LogonServer,
        [EnumDescription(Name = "Site", Example = "e.g. Default-First-Site-Name", Order = 14)]
        Site,
        [EnumDescription(Name = "TS Client Name", Example = "e.g. atl-001", Order = 16)]
        TsClientName,
        [EnumDescription(Name = "TS Session Name", Example = "e.g. RDP-Tcp#48", Order = 17)]
        TsSessionName,
        /// <summary>
        /// CustomFunction carries Disabled = true yet keeps its slot at 13, and removing it would
        /// renumber every later member.
        /// </summary>
        [EnumDescription(Name = "Custom Function", Example = "e.g. demo(%ENVVAR%, \"some value\") ", Order = 18, Disabled = true)]
        CustomFunction,
        [EnumDescription(Name = "OU User", Example = "e.g. OU=Test,DC=xyz,DC=com", Order = 19)]
        OuUser,
        [EnumDescription(Name = "OU Computer", Example = "e.g. OU=Atlanta", Order = 20)]
        OuComputer,
        [EnumDescription(Name = "View Client Name", Example = "e.g. atl--001", Order = 21)]
        ViewClientName,
        [EnumDescription(Name = "OS Architecture", Example = "e.g. 32", Order = 22)]
        OsArchitecture,
        [EnumDescription(Name = "View Client IP", Example = "e.g. 10.0.0.1", Order = 23)]
        ViewClientIp,
        [EnumDescription(Name = "View Client Mac", Example = "e.g. 88-9F-FA-8E-63-EB", Order = 24)]
        ViewClientMac,
        [EnumDescription(Name = "View Client Protocol", Example = "e.g. PCOIP", Order = 25)]
        ViewClientProtocol,
        [EnumDescription(Name = "View Client Type", Example = "e.g. Windows", Order = 26)]
        ViewClientType,
        [EnumDescription(Name = "View User Domain", Example = "e.g. CORP", Order = 27)]
        ViewUserDomain,
        [EnumDescription(Name = "View User Name", Example = "e.g. jdoe", Order = 28)]
        ViewUserName,
        [EnumDescription(Name = "View Machine Domain", Example = "e.g. CORP", Order = 29)]
        ViewMachineDomain,
        /// <summary>
        /// The sample joins a name and an expected value with a vertical bar, and the RegistryValue
        /// and LdapAttribute samples use the same form.
        /// </summary>
        [EnumDescription(Name = "Environment Variable", Example = "e.g. test|12", Order = 30)]
        EnvironmentVariable,
        [EnumDescription(Name = "Registry Value", Example = "e.g. HKEY_CURRENT_USER\\Example|1234", Order = 31)]
        RegistryValue,
        [EnumDescription(Name = "Registry Key Exists", Example = "e.g. HKEY_CURRENT_USER\\MyKey", Order = 33)]
        RegistryKeyExists,
        [EnumDescription(Name = "File", Example = "e.g. C:\\test.txt", Order = 34)]
        File,
        [EnumDescription(Name = "Directory", Example = "e.g. C:\\windows", Order = 35)]
        Directory,
        /// <summary>
        /// RegistryValueExists is number 30 by position but has Order 32, so when sorted it falls
        /// between RegistryValue (31) and RegistryKeyExists (33).
        /// </summary>
        [EnumDescription(Name = "Registry Value Exists", Example = "e.g. HKEY_CURRENT_USER\\Data1", Order = 32)]
        RegistryValueExists,
        [EnumDescription(Name = "ICA Client Address", Example = "e.g. 192.168.1.1", Order = 36)]
        IcaClientAddress,
        [EnumDescription(Name = "ICA Client Name", Example = "e.g. MachineName-PC", Order = 37)]
        IcaClientName,
        [EnumDescription(Name = "Service Exists", Example = "e.g. SSDP Discovery", Order = 38)]
        ServiceExists,
        [EnumDescription(Name = "Service Running", Example = "e.g. SSDP Discovery", Order = 39)]
        ServiceRunning,
        [EnumDescription(Name = "Machine Group Membership", Example = "e.g. Accounting", Order = 5)]
        MachineGroupMembership,
        [EnumDescription(Name = "Process Running", Example = "e.g. notepad.exe", Order = 40)]
        ProcessRunning,
        [EnumDescription(Name = "Day of Week / Time of Day", Example = "e.g. Tue|9-18:31:55, Wed|5-6, Fri", Order = 41)]
        DateTime,
        [EnumDescription(Name = "LDAP Attribute", Example = "givenName|Zoidberg", Order = 42)]
        LdapAttribute,
        /// <summary>
        /// This member and the next, numbers 39 and 40, take Order 3 and 4, so they sort right
        /// after the two directory group conditions.
        /// </summary>
        [EnumDescription(Name = "Entra ID User Group Membership", Example = "e.g. Accounting", Order = 3)]
        AzureGroupMembership,
        [EnumDescription(Name = "Azure Tenant", Example = "e.g. Tenant Name", Order = 4)]
        AzureTenant,
        [EnumDescription(Name = "PowerShell Script", Example = "e.g. \\server\\script.ps1", Order = 43)]
        PowerShellScript,
        /// <summary>
        /// TsClientIp is number 42 but has Order 15, which puts it between Site (14) and
        /// TsClientName (16).
        /// </summary>
        [EnumDescription(Name = "TS Client IP", Example = "e.g. 10.0.0.1", Order = 15)]
        TsClientIp,
        /// <summary>
        /// DNSLookup, number 43, has the same Order value, 43, as PowerShellScript.
        /// </summary>
        [EnumDescription(Name = "DNS Lookup", Example = "e.g. domain.com", Order = 43)]
        DNSLookup,
        /// <summary>
        /// Aliases reuse existing numbers: AdGroups equals PrimaryGroup (1), AdUsers equals
        /// Username (2), AdOrganizationalUnits equals OuUser (14) and AzureADGroup equals
        /// AzureGroupMembership (39). Turning such a value into text returns one of the names that
        /// share the number, not necessarily the alias.
        /// </summary>
        AdGroups = PrimaryGroup, AdUsers = Username, AdOrganizationalUnits = OuUser, AzureADGroup = AzureGroupMembership
    }
}
