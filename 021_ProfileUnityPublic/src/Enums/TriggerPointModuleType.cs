/*
 * Lists the modules a trigger point can act on, each tagged with a display Name, an Order and
 * sometimes Disabled. The numeric value and Order are independent: the value identifies the
 * member, while Order is a separate setting that several members share. Members without an
 * explicit value take the previous value plus one, so their numbers depend on where they sit.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// Appending new members after FlexAppOnes keeps every existing value. Inserting or removing a
    /// member among the implicit ones near the end renumbers every member after it.
    /// </summary>
    public enum TriggerPointModuleType
    {
        [EnumDescription(
            Name = "Privilege Elevation",
            Order = 0)]
        PrivilegeElevation = 0,

        /// <summary>
        /// FlexAppUia is Disabled but still keeps value 1 and Order 2. Its display name differs
        /// from FlexAppDia, which is shown as FlexApp at value 2.
        /// </summary>
        [EnumDescription(
            Name = "FlexApp UIA",
            Order = 2,
            Disabled = true)]
        FlexAppUia = 1,

        [EnumDescription(
            Name = "FlexApp",
            Order = 3)]
        FlexAppDia = 2,

        [EnumDescription(
            Name = "Virtual Disks",
            Order = 4)]
        VirtualDisks = 3,

        [EnumDescription(
            Name = "Portability Save",
            Order = 5)]
        PortabilitySave = 4,

        [EnumDescription(
            Name = "Portability Restore",
            Order = 6)]
        PortabilityRestore = 5,

        [EnumDescription(
            Name = "Profile Cleanup",
            Order = 7)]
        ProfileCleanup = 6,

        [EnumDescription(
            Name = "User Defined Aliases",
            Order = 8)]
        UserDefinedAliases = 7,

        /// <summary>
        /// UserDefinedScripts and TriggerPoints are Disabled and set no Order, whereas the Disabled
        /// FlexAppUia and MapiProfiles do set one.
        /// </summary>
        [EnumDescription(
            Name = "User Defined Scripts",
            Disabled = true)]
        UserDefinedScripts = 8,

        [EnumDescription(
            Name = "Application Launcher",
            Order = 9)]
        ApplicationLauncher = 9,

        [EnumDescription(
            Name = "Drive Mapping",
            Order = 10)]
        DriveMapping = 10,

        /// <summary>
        /// EnvironmentVariables takes 11 and FolderRedirection takes 12 implicitly, counting up
        /// from DriveMapping = 10, which lines up with the explicit IniFiles = 13 below.
        /// </summary>
        [EnumDescription(
            Name = "Environment Variables",
            Order = 11)]
        EnvironmentVariables,

        [EnumDescription(
            Name = "Folder Redirection",
            Order = 12)]
        FolderRedirection,

        [EnumDescription(
            Name = "INI Files",
            Order = 13)]
        IniFiles = 13,

        [EnumDescription(
            Name = "Internet Explorer",
            Order = 14)]
        InternetExplorer = 14,

        [EnumDescription(
            Name = "Internet Proxy",
            Order = 15)]
        InternetProxy = 15,

        [EnumDescription(
            Name = "Inventory",
            Order = 16)]
        Inventory = 16,

        [EnumDescription(
            Name = "MAPI Profiles",
            Disabled = true,
            Order = 17)]
        MapiProfiles = 17,

        [EnumDescription(
            Name = "Message Boxes",
            Order = 18)]
        MessageBoxes = 18,

        [EnumDescription(
            Name = "Office File Locations",
            Order = 19)]
        OfficeFileLocations = 19,

        [EnumDescription(
            Name = "Office Options",
            Order = 20)]
        OfficeOptions = 20,

        [EnumDescription(
            Name = "Outlook",
            Order = 21)]
        Outlook = 21,

        [EnumDescription(
            Name = "Path",
            Order = 22)]
        Path = 22,

        /// <summary>
        /// Printers shares Order 23 with PrinterInstalls, which is shown as IP Printers.
        /// </summary>
        [EnumDescription(
            Name = "Shared Printers",
            Order = 23)]
        Printers = 23,

        [EnumDescription(
            Name = "RDP Client",
            Order = 24)]
        RdpClient = 24,

        [EnumDescription(
            Name = "Registry",
            Order = 25)]
        Registry = 25,

        [EnumDescription(
            Name = "Shortcuts",
            Order = 26)]
        Shortcuts = 26,

        [EnumDescription(
            Name = "ThinApp",
            Order = 27)]
        ThinApp = 27,

        [EnumDescription(
            Name = "Time Sync",
            Order = 28)]
        TimeSync = 28,

        [EnumDescription(
            Name = "Windows Options",
            Order = 29)]
        WindowsOptions = 29,

        [EnumDescription(
            Name = "Trigger Points",
            Disabled = true)]
        TriggerPoints = 30,

        /// <summary>
        /// AppRestrictions has value 31 but Order 1, the same Order as AppstreamApps, AppVApps,
        /// MSIXApps and FlexAppOnes.
        /// </summary>
        [EnumDescription(
            Name = "Application Restrictions",
            Order = 1)]
        AppRestrictions = 31,

        /// <summary>
        /// Implicit numbering resumes from AppRestrictions = 31: FileAssociations is 32,
        /// AdministrativeTemplates 33, PrinterInstalls 34, AppstreamApps 35, AppVApps 36, MSIXApps
        /// 37, RegistryRedirects 38 and FlexAppOnes 39. FileAssociations and
        /// AdministrativeTemplates both use Order 30.
        /// </summary>
        [EnumDescription(
            Name = "File Associations",
            Order = 30)]
        FileAssociations,

        [EnumDescription(
            Name = "Administrative Templates",
            Order = 30)]
        AdministrativeTemplates,
        
        [EnumDescription(
            Name = "IP Printers",
            Order = 23)]
        PrinterInstalls,

        [EnumDescription(
            Name = "AppStream Apps",
            Order = 1)]
        AppstreamApps,

        [EnumDescription(
            Name = "App-V Apps",
            Order = 1)]
        AppVApps,

        [EnumDescription(
            Name = "MSIX Apps",
            Order = 1)]
        MSIXApps,

        /// <summary>
        /// RegistryRedirects shares Order 25 with Registry.
        /// </summary>
        [EnumDescription(
            Name = "Registry Redirection",
            Order = 25)]
        RegistryRedirects,

        [EnumDescription(
            Name = "FlexApp Ones",
            Order = 1)]
        FlexAppOnes,
    }
}
