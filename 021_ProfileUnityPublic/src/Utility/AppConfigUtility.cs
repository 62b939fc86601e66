/*
 * Reads typed values from the application's appSettings and writes values back to the executable's
 * config file. Reads convert the raw string with the target type's TypeDescriptor converter under
 * the invariant culture, so "1.5" parses as a double whatever the machine locale. Writes save the
 * file and then refresh the section, so a later read sees the new value.
 */
using System.ComponentModel;
using System.Configuration;

namespace ProfileUnity.Public.Utility;

public static class AppConfigUtility
{
    public static T Get<T>(string key)
    {
        var appSetting = ConfigurationManager.AppSettings[key];

        // A blank or whitespace-only value counts as missing and throws, just as an absent key
        // does.
        if (string.IsNullOrWhiteSpace(appSetting))
        {
            throw new SettingsPropertyNotFoundException(key);
        }

        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(appSetting);
    }

    public static T Get<T>(string key, T defaultValue)
    {
        string appSetting = ConfigurationManager.AppSettings[key];
        // A missing value, a blank value and a value the converter rejects all return
        // defaultValue, because every converter exception is caught.
        if (string.IsNullOrWhiteSpace(appSetting)) return defaultValue;
        try
        {
            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(appSetting);
        }
        catch (Exception)
        {
            return defaultValue;
        }

    }

    /// <summary>
    /// Add or Update AppSetting Key
    /// </summary>
    public static void AddOrUpdateAppSettings(string key, string? value)
    {
        try
        {
            var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var settings = configFile.AppSettings.Settings;
            // The indexer returns null for an absent key, which decides between adding a new
            // element and updating the existing one.
            if (settings[key] == null)
            {
                settings.Add(key, value);
            }
            else
            {
                settings[key].Value = value;
            }

            configFile.Save(ConfigurationSaveMode.Modified);
            // Without this refresh, ConfigurationManager.AppSettings would keep serving its cached
            // values after the save.
            ConfigurationManager.RefreshSection(configFile.AppSettings.SectionInformation.Name);
        }
        catch (ConfigurationErrorsException)
        {
            // Only configuration errors are caught, and they are just written to the console;
            // other exceptions propagate to the caller.
            Console.WriteLine("Error writing app settings");
        }
    }
}
