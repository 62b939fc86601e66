/*
 * Turns entities and disks of several kinds into one flat search hit with Id, Name, Content and
 * Type. Entity constructors chain through the ProuEntity overload to the object overload. That
 * sets Type to the runtime class name and Id to the entity's Id before the specific body fills
 * Name and Content. The overload is chosen by the compile-time type of the argument.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.Web.Proxies
{
    class SearchResultProxy
    {
        public SearchResultProxy(object o)
        {
            Type = o.GetType().Name;
        }

        public SearchResultProxy(ProuEntity entity)
            : this((object)entity)
        {
            Id = entity.Id;
        }

        public SearchResultProxy(Configuration entity)
            : this((ProuEntity)entity)
        {
            Name = entity.Name;
            Content = entity.Notes;
        }

        public SearchResultProxy(Filter entity)
            : this((ProuEntity)entity)
        {
            Name = entity.Name;
            Content = entity.Comments;
        }

        public SearchResultProxy(PortabilityRuleset entity)
            : this((ProuEntity)entity)
        {
            Name = entity.Name;
            Content = entity.Comments;
        }

        public SearchResultProxy(FlexAppPackage entity)
            : this((ProuEntity)entity)
        {
            Name = entity.Name;
            Content = entity.VhdPath;
            // Only packages of the FlexApp type get this fixed Type; all others keep the class
            // name set by the object constructor.
            if (entity.PackageType == PackageType.FlexApp) Type = "FlexDisk-FlexAppPackage";
        }

        public SearchResultProxy(User entity)
            : this((ProuEntity)entity)
        {
            Name = entity.Name;
            Content = "";
        }

        public SearchResultProxy(IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> disk)
            : this((object)disk)
        {
            var name = disk.ApplicationName ?? disk.Label;
            // Uses ApplicationName, falling back to Label when it is null, and falls back to the
            // disk Id when that name is empty. For example, a null ApplicationName with Label
            // "Data" gives "FlexDisk: Data".
            Name = "FlexDisk: " + (name.IsEmpty() ? disk.Id : name);
            Content = disk.DiskPath;
            Id = disk.Id;
            // Replaces the class name set by the object constructor, choosing the Type from the
            // Udd flag.
            Type = disk.Udd ? "FlexDisk-Udd" : "FlexDisk-FlexAppPackage";
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public string Type { get; set; }
    }
}
