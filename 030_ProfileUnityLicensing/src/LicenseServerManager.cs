/*
 * Reports the health of the license server on this machine and rewrites the log level in that
 * server's XML settings file. Pulse, the heartbeat entry point, finds this host in the configured
 * server list by machine GUID and lower-cased FQDN. It then calls the server's api/checkup
 * endpoint over HTTPS, using credentials from the database settings, and maps the reply to a
 * PulseState. SetLogLevel loads the settings file, sets or adds the LogLevel setting element
 * through AddOrReplaceSettingNode, and saves the file in place. The four injected dependencies are
 * stored by the constructor and only read afterwards.
 */
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.Public.Utility.Web;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Commands = ProfileUnity.Public.Interfaces.Commands;

namespace ProfileUnity.Licensing
{
    public class LicenseServerManager : ILicenseServerManager, IHeartBeat
    {
        private ILogManager _logManager;
        private Commands.ICommandFactory _commandFactory;
        private IProuDatabaseManager _prouDatabaseManager;
        private IDatabaseProuSettings _databaseProuSettings;
        public LicenseServerManager(ILogManager logManager, Commands.ICommandFactory commandFactory, IProuDatabaseManager prouDatabaseManager, IDatabaseProuSettings databaseProuSettings)
        {
            _logManager = logManager;
            _commandFactory = commandFactory;
            _prouDatabaseManager = prouDatabaseManager;
            _databaseProuSettings = databaseProuSettings;
        }
        /// <summary>
        /// Heartbeat key under which this manager's pulse is reported, taken from the name of the
        /// License pulse element.
        /// </summary>
        public string PulseId => PulseElements.License.GetName();

        public PulseState Pulse()
        {
            // Declared outside the try so the catch block can put the address in the error log; it
            // is still empty if the failure comes before the address is built.
            var url = "";
            try
            {
                var licenseServerAddresses = LicenseServerHelpers.GetLicenseServersFromMongo(_prouDatabaseManager, _logManager, false);
                var thisFqdn = EnvironmentUtility.Fqdn.ToLower();
                var thisMachineGuid = EnvironmentUtility.MachineGuid;

                // Only enabled entries whose machine GUID and address both match this host
                // qualify, and the address comparison ignores case because both sides are
                // lower-cased. If several entries match, the one with the latest
                // LastKnownRunningUTC is used.
                var src = licenseServerAddresses
                    .Where(s => s.MachineGuid == thisMachineGuid && 
                    s.ServerAddress.ToLower() == thisFqdn && 
                    !s.Disabled)
                    .OrderByDescending(s => s.LastKnownRunningUTC)
                    ;
                var server = src.FirstOrDefault();
                // No matching entry means this machine is not a configured license server, so
                // Unavailable is returned instead of Bad and only a debug message is logged.
                if(server == null)
                {
                    _logManager.Debug($"License Server Manager Pulse - machine (id: {thisMachineGuid} address: {thisFqdn}) not in list of configured servers; returning unavailable.");
                    return PulseState.Unavailable;
                }

                LicenseServerHelpers.GetAuthUserAndPassword(_databaseProuSettings, out var authUser, out var authPwd);

                url = $"https://{server.ServerAddress}:{server.Port}/";
                var webClient = new WebClientWrapper(url, authUser, authPwd, 5000);
                var response = webClient.GetObjectSync<LicenseCheckupResponse>("api/checkup");

                // Good only when the server reports IsWorking; a reply with IsWorking false gives
                // Bad.
                return response.IsWorking
                    ? PulseState.Good
                    : PulseState.Bad;
            }
            catch (Exception e)
            {
                // Any failure in the lookup, the credential read, the request or reading the reply
                // is logged with the address and reported as Bad, so it does not reach the
                // heartbeat caller.
                _logManager.Error("License Server Pulse: " + e.Message + " for " + url);
                return PulseState.Bad;
            }
        }

        public bool SetLogLevel(LogLevel logLevel)
        {
            // The settings file path is fixed: the License Server folder under the current
            // directory.
            string settingFilePath = System.IO.Path.Combine(
                EnvironmentUtility.CurrentDirectory,
                @"License Server\ProfileUnity.LicenseServer.exe.xml");

            _logManager.Info($"Setting Licensing log level: {logLevel}");
            try
            {
                // A missing file is logged as a warning and reported by returning false rather
                // than by throwing.
                if (!File.Exists(settingFilePath))
                {
                    _logManager.Warn($"Unable to update Licensing settings - standard Licensing path not found at: " +
                        Path.Combine(EnvironmentUtility.CurrentDirectory, @"License Server"));
                    return false;
                }

                var xmlDoc = XElement.Load(settingFilePath);
                // The enum member's name becomes the setting value, so it keeps the enum's
                // spelling apart from the warning case below.
                var logValue = logLevel.ToString();
                // The Licensing LogLevel uses warn instead of warning
                if(logValue.Equals("WARNING", StringComparison.OrdinalIgnoreCase))
                {
                    logValue = "warn";
                }
                // encryptIfNeeded keeps its default of false here, so the level is written as
                // plain text.
                AddOrReplaceSettingNode(xmlDoc, "LogLevel", logValue);

                // Save settings to config file
                xmlDoc.Save(settingFilePath, SaveOptions.None);

            }
            catch (Exception exc)
            {
                // Load, edit and save failures are logged with a short tag and then rethrown, so
                // unlike the missing-file case the caller sees the exception.
                _logManager.Error(exc.Message, "SetLL Lic");
                throw;
            }
            return true;
        }
        /// <summary>
        /// Sets the value attribute of the first direct child setting element whose name attribute
        /// equals settingName exactly, and appends a new setting element with name and value to
        /// root if none matches. With encryptIfNeeded, a non-blank value containing any character
        /// other than letters, digits, '+', '/' or '=' is first passed to AesEncrypt; for example,
        /// 'abc123' is kept as is, while 'a b' is encrypted.
        /// </summary>
        private void AddOrReplaceSettingNode(XElement root, string settingName, string settingValue, bool encryptIfNeeded = false)
        {
            // handle encryption if true and value isn't empty
            if (encryptIfNeeded && !string.IsNullOrWhiteSpace(settingValue))
            {
                // if value is encrypted already, don't encrypt it. If not, encrypt it.
                // SIMPLE CHECK (NOT ENOUGH!): if the value can be decoded in base64 cleanly, it's probably already encrypted, so don't encrypt.
                if (!settingValue.All(c => char.IsLetterOrDigit(c) || "+/=".Contains(c)))
                    settingValue = settingValue.AesEncrypt();
            }

            // search for settingName in root
            foreach (var setting in root.Elements())
            {
                // Child elements with other names are skipped and left untouched.
                if (setting.Name.LocalName != "setting") continue;
                if (setting.Attribute("name").Value == settingName)
                {
                    // if found, modify setting value attribute
                    setting.SetAttributeValue("value", settingValue);
                    // Stops at the first match, so later setting elements with the same name keep
                    // their old values.
                    return;
                }
            }
            // if not found (none returned earlier) create new setting and set attributes
            var newSetting = new XElement("setting");
            newSetting.SetAttributeValue("name", settingName);
            newSetting.SetAttributeValue("value", settingValue);
            root.Add(newSetting);
        }


        /// <summary>
        /// Object that GetObjectSync fills from the api/checkup reply; Pulse reads only IsWorking,
        /// and Message is not read here.
        /// </summary>
        public class LicenseCheckupResponse
        {
            public bool IsWorking { get; set; }
            public string Message { get; set; }
        }
    }
}
