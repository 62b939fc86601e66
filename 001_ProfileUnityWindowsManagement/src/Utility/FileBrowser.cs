using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.WindowsManagement.Utility
{
    /// <summary>
    /// Lists what a file picker shows for a path: its folders, then its files (unless only folders
    /// are asked for). A bare server path such as \\server lists that server's disk shares.
    /// </summary>
    public static class FileBrowser
    {
        private const int MAX_PREFERRED_LENGTH = -1;
        private const uint STYPE_MASK = 0x000000FF;
        private const uint STYPE_DISKTREE = 0;
        private const uint STYPE_SPECIAL = 0x80000000;

        /// <summary>
        /// The search pattern filters files only, so every folder stays reachable; an empty
        /// pattern lists all files.
        /// </summary>
        public static IList<FileSystemInfo> Browse(string path, bool directoriesOnly, string searchPattern)
        {
            var trimmed = path.TrimEnd('\\', '/');
            if (trimmed.StartsWith(@"\\") && trimmed.IndexOf('\\', 2) < 0)
                return GetShares(trimmed.Substring(2)).Select(share => (FileSystemInfo)new DirectoryInfo($@"{trimmed}\{share}")).ToList();

            var directory = new DirectoryInfo(path);
            var items = new List<FileSystemInfo>(directory.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase));
            if (!directoriesOnly)
                items.AddRange(directory.GetFiles(searchPattern.IsEmpty() ? "*" : searchPattern).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase));
            return items;
        }

        /// <summary>
        /// Disk shares of the server (NetShareEnum), without the hidden administrative ones.
        /// </summary>
        private static IEnumerable<string> GetShares(string server)
        {
            var resumeHandle = 0;
            var result = NetShareEnum(server, 1, out var buffer, MAX_PREFERRED_LENGTH, out var entriesRead, out _, ref resumeHandle);
            if (result != 0)
                throw new Win32Exception(result);

            try
            {
                var shares = new List<string>();
                var size = Marshal.SizeOf<SHARE_INFO_1>();
                for (var i = 0; i < entriesRead; i++)
                {
                    var info = Marshal.PtrToStructure<SHARE_INFO_1>(buffer + i * size);
                    if ((info.shi1_type & STYPE_MASK) == STYPE_DISKTREE && (info.shi1_type & STYPE_SPECIAL) == 0)
                        shares.Add(info.shi1_netname);
                }
                return shares.OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string serverName, int level, out IntPtr bufPtr, int prefMaxLen, out int entriesRead, out int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);
    }
}
