/*
 * Writes the policy template into a temporary folder with GpoManager.PrepareProfileUnityTemplate
 * and reads the files back. Scripts are split into lists by machine or user and by script kind,
 * and the machine Registry.pol holds the loopback and ini path settings. The input comes from a
 * small local implementation of IProfileUnityGpoBackup.
 */
using System.IO;
using System.Text;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.GroupPolicy;
using ProfileUnity.WindowsManagement.GroupPolicy;

namespace ProfileUnity.Tests.GroupPolicy
{
    /// <summary>
    /// The policy template written before a new policy object is imported.
    /// </summary>
    public class GpoTemplateTests
    {
        [Fact]
        public void TemplateHoldsTheScriptsByKindAndTheRegistrySettings()
        {
            var folder = System.IO.Directory.CreateTempSubdirectory("h001b-gpo").FullName;
            // Two startup scripts of different kinds and one logoff batch script; only the startup
            // order is set, to PowerShell first.
            var backup = new GpoBackup
            {
                EnableLoopback = true,
                IniPath = @"\\server\share\client.ini",
                StartupScripts = new[]
                {
                    new GpoScript { CmdLine = @"\\server\share\start.cmd", Parameters = "/quiet" },
                    new GpoScript { CmdLine = @"\\server\share\start.ps1", Type = GpoScriptType.PowerShell }
                },
                StartupScriptOrder = GpoScriptOrderType.PowerShellFirst,
                LogoffScripts = new[] { new GpoScript { CmdLine = @"\\server\share\end.cmd" } }
            };

            new GpoManager(null, null).PrepareProfileUnityTemplate(folder, backup);

            // Each kind is numbered from 0 in its own file, so the batch and the PowerShell
            // startup scripts are both entry 0; the files are UTF-16 and begin with a blank line.
            Assert.Equal("\r\n[Startup]\r\n0CmdLine=\\\\server\\share\\start.cmd\r\n0Parameters=/quiet\r\n",
                File.ReadAllText(Path.Combine(folder, "Machine", "Scripts", "scripts.ini"), Encoding.Unicode));
            // An unset Parameters is written as an empty value, and the PowerShell-first order
            // appears only in psscripts.ini, as StartExecutePSFirst=true.
            Assert.Equal("\r\n[Startup]\r\n0CmdLine=\\\\server\\share\\start.ps1\r\n0Parameters=\r\n\r\n[ScriptsConfig]\r\nStartExecutePSFirst=true\r\n",
                File.ReadAllText(Path.Combine(folder, "Machine", "Scripts", "psscripts.ini"), Encoding.Unicode));
            Assert.Contains("[Logoff]", File.ReadAllText(Path.Combine(folder, "User", "Scripts", "scripts.ini"), Encoding.Unicode));
            // With no PowerShell logoff scripts, no user psscripts.ini is written.
            Assert.False(File.Exists(Path.Combine(folder, "User", "Scripts", "psscripts.ini")));

            var registry = File.ReadAllBytes(Path.Combine(folder, "Machine", "Registry.pol"));
            // Registry.pol starts with the ASCII PReg signature and a four-byte version, followed
            // by UTF-16 entries in the bracketed key;value;type;size;data layout.
            Assert.Equal("PReg\u0001\0\0\0", Encoding.ASCII.GetString(registry, 0, 8));
            var entries = Encoding.Unicode.GetString(registry, 8, registry.Length - 8);
            // The loopback setting is written first, as UserPolicyMode under the System policy
            // key.
            Assert.StartsWith("[Software\\Policies\\Microsoft\\Windows\\System\0;UserPolicyMode\0;\u0004\0;\u0004\0;\u0001\0]", entries);
            // IniPath is stored as a string entry whose data is the UNC path ended by a null
            // character.
            Assert.Contains("IniPath\0;\u0001\0;", entries);
            Assert.Contains("\\\\server\\share\\client.ini\0]", entries);
        }

        private class GpoBackup : IProfileUnityGpoBackup
        {
            /// <summary>
            /// The storage credentials default to empty strings, since the test sets none of them.
            /// </summary>
            public string AzureStorageCredentials { get; set; } = "";
            public bool EnableLoopback { get; set; }
            public string GoogleStorageCredentials { get; set; } = "";
            public string IniPath { get; set; }
            public GpoScriptOrderType LogoffScriptOrder { get; set; }
            public GpoScript[] LogoffScripts { get; set; }
            public string MqConnectionString { get; set; }
            public string S3StorageCredentials { get; set; } = "";
            public GpoScriptOrderType StartupScriptOrder { get; set; }
            public GpoScript[] StartupScripts { get; set; }
        }
    }
}
