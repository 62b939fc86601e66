using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.Win32;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Facts about this machine, this process and the running executable. Host, FQDN and domain
    /// are cached in static fields on first use, so later network changes are not seen.
    /// </summary>
    public static class EnvironmentUtility
    {
        private static string _hostName;
        private static string _fqdn;
        private static string _domain;
        private static string _entryAssemblyLocation;

        /// <summary>
        /// 1970-01-01 in ticks; ObjectId timestamps count seconds from here.
        /// </summary>
        public const long EpochConstant = 621355968000000000;

        public static DateTime EpochDateTime => new DateTime(EpochConstant, DateTimeKind.Utc);

        /// <summary>
        /// Set by the first upgrade script when it creates a new database, so later scripts know
        /// no earlier data exists.
        /// </summary>
        public static bool FirstTimeInstall { get; set; }

        /// <summary>
        /// Folder that stands in for the executable's folder, e.g. the installed product folder
        /// while an installer runs from elsewhere. Null uses the real one.
        /// </summary>
        public static string ExecutableFullPathOverride { get; set; }

        /// <summary>
        /// Assembly GUID of the installed host, set by the installer before it builds the kernel.
        /// </summary>
        public static Guid ApplicationIdOverride { get; set; }

        public static string UserDir => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string WinDir => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

        public static string CurrentDirectory => Environment.CurrentDirectory;

        public static string UserName => Environment.UserName;

        public static string UserDomainName => Environment.UserDomainName;

        public static string MachineName => Environment.MachineName;

        public static bool Is64BitOs => Environment.Is64BitOperatingSystem;

        public static Version OsVersion => Environment.OSVersion.Version;

        /// <summary>
        /// Gets the directory of the running executable, or ExecutableFullPathOverride when set.
        /// </summary>
        public static string ExecutableDirectory => ExecutableFullPathOverride ?? Directory.GetParent(ExecutableFullPath).FullName;

        /// <summary>
        /// Gets the name of the executable file: the entry assembly's name with ".exe", the file the
        /// program is shipped and started as (its Location is the .dll); without one, the file found.
        /// </summary>
        public static string ExecutableFilename => Assembly.GetEntryAssembly() is { } entryAssembly ? entryAssembly.GetName().Name + ".exe" : Path.GetFileName(ExecutableFullPath);

        /// <summary>
        /// Files written for a moment; the host clears this folder at start.
        /// </summary>
        public static string TemporaryDirectory => Path.Combine(ExecutableDirectory, "temp");

        public static string ImageCacheDirectory => Path.Combine(ExecutableDirectory, "cache", "images");

        /// <summary>
        /// The local settings file beside the executable.
        /// </summary>
        public static string SettingsFile => Path.Combine(ExecutableDirectory, "settings.json");

        public static string GlobalSettingKey => Constants.Keys.GLOBAL_SETTINGS;

        /// <summary>
        /// Database key of this machine's local settings.
        /// </summary>
        public static string LocalSettingKey => GetLocalSettingKeyForMachine(MachineName);

        /// <summary>
        /// Each node keeps its local settings under its own key, e.g. "local-settings-node1".
        /// </summary>
        public static string GetLocalSettingKeyForMachine(string machineName)
        {
            return $"{Constants.Keys.LOCAL_SETTINGS}-{machineName}".ToLowerInvariant();
        }

        /// <summary>
        /// Address of the update description, from the "ProuUpdateUrl" application setting.
        /// </summary>
        public static string ProuUpdateUrl => AppConfigUtility.Get<string>("ProuUpdateUrl");

        /// <summary>
        /// The entry assembly where the process has one; otherwise (e.g. inside the installer) the
        /// stack is scanned for a static Main that returns void, int, Task or Task&lt;int&gt;. If
        /// none is found, it falls back to the frame before the first reflection invoke, and then
        /// to the outermost frame.
        /// </summary>
        public static string ExecutableFullPath
        {
            get
            {
                var entryAssemblyLocation = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(entryAssemblyLocation))
                {
                    return entryAssemblyLocation;
                }

                try
                {
                    // Frames run from innermost to outermost. Each later static Main overwrites
                    // the earlier one, so the outermost Main wins. InvokeMethodIndex keeps only
                    // the first (innermost) reflection InvokeMethod frame.
                    MethodBase[] methods = new StackTrace().GetFrames().Select(f => f.GetMethod()).ToArray();
                    MethodBase MainMethod = null;
                    int InvokeMethodIndex = 0;
                    for (int index = 0; index < methods.Length; ++index)
                    {
                        MethodInfo methodInfo = methods[index] as MethodInfo; //get the 'last' InvokeMethod or the 'first' Main
                        if (methodInfo != null)
                        {
                            if (methodInfo.IsStatic && methodInfo.Name == "Main"
                                && (methodInfo.ReturnType == typeof(void) || methodInfo.ReturnType == typeof(int)
                                    || methodInfo.ReturnType == typeof(Task)/*async*/ || methodInfo.ReturnType == typeof(Task<int>)))
                            {
                                MainMethod = methodInfo;
                                continue;
                            }

                            // This covers the case where Main is an async method -  the Main method will usually show up as
                            // MoveNext in the stack trace, so we need to look for the first StateMachine invoke and then get the
                            // method before it InvokeMethod.
                            if (InvokeMethodIndex == 0 && methodInfo.IsStatic && methodInfo.Name == "InvokeMethod"
                                && methodInfo.DeclaringType == typeof(RuntimeMethodHandle))
                            {
                                InvokeMethodIndex = index; //index of the right most (i.e. first) of the framework helper methods in the stack
                            }
                        }
                    }

                    // With no Main on the stack, the frame just before the reflection invoke is
                    // used: that is the method being invoked. With no invoke either, the outermost
                    // frame is used.
                    if (MainMethod == null)
                    {
                        MainMethod = InvokeMethodIndex != 0 ? methods[InvokeMethodIndex - 1] : methods.Last();
                    }

                    var entryAssembly = MainMethod.Module.Assembly;
                    return entryAssembly.Location;
                }
                catch
                {
                    // Only this fallback is cached. The stack walk above runs again on every read.
                    return _entryAssemblyLocation ?? (_entryAssemblyLocation = Assembly.GetExecutingAssembly().Location);
                }
            }
        }

        /// <summary>
        /// Fully-qualified domain name, lowercased and trimmed so it compares equal to HostName.
        /// </summary>
        public static string Fqdn => _fqdn ?? (_fqdn = Dns.GetHostEntry("").HostName.ToLower().Trim());

        public static string HostName => _hostName ?? (_hostName = Dns.GetHostName().ToLower().Trim());

        /// <summary>
        /// Current domain the machine is a part of: the FQDN without the leading host label, or
        /// empty when it is not part of a domain. SetDomain replaces it.
        /// </summary>
        public static string DomainName => _domain ?? (_domain = Fqdn == HostName ? "" : Fqdn.Replace(HostName + @".", ""));

        /// <summary>
        /// Makes DomainName answer with the domain the settings name.
        /// </summary>
        public static void SetDomain(string domain)
        {
            _domain = domain;
        }

        /// <summary>
        /// IPv4 address of a domain controller of DomainName, found through DsGetDcName.
        /// </summary>
        public static string DomainControllerIpAddress
        {
            get
            {
                var domainController = DomainControllerResolver.GetDomainControllerDnsName(DomainName);
                return Dns.GetHostAddresses(domainController).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
            }
        }

        /// <summary>
        /// IPv4 addresses of the network interfaces that are up, loopback left out.
        /// </summary>
        public static IList<string> IpAddresses =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString())
                .ToList();

        /// <summary>
        /// Windows' own id of this installation (HKLM\SOFTWARE\Microsoft\Cryptography).
        /// </summary>
        public static string MachineGuid
        {
            get
            {
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    return key?.GetValue("MachineGuid")?.ToString();
                }
            }
        }

        /// <summary>
        /// Windows release name as the setup code compares it, e.g. "Windows 10" or "Windows
        /// Server 2019"; servers are told apart by ProductType in ProductOptions. Another OS
        /// gives its own description.
        /// </summary>
        public static string OsName
        {
            get
            {
                if (!OperatingSystem.IsWindows()) return RuntimeInformation.OSDescription;
                string productType;
                using (var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = localMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))
                {
                    productType = key?.GetValue("ProductType")?.ToString();
                }

                var isServer = productType != null && !productType.Equals("WinNT", StringComparison.OrdinalIgnoreCase);
                var version = OsVersion;
                switch (version.Major * 10 + version.Minor)
                {
                    case 61: return isServer ? "Windows Server 2008 R2" : "Windows 7";
                    case 62: return isServer ? "Windows Server 2012" : "Windows 8";
                    case 63: return isServer ? "Windows Server 2012 R2" : "Windows 8.1";
                    case 100:
                        if (!isServer) return version.Build >= 22000 ? "Windows 11" : "Windows 10";
                        if (version.Build >= 26100) return "Windows Server 2025";
                        if (version.Build >= 20348) return "Windows Server 2022";
                        return version.Build >= 17763 ? "Windows Server 2019" : "Windows Server 2016";
                    default: return Environment.OSVersion.VersionString;
                }
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetPhysicallyInstalledSystemMemory(out long totalMemoryInKilobytes);

        /// <summary>
        /// Installed RAM as the firmware reports it, e.g. "16 GB".
        /// </summary>
        public static string GetSystemMemoryInstalled()
        {
            if (!GetPhysicallyInstalledSystemMemory(out var kilobytes))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            return "{0:0.##} GB".F(kilobytes / 1024d / 1024d);
        }

        /// <summary>
        /// When this process started.
        /// </summary>
        public static DateTime ServiceUpTime
        {
            get
            {
                using (var process = Process.GetCurrentProcess())
                {
                    return process.StartTime;
                }
            }
        }

        /// <summary>
        /// When this machine started.
        /// </summary>
        public static DateTime ServerUpTime => DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);

        private static FileVersionInfo ExecutableVersionInfo => FileVersionInfo.GetVersionInfo(ExecutableFullPath);

        public static string ProductVersion => ExecutableVersionInfo.ProductVersion;

        public static string AssemblyVersion => AssemblyName.GetAssemblyName(ExecutableFullPath).Version?.ToString();

        public static string AssemblyTitle => ExecutableVersionInfo.FileDescription;

        public static string AssemblyProduct => ExecutableVersionInfo.ProductName;

        public static string AssemblyCompany => ExecutableVersionInfo.CompanyName;

        public static string AssemblyCopyright => ExecutableVersionInfo.LegalCopyright;

        /// <summary>
        /// The build day, which the revision of the version counts from 2000-01-01, written the
        /// en-US way (e.g. "3/14/2024 12:00:00 AM").
        /// </summary>
        public static string BuildDate
        {
            get
            {
                var version = AssemblyName.GetAssemblyName(ExecutableFullPath).Version;
                return new DateTime(2000, 1, 1).AddDays(version.Revision).ToString(CultureInfo.GetCultureInfo("en-US"));
            }
        }
    }
}
