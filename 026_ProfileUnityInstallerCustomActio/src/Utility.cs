using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ProfileUnity.Installer.CustomActions.Commands;
using Microsoft.Win32;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Installer.CustomActions
{
	internal static partial class Utility
	{
		/// <summary>
		/// Waits until msiexec exits, then reads the exit code.
		/// </summary>
		internal static int RunMsi(string tempDirectory, string arguments)
		{
			var exitCode = 0;
			using (Process process = new Process())
			{
				process.StartInfo.FileName = "msiexec.exe";
				process.StartInfo.WorkingDirectory = tempDirectory;
				process.StartInfo.Arguments = arguments;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.Verb = "runas";
				process.Start();
				process.WaitForExit();
				exitCode = process.ExitCode;
				process.Close();
			}

			return exitCode;
		}

		internal static void Log(MsiSession session, string message, MsiSession.InstallMessage messageType)
		{
			// A null session is allowed here, so callers without an installer session can still
			// call Log.
			if (null == session)
			{
				return;
			}

			session.Log(message, messageType);
		}

		/// <summary>
		/// UserDir, possibly Home directory.
		/// </summary>
		/// <value>The userdir.</value>
		public static string UserDir => EnvironmentUtility.UserDir;

		/// <summary>
		/// Gets the windir.
		/// </summary>
		/// <value>The windir.</value>
		public static string WinDir => EnvironmentUtility.WinDir;

		/// <summary>
		/// Gets the system profile directory.
		/// </summary>
		/// <value>The system profile directory.</value>
		public static string SystemProfile => Path.Combine(WinDir, @"System32\config\systemprofile\");

		/// <summary>
		/// Gets the Rabbit directory in System's Profile.
		/// </summary>
		public static string RabbitSystemProfile => Path.Combine(SystemProfile, @"AppData\Roaming\RabbitMQ");

		/// <summary>
		/// Gets the appdata.
		/// </summary>
		/// <value>The appdata.</value>
		public static string AppData => EnvironmentUtility.AppData;

		/// <summary>
		/// Gets the directory of the running executable.
		/// </summary>
		/// <value>The runnable folder.</value>
		public static string ExecutableDirectory => Directory.GetParent(ExecutableFullPath).FullName;

		/// <summary>
		/// Gets the name of the executable file.
		/// </summary>
		/// <value>The name of the executable file.</value>
		public static string ExecutableFilename => EnvironmentUtility.ExecutableFilename;

		/// <summary>
		/// Current domain the machine is a part of. Or, empty string it it is not a part of AD.
		/// </summary>
		/// <value>The name of the domain.</value>
		public static string DomainName => EnvironmentUtility.DomainName;

		/// <summary>
		/// The executable full path.
		/// </summary>
		/// <value>The executable full path.</value>
		public static string ExecutableFullPath => EnvironmentUtility.ExecutableFullPath;

		/// <summary>
		/// Gets the fqdn.  Fully-qualified domain name.
		/// </summary>
		/// <value>The fqdn.</value>
		public static string Fqdn => EnvironmentUtility.Fqdn;

		/// <summary>
		/// Gets the name of the host.
		/// </summary>
		/// <value>The name of the host.</value>
		public static string HostName => EnvironmentUtility.HostName;

		/// <summary>
		/// Program Files x64 path.
		/// </summary>
		/// <value>The program files.</value>
		public static string ProgramFiles => Environment.GetEnvironmentVariable("programw6432");

		/// <summary>
		/// Program Files (x86) path.
		/// </summary>
		/// <value>The program files86.</value>
		public static string ProgramFiles86 => Environment.GetEnvironmentVariable("programfiles(x86)");

		/// <summary>
		/// System root directory
		/// </summary>
		/// <value>The system root.</value>
		public static string SystemRoot => Environment.GetEnvironmentVariable("systemroot");

		/// <summary>
		/// Name of the Machine
		/// </summary>
		public static string MachineName => EnvironmentUtility.MachineName;

		/// <summary>
		/// Creates any missing parent folders first, so File.WriteAllText does not fail on a new
		/// path.
		/// </summary>
		public static void WriteAllText(string path, string contents) => FileUtility.WriteAllText(path, contents);

		/// <summary>
		/// Directories are searched in the order given. Returns null when nothing matches anywhere.
		/// </summary>
		public static string FindFirst(string filenamePattern, params string[] directoriesToSearch) => FileUtility.FindFirst(filenamePattern, directoriesToSearch);

		public static void CopyReadOnlyFile(string sourceFileName, string destFileName, bool overwrite = false) => FileUtility.CopyReadOnlyFile(sourceFileName, destFileName, overwrite);

		/// <summary>
		/// Same as File.Delete(), but removes the read only attribute first
		/// </summary>
		/// <param name="path"></param>
		public static void DeleteReadOnlyFile(string path) => FileUtility.DeleteReadOnlyFile(path);

		/// <summary>
		/// Only the top level of the folder is searched. The session may be null; deletion still
		/// happens without logging.
		/// </summary>
		public static void DeleteAll(string directory, string pattern, MsiSession session)
		{
			var directoryInfo = new DirectoryInfo(directory);
			var files = directoryInfo.GetFiles(pattern);
			foreach (var fileInfo in files)
			{
				session?.Log("Deleting file: " + fileInfo.FullName, MsiSession.InstallMessage.INFO);
				fileInfo.Delete();
			}
		}

		/// <summary>
		/// Strips shell wrappers so the text parses as JSON. Example: NumberLong(42) becomes 42,
		/// and Timestamp(5, 1) keeps only the leading digits, 5.
		/// </summary>
		public static string ToJsonFromMongo(this string value)
		{
			value = Regex.Replace(value, "(ISODate\\()(.*)(\\))", "$2");
			value = Regex.Replace(value, "(Timestamp\\()(\\d*)(.*\\))", "$2");
			value = Regex.Replace(value, "(NumberLong\\()(.*)(\\))", "$2");
			value = Regex.Replace(value, "(ObjectId\\()(.*)(\\))", "$2");
			return value;
		}

		/// <summary>
		/// Greedy: matches everything up to the last "mongod.exe" in the service's ImagePath.
		/// </summary>
		private static readonly Regex _exePathRegex = new Regex(
			"\"{0,1}(.*mongod.exe)\"{0,1}",
			RegexOptions.IgnoreCase);

		public static string GetMongoPath(string serviceName, MsiSession session)
		{
			var result = _exePathRegex.Match(GetExecutablePath(serviceName, session));
			if (!result.Success)
			{
				return "";
			}

			var val = result.Groups[1].Value;
			return Environment.ExpandEnvironmentVariables(val);
		}

		/// <summary>
		/// A quoted path ends at the closing quote. Without quotes, the path stops at the first
		/// whitespace.
		/// </summary>
		private static readonly Regex _dbPathRegex = new Regex(
			@"--dbpath\s+(?:""(?<dbPath>[^""]+)""|(?<dbPath>[^\s""]+))",
			RegexOptions.IgnoreCase);

		public static string GetDbPath(string serviceName, MsiSession session)
		{
			var result = _dbPathRegex.Match(GetExecutablePath(serviceName, session));
			if (!result.Success)
			{
				return "";
			}

			var val = result.Groups["dbPath"].Value;
			return Environment.ExpandEnvironmentVariables(val);
		}

		/// <summary>
		/// Returns "" when the service key or ImagePath value is missing. Registry errors are
		/// logged, not thrown. Unlike Log, this requires a non-null session.
		/// </summary>
		public static string GetExecutablePath(string serviceName, MsiSession session)
		{
			var path = "";
			try
			{
				using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + serviceName))
				{
					if (key != null)
					{
						path = key.GetValue("ImagePath")?.ToString() ?? "";
					}
				}
			}
			catch (Exception ex)
			{
				session.Log("GetExecutablePath-> exception: " + ex.Message, MsiSession.InstallMessage.INFO);
			}

			session.Log("GetExecutablePath-> CA finished registry check - value is " + path,
				MsiSession.InstallMessage.INFO);
			return Environment.ExpandEnvironmentVariables(path);
		}

		/// <summary>
		/// Example: --config "C:\My Data\mongod.cfg" gives C:\My Data\mongod.cfg. Without quotes,
		/// the path stops at the first whitespace.
		/// </summary>
		private static readonly Regex _cfgRegex = new Regex(
			@"--config\s+(?:""(?<cfg>[^""]+)""|(?<cfg>\S+))",
			RegexOptions.IgnoreCase);

		public static string GetConfigurationPath(string serviceName, MsiSession session)
		{
			// getting mongo.conf path: from mongoD.exe value in registry
			var filePathResult = _cfgRegex.Match(GetExecutablePath(serviceName, session));

			if (!filePathResult.Success)
			{
				return "";
			}

			var val = filePathResult.Groups["cfg"].Value;
			return Environment.ExpandEnvironmentVariables(val);
		}

		private static readonly Regex _cloudUrlParse =
			new Regex("((?:gs|azure|s3)://)((?:.*):)(.*)@(.*)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

		private static readonly Regex UrlParse = GARRETEC.Public.Extensions.StringExtensions.UrlParse;

		internal static string MaskUri(this string value, string mask = "<masked_pwd>")
		{
			var maskedVal = UrlParse.Match(value);
			if (!maskedVal.Success)
			{
				return value;
			}

			return string.Format(UrlParse.Replace(value, "$1{0}$3"), mask);
		}

		internal static List<T> ConvertAll<TS, T>(this IEnumerable<TS> source, Converter<TS, T> converter)
		{
			return new List<TS>(source).ConvertAll(converter);
		}


		/// <summary>
		/// Convert string to a URI object.  Does not matter if the value has the scheme appended or not.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		internal static Uri ToUri(this string value)
		{
			var scheme = "";
			if (!value.Contains("://"))
			{
				scheme = "http://";
			}

			return new UriBuilder(scheme + value).Uri;
		}

		internal static bool EqualsIc(this string source, string target)
		{
			// Two nulls count as equal; a single null never matches.
			if (source == null && target == null)
			{
				return true;
			}

			if (source == null)
			{
				return false;
			}

			if (target == null)
			{
				return false;
			}

			return source.Equals(target, StringComparison.InvariantCultureIgnoreCase);
		}

		internal static string F(this string s, params object[] args)
		{
			// With no arguments, the string is returned as is, so braces in it are not parsed as
			// format items.
			if (args.Length < 1)
			{
				return s;
			}

			return string.Format(s, args);
		}

		/// <summary>
		/// IndexOf case insensitive
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		internal static int IndexOfIc(this string source, string target)
		{
			// Any null input returns -1, the same as "not found".
			if (source == null && target == null)
			{
				return -1;
			}

			if (source == null)
			{
				return -1;
			}

			if (target == null)
			{
				return -1;
			}

			return source.IndexOf(target, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Trims the domain <username>@<domain></domain></username>
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		internal static string UsernameWithoutDomain(this string value)
		{
			if (value == null)
			{
				return null;
			}

			return !value.Contains("@") ? value : value.Substring(0, value.IndexOfIc("@"));
		}

		internal static string MaskCloudUrl(this string value, string mask = "<masked>")
		{
			var maskedVal = _cloudUrlParse.Match(value);
			if (!maskedVal.Success)
			{
				return value;
			}

			return _cloudUrlParse.Replace(value, "$1$2" + mask + "@$4");
		}

		internal static bool IsEmpty(this string s)
		{
			return string.IsNullOrWhiteSpace(s);
		}

		internal static bool IsNotEmpty(this string s)
		{
			return !s.IsEmpty();
		}

		/// <summary>
		/// Deletes only what sits directly in this folder, keeping exceptions matched by name.
		/// Subfolders that are not excepted are deleted recursively with all their contents.
		/// </summary>
		internal static void Empty(this DirectoryInfo directory, IList<string> fileExceptions = null, IList<string> directoryExceptions = null, StringComparison comparison = StringComparison.CurrentCulture)
		{
			foreach (var file in directory.GetFiles())
			{
				if (fileExceptions != null && fileExceptions.Any(f => f.Equals(file.Name, comparison)))
				{
					continue;
				}
				file.Delete();
			}
			foreach (var subDirectory in directory.GetDirectories())
			{
				if (directoryExceptions != null && directoryExceptions.Any(d => d.Equals(subDirectory.Name, comparison)))
				{
					continue;
				}
				subDirectory.Delete(true);
			}
		}

		public static bool ContainsIc(this string source, string target)
		{
			// Any null input returns false. Unlike IndexOfIc, the comparison here is ordinal
			// rather than culture-aware.
			if (source == null && target == null)
			{
				return false;
			}

			if (source == null)
			{
				return false;
			}

			if (target == null)
			{
				return false;
			}

			return source.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}
}
