/*
 * Flattens several kinds of entity into one search hit with Id, Name, Content and Type. The typed
 * constructors chain to more general ones. The object constructor sets Type from the runtime
 * class, the ProuEntity constructor adds Id, and each specific constructor fills Name and Content
 * and may override Type. The compiler picks the overload from the argument's static type, so a
 * value typed only as object or ProuEntity gets just the general fields.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FlexDisk;

namespace ProfileUnity.AspNet.Model.Search
{
    class SearchResultProxy
    {
        /// <summary>
        /// GetType().Name gives the runtime class name, so a subclass instance reports its own name
        /// rather than the parameter's declared type.
        /// </summary>
        public SearchResultProxy(object o)
        {
            Type = o.GetType().Name;
        }

        public SearchResultProxy(ProuEntity entity) : this((object) entity)
        {
            Id = entity.Id;
        }

        public SearchResultProxy(Configuration entity) : this((ProuEntity) entity)
        {
            Name = entity.Name;
            Content = entity.Notes;
        }

        public SearchResultProxy(Public.Entities.Filter entity) : this((ProuEntity) entity)
        {
            Name = entity.Name;
            Content = entity.Comments;
        }

        public SearchResultProxy(PortabilityRuleset entity) : this((ProuEntity) entity)
        {
            Name = entity.Name;
            Content = entity.Comments;
        }


        public SearchResultProxy(Public.Entities.FlexAppPackage entity) : this((ProuEntity) entity)
        {
            Name = entity.Name;
            Content = entity.VhdPath;
            // This runs after the base chain has set Type to the class name. Flex packages take
            // the same label the disk constructor uses; other package types keep the class name.
            if (entity.PackageType == PackageType.Flex) Type = @"FlexDisk-FlexAppPackage";
        }

        public SearchResultProxy(User entity) : this((ProuEntity) entity)
        {
            Name = entity.Name;
            Content = "";
        }

        /// <summary>
        /// Chains to the object constructor, not the ProuEntity one, so Id is assigned explicitly
        /// below and Type is overwritten.
        /// </summary>
        public SearchResultProxy(IDisk<IVirtualMachine, IMount, ILink, IDiskMirror> disk) : this((object) disk)
        {
            // The ?? falls back to Label only when ApplicationName is null. An empty but non-null
            // ApplicationName goes straight to the Id fallback, e.g. ApplicationName "" gives
            // "FlexDisk: " plus the disk Id.
            var diskName = disk.ApplicationName ?? disk.Label;
            Name = "FlexDisk: " + (diskName.IsEmpty() ? disk.Id : diskName);
            Content = disk.DiskPath;
            Id = disk.Id;
            Type = disk.Udd ? @"FlexDisk-Udd" : @"FlexDisk-FlexAppPackage";
        }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Content { get; set; }
        public string Type { get; set; }
    }
}
