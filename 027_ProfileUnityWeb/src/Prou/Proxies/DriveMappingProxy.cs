/*
 * Exposes a drive mapping setting as read-only properties. Each property reads the wrapped entity
 * again on every access, so values follow later changes to that entity. The same entity goes to
 * the filtered base class, which supplies the Filter property.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class DriveMappingProxy : FilteredConfigurationSettingProxy
    {
        private readonly DriveMapping _driveMapping;

        public DriveMappingProxy(DriveMapping driveMapping)
            : base(driveMapping)
        {
            _driveMapping = driveMapping;
        }

        public DriveMappingActionType Action => _driveMapping.Action;

        public bool ProcessActionPostLogin => _driveMapping.ProcessActionPostLogin;

        public bool DisconnectBeforeMapping => _driveMapping.DisconnectBeforeMapping;

        public bool HideDrive => _driveMapping.HideDrive;

        public string DriveLetter => _driveMapping.DriveLetter;

        public bool MapPersistent => _driveMapping.MapPersistent;

        public string UncPath => _driveMapping.UncPath;

        public string ExplorerLabel => _driveMapping.ExplorerLabel;

        public string DriveUsername => _driveMapping.DriveUsername;

        /// <summary>
        /// Returned exactly as stored. Whether it is encrypted is reported separately by
        /// IsPasswordEncrypted, and nothing here decrypts or masks it.
        /// </summary>
        public string DrivePassword => _driveMapping.DrivePassword;

        public bool IsPasswordEncrypted => _driveMapping.IsPasswordEncrypted;
    }
}
