/*
 * Read-only view of an Office file location setting: an Office version, a folder type and a path
 * string. Each is read from the wrapped entity on access, and filtering comes from the base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class OfficeFileLocationProxy : FilteredConfigurationSettingProxy
    {
        private readonly OfficeFileLocation _officeFileLocation;

        public OfficeFileLocationProxy(OfficeFileLocation officeFileLocation)
            : base(officeFileLocation)
        {
            _officeFileLocation = officeFileLocation;
        }

        public OfficeVersionType Version => _officeFileLocation.Version;

        public OfficeFolderType Folder => _officeFileLocation.Folder;

        public string Path => _officeFileLocation.Path;
    }
}
