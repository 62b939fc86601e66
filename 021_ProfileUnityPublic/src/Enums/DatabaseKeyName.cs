namespace ProfileUnity.Public.Enums;

/// <summary>
/// Descibes where a value being pulled from the database
/// </summary>
/// <remarks>My intent is to use this enum to eventually get rid of most of the Local/Global Setting stuff.  Small steps...</remarks>
public enum DatabaseKeyName
{
    /// <summary>
    /// Pull the value from the local settings
    /// </summary>
    LocalSettings,
    
    /// <summary>
    /// Pull the value from the Global Settings
    /// </summary>
    GlobalSettings,
    
    /// <summary>
    /// Pull the value from both the local and the global settings.
    /// </summary>
    LocalAndGlobalSettings,

    /// <summary>
    /// Pull the value from whatever key is actually in the database.  Needed for fetching the Status key which is in neither Local nor Global.
    /// This is how we get serializable JSON in the client.
    /// </summary>
    CustomKeyName,

    /// <summary>
    /// Names the callers use; anything but LocalSettings and GlobalSettings saves both parts.
    /// </summary>
    MachineSettings = LocalSettings,
    Current = LocalAndGlobalSettings, Settings = LocalAndGlobalSettings, Secondary = LocalAndGlobalSettings, Server = LocalAndGlobalSettings,
    Root = LocalAndGlobalSettings, Cluster = LocalAndGlobalSettings, Notification = LocalAndGlobalSettings, ConnectionString = LocalAndGlobalSettings,
    ProuLicenseSettings = LocalAndGlobalSettings, WebPortAndCertificates = LocalAndGlobalSettings
}
