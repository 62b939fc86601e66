/*
 * Points one Office folder type for a given Office version at a path.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class OfficeFileLocation : FilteredConfigurationSetting, ISameAs<OfficeFileLocation>
    {
        public OfficeFolderType Folder { get; set; } 
        public string Path { get; set; }
        public OfficeVersionType Version { get; set; }

        public bool SameAs(OfficeFileLocation o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            // Folder, version and path must all match, with the path compared case-sensitively,
            // before the base chain runs.
            return Folder == o.Folder && Path == o.Path && Version == o.Version && base.SameAs(o);
        }
    }
}
