using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FileSystem.Prou;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Reads the package description file that lies beside a package's virtual disk and turns it
    /// into a stored package record.
    /// </summary>
    public static class FlexAppPackageUtility
    {
        /// <summary>
        /// The package description. Each property maps to a child element of the same name, so
        /// renaming one changes the XML.
        /// </summary>
        [XmlRoot(ElementName = "Package")]
        public class Package : IFlexAppPackageFile
        {
            public long ActualSizeInBytes { get; set; }
            public string CapMetadataId { get; set; }
            public bool Compression { get; set; }
            public DateTime DateCreated { get; set; }
            public DateTime DateModified { get; set; }
            public List<string> DependencyIdList { get; set; } = new List<string>();
            public List<string> DependencyNameList { get; set; } = new List<string>();
            public string DisplayName { get; set; }
            public string FileName { get; set; }
            public string FilePath { get; set; }
            public string FlexDiskId { get; set; }
            public List<string> History { get; set; }
            public string Icon { get; set; }
            public string Id { get; set; }
            public List<string> Installers { get; set; }
            public bool IsChildMount { get; set; }
            public string MountPath { get; set; }
            public PackageType PackageType { get; set; }
            public int SizeInGb { get; set; }
            public string Uuid { get; set; }
            public FlexAppDiaVirtualDiskType VirtualDiskType { get; set; }
            /// <summary>
            /// Shortcuts the package puts on the desktop or start menu.
            /// </summary>
            public List<Link> Links { get; set; } = new List<Link>();
        }

        /// <summary>
        /// One shortcut of a package; the icon location and index say where its icon is.
        /// </summary>
        public class Link
        {
            public string Arguments { get; set; }
            public string Description { get; set; }
            public int Hotkey { get; set; }
            public int IconIndex { get; set; }
            public string IconLocation { get; set; }
            public string Location { get; set; }
            public int ShowCommand { get; set; }
            public string Target { get; set; }
            public string WorkingDirectory { get; set; }
        }

        /// <summary>
        /// Reads the description file at the path, which may be a share.
        /// </summary>
        public static Package ParseFile(string path)
        {
            return ParseFileContent(File.ReadAllText(path));
        }

        public static Package ParseFileContent(string content)
        {
            return content.ParseXml<Package>();
        }

        /// <summary>
        /// The package record with the shortcuts; the rest maps as for any package file.
        /// </summary>
        public static FlexAppPackage ToFlexAppPackage(this Package package)
        {
            var flexAppPackage = FlexAppExtensions.ToFlexAppPackage(package);
            flexAppPackage.Links = package.Links?.Select(l => new Entities.Link
            {
                Arguments = l.Arguments,
                Description = l.Description,
                Hotkey = l.Hotkey,
                IconIndex = l.IconIndex,
                IconLocation = l.IconLocation,
                Location = l.Location,
                ShowCommand = l.ShowCommand,
                Target = l.Target,
                WorkingDirectory = l.WorkingDirectory
            }).ToList<Entities.Link>();
            return flexAppPackage;
        }
    }
}
