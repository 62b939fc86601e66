/*
 * Every call creates a fresh GPM object, gets the domain from any domain controller and looks
 * policies up by id, turning a COM failure into CouldNotFindGpoException. Import without a backup
 * id expects the tree that PrepareProfileUnityTemplate writes. It then rewrites the extension
 * lists and version in Active Directory, and the version in GPT.INI, from the Machine and User
 * folders it finds. GetAll and both search methods share Search.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Text;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.GroupPolicy;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using ProfileUnity.WindowsManagement.Exceptions;

namespace ProfileUnity.WindowsManagement.GroupPolicy
{
    /// <summary>
    /// Manages the domain's group policy objects through the Group Policy Management COM objects
    /// (GPMgmt.GPM). A template made by PrepareProfileUnityTemplate holds the policy's own file
    /// tree (Machine and User folders) and is imported by copying it into the policy's folder on
    /// the domain's SYSVOL; a backup made by Backup is imported by its backup id.
    /// </summary>
    public class GpoManager : IGpoManager
    {
        /// <summary>
        /// Client-side extension and tool ids of the registry and scripts settings, in the order
        /// the extension lists of a policy keep them.
        /// </summary>
        private const string RegistryExtension = "[{35378EAC-683F-11D2-A89A-00C04FBBCFA2}{0F6B957D-509E-11D1-A7CC-0000F87571E3}]";
        private const string ScriptsExtension = "[{42B5FAAE-6536-11D2-AE5A-0000F87571E3}{40B6664F-4972-11D1-A7CA-0000F87571E3}]";
        private const string LoopbackKey = @"Software\Policies\Microsoft\Windows\System";
        /// <summary>
        /// Value names under this key are the property names of the backup, e.g. "IniPath".
        /// </summary>
        private const string ClientSettingsKey = @"Software\Policies\ProfileUnity";

        private readonly ILogManager _logManager;
        private readonly IActiveDirectoryProuSettings _activeDirectoryProuSettings;

        public GpoManager(ILogManager logManager, IActiveDirectoryProuSettings activeDirectoryProuSettings)
        {
            _logManager = logManager;
            _activeDirectoryProuSettings = activeDirectoryProuSettings;
        }

        /// <summary>
        /// The configured domain when it is non-empty, otherwise the domain from
        /// EnvironmentUtility.
        /// </summary>
        private string DomainName => _activeDirectoryProuSettings?.Domain.IsNotEmpty() == true ? _activeDirectoryProuSettings.Domain : EnvironmentUtility.DomainName;

        /// <summary>
        /// Each access makes a new GPM instance; the ProgID lookup throws if the component is not
        /// registered.
        /// </summary>
        private static dynamic Gpm => Activator.CreateInstance(Type.GetTypeFromProgID("GPMgmt.GPM", true));

        private dynamic Domain
        {
            get
            {
                var gpm = Gpm;
                // No domain controller is named; the UseAnyDC flag lets any one of them serve the
                // request.
                return gpm.GetDomain(DomainName, "", gpm.GetConstants().UseAnyDC);
            }
        }

        public void Backup(string id, string directory = @"")
        {
            _logManager.Info("Backing up GPO {0} to {1}", id, directory);
            // A relative directory is resolved against the current directory before it reaches the
            // COM call; the empty second argument is the backup's comment.
            dynamic result = GetGpo(id).Backup(Path.GetFullPath(directory), "");
            result.OverallStatus();
        }

        public object GenerateReport(string id)
        {
            // Asks for the report in XML form; Result holds it once the status has been checked.
            dynamic result = GetGpo(id).GenerateReport(Gpm.GetConstants().ReportXML);
            result.OverallStatus();
            return result.Result;
        }

        public IGpo Create(string displayName)
        {
            _logManager.Info("Creating GPO '{0}' in {1}", displayName, DomainName);
            var gpo = Domain.CreateGPO();
            gpo.DisplayName = displayName;
            return ToGpo(gpo);
        }

        public void Delete(string id)
        {
            _logManager.Info("Deleting GPO {0}", id);
            GetGpo(id).Delete();
        }

        public IEnumerable<IGpo> GetAll()
        {
            return Search(null, null);
        }

        /// <summary>
        /// With a backup id, the backup of that id in the directory; without one, the template in
        /// the directory.
        /// </summary>
        public void Import(string id, string directory, string backupId = @"")
        {
            // Resolved before either branch, so an unknown id fails before anything is read or
            // copied.
            var gpo = GetGpo(id);
            if (backupId.IsNotEmpty())
            {
                _logManager.Info("Importing backup {0} from {1} into GPO {2}", backupId, directory, id);
                // Finds the backup by id in the given backup directory; Import is called with no
                // flags.
                var backup = Gpm.GetBackupDir(Path.GetFullPath(directory)).GetBackup(backupId);
                dynamic result = gpo.Import(0, backup);
                result.OverallStatus();
                return;
            }

            // gpo.Path is the policy's Active Directory path, so this entry is its
            // groupPolicyContainer object, whose gPCFileSysPath names its SYSVOL folder.
            using (var entry = new DirectoryEntry("LDAP://" + (string)gpo.Path))
            {
                var fileSysPath = (string)entry.Properties["gPCFileSysPath"].Value;
                _logManager.Info("Importing template {0} into GPO {1} at {2}", directory, id, fileSysPath);
                DirectoryUtility.DirectoryCopy(directory, fileSysPath);

                // The version counts user changes in its high word and computer changes in its
                // low word; clients reapply a policy when its version grows.
                var version = Convert.ToInt32(entry.Properties["versionNumber"].Value ?? 0);
                // Each side present in the template bumps its own half. Version 0x00020003 with
                // both folders becomes 0x00030004, and with only Machine it becomes 0x00020004. An
                // absent side keeps its extension list and count.
                var machine = Path.Combine(directory, "Machine");
                var user = Path.Combine(directory, "User");
                if (Directory.Exists(machine))
                {
                    // Replaced, not merged, with the list built from the template's files.
                    entry.Properties["gPCMachineExtensionNames"].Value = ExtensionNames(machine);
                    version += 1;
                }
                if (Directory.Exists(user))
                {
                    entry.Properties["gPCUserExtensionNames"].Value = ExtensionNames(user);
                    version += 0x10000;
                }
                entry.Properties["versionNumber"].Value = version;
                // Active Directory and GPT.INI get the same version; GPT.INI is rewritten whole,
                // holding only the General section.
                entry.CommitChanges();
                File.WriteAllText(Path.Combine(fileSysPath, "GPT.INI"), $"[General]\r\nVersion={version}\r\n");
            }
        }

        public void Link(string id, string ou)
        {
            _logManager.Info("Linking GPO {0} to {1}", id, ou);
            // Position -1 appends the new link after the container's existing links.
            Domain.GetSOM(ou).CreateGPOLink(-1, GetGpo(id));
        }

        /// <summary>
        /// Writes the template's file tree: the startup scripts under Machine, the logoff scripts
        /// under User (PowerShell scripts in psscripts.ini, others in scripts.ini, both in UTF-16),
        /// and the loopback switch and the client's settings in Machine\Registry.pol.
        /// </summary>
        public void PrepareProfileUnityTemplate(string directory, IProfileUnityGpoBackup profileUnityGpoBackup)
        {
            // Startup scripts go to Machine\Scripts\Startup and logoff scripts to
            // User\Scripts\Logoff; each call writes nothing when its list is empty.
            WriteScripts(Path.Combine(directory, "Machine", "Scripts"), "Startup", "StartExecutePSFirst", profileUnityGpoBackup.StartupScripts, profileUnityGpoBackup.StartupScriptOrder);
            WriteScripts(Path.Combine(directory, "User", "Scripts"), "Logoff", "EndExecutePSFirst", profileUnityGpoBackup.LogoffScripts, profileUnityGpoBackup.LogoffScriptOrder);

            // Loopback is added only when enabled; each client setting is added only when its text
            // is non-empty.
            var registry = new PolicyRegistryFile();
            if (profileUnityGpoBackup.EnableLoopback)
                registry.AddDword(LoopbackKey, "UserPolicyMode", 1);
            registry.AddString(ClientSettingsKey, nameof(profileUnityGpoBackup.IniPath), profileUnityGpoBackup.IniPath);
            registry.AddString(ClientSettingsKey, nameof(profileUnityGpoBackup.MqConnectionString), profileUnityGpoBackup.MqConnectionString);
            registry.AddString(ClientSettingsKey, nameof(profileUnityGpoBackup.S3StorageCredentials), profileUnityGpoBackup.S3StorageCredentials);
            registry.AddString(ClientSettingsKey, nameof(profileUnityGpoBackup.AzureStorageCredentials), profileUnityGpoBackup.AzureStorageCredentials);
            registry.AddString(ClientSettingsKey, nameof(profileUnityGpoBackup.GoogleStorageCredentials), profileUnityGpoBackup.GoogleStorageCredentials);
            // With no entries no Registry.pol is written, so on import the Machine side lacks the
            // registry extension. Machine is created here since WriteScripts makes no folders when
            // there are no startup scripts.
            if (registry.Count > 0)
            {
                Directory.CreateDirectory(Path.Combine(directory, "Machine"));
                File.WriteAllBytes(Path.Combine(directory, "Machine", "Registry.pol"), registry.ToArray());
            }
        }

        public IEnumerable<IGpo> SearchByDisplayName(string filterPattern)
        {
            return Search("SearchPropertyGPODisplayName", filterPattern);
        }

        public IGpo SearchById(string id)
        {
            // Ids are matched exactly; the first match is returned, or null when none.
            return Search("SearchPropertyGPOID", id).FirstOrDefault();
        }

        private dynamic GetGpo(string id)
        {
            try
            {
                return Domain.GetGPO(id);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw new CouldNotFindGpoException($"GPO {id} not found: {e.Message}");
            }
        }

        /// <summary>
        /// All policies, or those whose property contains (display name) or equals (id) the value.
        /// </summary>
        private List<IGpo> Search(string property, string value)
        {
            var gpm = Gpm;
            var constants = gpm.GetConstants();
            var criteria = gpm.CreateSearchCriteria();
            // Any other property, including null from GetAll, adds no criteria, so every policy of
            // the domain is returned.
            if (property == "SearchPropertyGPODisplayName")
                criteria.Add(constants.SearchPropertyGPODisplayName, constants.SearchOpContains, value);
            else if (property == "SearchPropertyGPOID")
                criteria.Add(constants.SearchPropertyGPOID, constants.SearchOpEquals, value);

            var gpos = new List<IGpo>();
            var found = gpm.GetDomain(DomainName, "", constants.UseAnyDC).SearchGPOs(criteria);
            // The collection's items are numbered from 1.
            for (var i = 1; i <= (int)found.Count; i++)
            {
                gpos.Add(ToGpo(found.Item(i)));
            }
            return gpos;
        }

        private static IGpo ToGpo(dynamic gpo)
        {
            return new Gpo { DisplayName = (string)gpo.DisplayName, Id = (string)gpo.ID };
        }

        private static string ExtensionNames(string directory)
        {
            // Registry first, then scripts. A side with Registry.pol and a Scripts folder gets
            // both bracketed pairs, and one with neither gets an empty string.
            return (File.Exists(Path.Combine(directory, "Registry.pol")) ? RegistryExtension : "")
                   + (Directory.Exists(Path.Combine(directory, "Scripts")) ? ScriptsExtension : "");
        }

        private static void WriteScripts(string directory, string section, string orderKey, GpoScript[] scripts, GpoScriptOrderType order)
        {
            // Nothing is written, not even folders, for a null or empty list.
            if (scripts == null || scripts.Length == 0)
                return;

            Directory.CreateDirectory(Path.Combine(directory, section));
            WriteScriptsIni(Path.Combine(directory, "scripts.ini"), section, scripts.Where(x => x.Type == GpoScriptType.Script).ToList(), null);
            // NotSet writes no ScriptsConfig; PowerShellFirst gives e.g.
            // "StartExecutePSFirst=true", and any other order gives "false". With an order set,
            // psscripts.ini is written even without PowerShell scripts.
            var powerShellFirst = order == GpoScriptOrderType.NotSet ? null : $"{orderKey}={(order == GpoScriptOrderType.PowerShellFirst).ToString().ToLower()}";
            WriteScriptsIni(Path.Combine(directory, "psscripts.ini"), section, scripts.Where(x => x.Type == GpoScriptType.PowerShell).ToList(), powerShellFirst);
        }

        private static void WriteScriptsIni(string file, string section, List<GpoScript> scripts, string scriptsConfig)
        {
            if (scripts.Count == 0 && scriptsConfig == null)
                return;

            var ini = new StringBuilder();
            if (scripts.Count > 0)
            {
                ini.Append($"\r\n[{section}]\r\n");
                for (var i = 0; i < scripts.Count; i++)
                {
                    // Entries are numbered from 0 within the section, e.g. "0CmdLine=a.cmd" and
                    // "0Parameters=/q" for the first script.
                    ini.Append($"{i}CmdLine={scripts[i].CmdLine}\r\n{i}Parameters={scripts[i].Parameters}\r\n");
                }
            }
            if (scriptsConfig != null)
                ini.Append($"\r\n[ScriptsConfig]\r\n{scriptsConfig}\r\n");
            File.WriteAllText(file, ini.ToString(), Encoding.Unicode);
        }

        private class Gpo : IGpo
        {
            public string DisplayName { get; set; }
            public string Id { get; set; }
        }
    }
}
