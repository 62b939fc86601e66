/*
 * Converts a FlexApp package file proxy into a FlexAppPackage entity. It copies scalar fields,
 * joins list fields into newline-separated text and pairs dependency ids with names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.FileSystem.Prou;

namespace ProfileUnity.Public.Extensions
{
    public static class FlexAppExtensions
    {
        public static FlexAppPackage ToFlexAppPackage(this IFlexAppPackageFile proxy)
        {
            // new Guid throws if Uuid is null or not a valid GUID string; a null History or
            // Installers becomes an empty string instead of failing the join.
            FlexAppPackage package = new FlexAppPackage
            {
                Uuid = new Guid(proxy.Uuid),
                Name = proxy.DisplayName,
                PackageType = proxy.PackageType,
                History = proxy.History == null ? "" : string.Join(Environment.NewLine, proxy.History),
                InstallerNamesAndPaths = proxy.Installers == null ? "" : string.Join(Environment.NewLine, proxy.Installers),
                VhdPath = proxy.FilePath,
                VhdName = proxy.FileName,
                VhdCompression = proxy.Compression,
                VhdType = proxy.VirtualDiskType,
                VhdSizeInGb = proxy.SizeInGb,
                ActualSizeInBytes = proxy.ActualSizeInBytes,
                Image = proxy.Icon,
                DateLastModified = proxy.DateModified,
                FlexDiskId = proxy.FlexDiskId
            };

            // Ids and names are paired by index and the loop stops at the shorter list, so ids
            // [a,b,c] with names [x,y] give two entries; both lists must be non-null.
            for (var i = 0; i < proxy.DependencyIdList.Count && i < proxy.DependencyNameList.Count; i++)
            {
                // The map is created only once a pair exists, so with no pairs Dependencies keeps
                // its prior value.
                if (package.Dependencies == null)
                    package.Dependencies = new Dictionary<string, string>();

                // A repeated id makes Add throw, since dictionary keys must be unique.
                string id = proxy.DependencyIdList[i];
                string name = proxy.DependencyNameList[i];

                package.Dependencies.Add(id, name);
            }

            return package;
        }
    }
}
