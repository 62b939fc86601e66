/*
 * Gathers installer helpers: status and progress messages sent through a Windows Installer
 * Session, msiexec runs, environment and folder paths, file clean-up, credential masking in URLs,
 * and null-tolerant string comparisons. The service helpers all read a service's ImagePath through
 * GetExecutablePath and then match one of the static regexes against it to pull out a MongoDB
 * path. Most path properties forward to EnvironmentUtility or FileUtility.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Deployment.WindowsInstaller;
using ProfileUnity.Public.Utility;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace ProfileUnity.Installer.Tools
{
    /// <summary>
    /// Host, FQDN and domain come from EnvironmentUtility, which caches them on first use, so later
    /// network changes are not seen.
    /// </summary>
    internal static class Utility
    {
        /// <summary>
        /// Sends an ActionData message whose three fields hold a name, the status text and a
        /// template. It then pumps the WinForms message queue so a dialog in this process can
        /// repaint before the next step.
        /// </summary>
        internal static void StatusMessage(Session session, string status)
        {
            var record = new Record(3)
            {
                [1] = "callAddProgressInfo", [2] = status, [3] = "Incrementing tick [1] of [2]"
            };
            session.Message(InstallMessage.ActionData, record);
            Application.DoEvents();
        }

        internal static MessageResult IncrementProgressBar(Session session, int progressPercentage)
        {
            // In a Windows Installer Progress record, field 1 = 2 advances the bar by the number
            // of ticks in field 2. That makes progressPercentage a tick count against the total
            // set in ResetProgressBar, not a percentage by itself.
            var record = new Record(3)
            {
                [1] = 2, [2] = progressPercentage, [3] = 0
            };
            return session.Message(InstallMessage.Progress, record);
        }

        internal static MessageResult ResetProgressBar(Session session, int totalStatements)
        {
            // Field 1 = 0 resets the bar and field 2 sets its total ticks; for example, a total of
            // 200 followed by IncrementProgressBar(session, 50) fills a quarter of the bar.
            var record = new Record(3);
            record[1] = 0;
            record[2] = totalStatements;
            record[3] = 0;    // 0-Forwards, 1-Backwards
            return session.Message(InstallMessage.Progress, record);
        }

        /// <summary>
        /// Runs msiexec with the default shell execute and waits until it exits before reading
        /// ExitCode.
        /// </summary>
        internal static int RunMsi(string tempDirectory, string arguments)
        {
            var installResult = 0;
            using (var p = new Process())
            {
                p.StartInfo.FileName = "msiexec.exe";
                p.StartInfo.WorkingDirectory = tempDirectory;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Verb = "runas";
                p.Start();
                // Waits with no timeout, so the caller blocks until msiexec ends.
                p.WaitForExit();
                installResult = p.ExitCode;  
                p.Close();        
            }
            return installResult;
        }

        public static string UserDir
        {
            get { return EnvironmentUtility.UserDir; }
        }

        public static string WinDir
        {
            get { return EnvironmentUtility.WinDir; }
        }

        public static string SystemProfile
        {
            get
            {
                // When running as NT Service running as NT AUTHORITY/System
                return Path.Combine(WinDir, @"System32\config\systemprofile\");
            }
        }

        public static string RabbitSystemProfile
        {
            get
            {
                //C:\Windows\System32\config\systemprofile\AppData\Roaming\RabbitMQ
                return Path.Combine(SystemProfile, @"AppData\Roaming\RabbitMQ");
            }
        }

        public static string AppData
        {
            get { return EnvironmentUtility.AppData; }
        }

        public static string ExecutableDirectory
        {
            // Built on ExecutableFullPath, so each call looks the executable up again.
            get { return Directory.GetParent(ExecutableFullPath).FullName; }
        }

        public static string ExecutableFilename
        {
            get { return EnvironmentUtility.ExecutableFilename; }
        }

        public static string DomainName
        {
            get { return EnvironmentUtility.DomainName; }
        }

        public static string ExecutableFullPath
        {
            get { return EnvironmentUtility.ExecutableFullPath; }
        }

        public static string Fqdn
        {
            get { return EnvironmentUtility.Fqdn; }
        }

        public static string HostName
        {
            get { return EnvironmentUtility.HostName; }
        }

        public static string ProgramFiles
        {
            // Returns null when the variable is not defined, as ProgramW6432 is not on 32-bit
            // Windows.
            get { return Environment.GetEnvironmentVariable("programw6432"); }
        }

        public static string ProgramFiles86
        {
            get { return Environment.GetEnvironmentVariable("programfiles(x86)"); }
        }

        public static string SystemRoot
        {
            get { return Environment.GetEnvironmentVariable("systemroot"); }
        }

        public static string MachineName
        {
            get { return EnvironmentUtility.MachineName; }
        }

        public static void WriteAllText(string path, string contents)
        {
            FileUtility.WriteAllText(path, contents);
        }

        public static string FindFirst(string filenamePattern, params string[] directoriesToSearch)
        {
            return FileUtility.FindFirst(filenamePattern, directoriesToSearch);
        }

        public static void CopyReadOnlyFile(string sourceFileName, string destFileName, bool overwrite = false)
        {
            FileUtility.CopyReadOnlyFile(sourceFileName, destFileName, overwrite);
        }

        public static void DeleteReadOnlyFile(string path)
        {
            FileUtility.DeleteReadOnlyFile(path);
        }

        /// <summary>
        /// Turns mongo shell output into JSON-like text by dropping the ISODate, Timestamp,
        /// NumberLong and ObjectId wrappers. Since . does not match a newline, each replacement
        /// stays within one line, and the greedy .* runs to the last ) on that line.
        /// </summary>
        public static string ToJsonFromMongo(this string value)
        {
            value = Regex.Replace(value, @"(ISODate\()(.*)(\))", "$2");
            // Timestamp keeps only its leading digits, so Timestamp(1500, 3) becomes 1500;
            // NumberLong(42) becomes 42, and ObjectId("ab") becomes "ab" with its quotes.
            value = Regex.Replace(value, @"(Timestamp\()(\d*)(.*\))", "$2");
            value = Regex.Replace(value, @"(NumberLong\()(.*)(\))", "$2");
            value = Regex.Replace(value, @"(ObjectId\()(.*)(\))", "$2");
            return value;
        }

        public static void DeleteAll(string directory, string pattern, Session logManager)
        {
            var dir = new DirectoryInfo(directory);
            // Searches only the top directory; logManager may be null, and then files are deleted
            // without logging.
            foreach (var file in dir.GetFiles(pattern))
            {
                logManager?.Log("Deleting file: {0}", file.FullName);
                file.Delete();
            }
        }

        public static string GetMongoPath(this ServiceController ntService, Session logManager)
        {
            // Takes everything up to mongod.exe and drops an optional leading quote:
            // "C:\Mongo\bin\mongod.exe" --dbpath D gives C:\Mongo\bin\mongod.exe. No match gives
            // an empty string.
            Match match = _exePathRegex.Match(GetExecutablePath(ntService, logManager));
            return !match.Success ? "" : Environment.ExpandEnvironmentVariables(match.Groups[1].Value);
        }

        public static string GetDbPath(this ServiceController ntService, Session logManager)
        {
            // With a quoted value, the lazy first alternative stops at the closing quote, so
            // --dbpath "D:\data" --port 1 gives D:\data.
            Match match = _dbPathRegex.Match(GetExecutablePath(ntService, logManager));
            return !match.Success ? "" : Environment.ExpandEnvironmentVariables(match.Groups["dbPath"].Value);
        }

        public static string GetExecutablePath(this ServiceController serviceController, Session logManager)
        {
            RegistryKey rk = Registry.LocalMachine;
            string executablePath = "";
            try
            {
                string sKey = @"SYSTEM\CurrentControlSet\Services\" + serviceController.ServiceName;
                // If the service key is missing, OpenSubKey returns null and reading ImagePath
                // throws; the catch then leaves executablePath empty.
                using (RegistryKey sk = rk.OpenSubKey(sKey))
                {
                    executablePath = sk.GetValue("ImagePath").ToString();
                    sk.Close();
                }
            } catch (Exception exception) {
                // Unlike DeleteAll, both log calls here dereference logManager, so it must not be
                // null.
                logManager.Log("GetExecutablePath-> exception: " + exception.Message);
                //don't worry, because if there is an exception, we'll just return ""
            }
            logManager.Log("GetExecutablePath-> finished registry check - value is " + executablePath);
            return Environment.ExpandEnvironmentVariables(executablePath);
        }

        public static string GetConfigurationPath(this ServiceController ntService, Session logManager)
        {
            // Example: --config "C:\mongod.cfg" gives C:\mongod.cfg through the first alternative,
            // which runs to the last quote on the line.
            Match match = _cfgRegex.Match(GetExecutablePath(ntService, logManager));
            return !match.Success ? "" : Environment.ExpandEnvironmentVariables(match.Groups["cfg"].Value);
        }

        /// <summary>
        /// Matches gs, azure or s3 URLs that carry credentials: group 1 is the scheme with ://,
        /// group 2 the user with its colon, group 3 the password, and group 4 everything after the
        /// @.
        /// </summary>
        static readonly Regex _cloudUrlParse = new Regex("((?:gs|azure|s3)://)((?:.*):)(.*)@(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex UrlParse = GARRETEC.Public.Extensions.StringExtensions.UrlParse;

        static readonly Regex _cfgRegex = new Regex("(--config \\\"*(?<cfg>.*)\\\"|--config \\\"*(?<cfg>.*) |--config \\\"*(?<cfg>.*)\\r\\n)", RegexOptions.IgnoreCase);

        static readonly Regex _dbPathRegex = new Regex("(--dbpath \\\"*(?<dbPath>.*?)\\\"|--dbpath \\\"*(?<dbPath>.*) |--dbpath \\\"*(?<dbPath>.*)\\r\\n)", RegexOptions.IgnoreCase);

        static readonly Regex _exePathRegex = new Regex(@"\""{0,1}(.*mongod.exe)\""{0,1}", RegexOptions.IgnoreCase);


        internal static string MaskUri(this string value, string mask = "<masked_pwd>")
        {
            // Replaces each match with group 1, a {0} placeholder and group 3 of the shared
            // UrlParse pattern, which F then fills with mask. Text that does not match is returned
            // unchanged.
            return !UrlParse.Match(value).Success ? value : UrlParse.Replace(value, "$1{0}$3").F(mask);
        }

        internal static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter)
        {
            // Copies source into a List<TS> first, so it is enumerated once; a null source throws
            // ArgumentNullException.
            return new List<TS>(source).ConvertAll(converter);
        }

        internal static Uri ToUri(this string value)
        {
            var prefix = "";
            if (!value.Contains("://"))
                prefix = "http://";
            return new UriBuilder(prefix + value).Uri;
        }

        internal static bool EqualsIc(this string source, string target)
        {
            // Two nulls count as equal and one null as unequal; otherwise the comparison ignores
            // case under the invariant culture.
            if (source == null && target == null)
                return true;
            if (source == null)
                return false;
            if (target == null)
                return false;
            return source.Equals(target, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static string F(this string s, params object[] args)
        {
            // With no arguments the string is returned untouched, so text that holds braces is not
            // passed to string.Format.
            return args.Length >= 1 ? string.Format(s, args) : s;
        }

        internal static int IndexOfIc(this string source, string target)
        {
            // Any null input, including two nulls, gives -1, the same as not found.
            if (source == null && target == null)
                return -1;
            if (source == null)
                return -1;
            if (target == null)
                return -1;
            return source.IndexOf(target, StringComparison.InvariantCultureIgnoreCase);
        }

        internal static string UsernameWithoutDomain(this string value)
        {
            if (value == null)
                return null;
            if (!value.Contains("@"))
                return value;
            // Cuts at the first @, so user@corp gives user; text without @ is returned whole, and
            // null stays null.
            return value.Substring(0, value.IndexOfIc("@"));
        }

        internal static string MaskCloudUrl(this string value, string mask = "<masked>")
        {
            return !_cloudUrlParse.Match(value).Success ? value : _cloudUrlParse.Replace(value, "$1$2" + mask + "@$4");
        }

        internal static bool IsEmpty(this string s)
        {
            // Whitespace-only text counts as empty, and null is accepted because an extension
            // method can be called on a null reference.
            return String.IsNullOrWhiteSpace(s);
        }

        internal static bool IsNotEmpty(this string s)
        {
            return !s.IsEmpty();
        }

        /// <summary>
        /// Deletes the top-level files and, recursively, the subdirectories of directory, but keeps
        /// the directory itself and any entry whose name matches an exception list. The default
        /// CurrentCulture comparison is case-sensitive, so with a fileExceptions entry of keep.txt,
        /// a file named Keep.txt is still deleted.
        /// </summary>
        internal static void Empty(this System.IO.DirectoryInfo directory, IList<string> fileExceptions = null, IList<string> directoryExceptions = null, StringComparison comparison = StringComparison.CurrentCulture)
        {
            foreach (var file in directory.GetFiles())
            {
                if (fileExceptions == null || !fileExceptions.Any(f => f.Equals(file.Name, comparison)))
                    file.Delete();
            }
            foreach (var subDirectory in directory.GetDirectories())
            {
                if (directoryExceptions == null || !directoryExceptions.Any(d => d.Equals(subDirectory.Name, comparison)))
                    subDirectory.Delete(true);
            }
        }

        public static bool ContainsIc(this string source, string target)
        {
            // Unlike EqualsIc, two nulls give false here. An empty target gives true because
            // IndexOf finds it at 0, and the search is ordinal, ignoring case.
            if (source == null && target == null)
                return false;
            if (source == null)
                return false;
            if (target == null)
                return false;
            return source.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
