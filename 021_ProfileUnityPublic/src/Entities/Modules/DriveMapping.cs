/*
 * Describes mapping a UNC path to a drive letter, with its label, visibility, persistence, timing
 * and optional credentials. SameAs compares two mappings field by field, credentials included.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class DriveMapping : FilteredConfigurationSetting, ISameAs<DriveMapping>
    {
        public DriveMappingActionType Action { get; set; }
        public bool DisconnectBeforeMapping { get; set; }
        public string DriveLetter { get; set; }
        public string ExplorerLabel { get; set; }
        public bool HideDrive { get; set; }
        public bool MapPersistent { get; set; }
        public bool ProcessActionPostLogin { get; set; }
        public string UncPath { get; set; }
        public string DriveUsername { get; set; }
        /// <summary>
        /// IsPasswordEncrypted records whether this value is plain or encrypted. SameAs compares
        /// the two separately, so the same password held once in plain form and once encrypted
        /// counts as different.
        /// </summary>
        public string DrivePassword { get; set; }
        public bool IsPasswordEncrypted { get; set; }


        public bool SameAs(DriveMapping o)
        {
            if (o == null) { return false;}
            if (ReferenceEquals(this, o)) { return true;}

            // Strings are compared ordinally, so the drive letters "H:" and "h:" differ. The
            // inherited filter and shared fields are checked last.
            return Action == o.Action &&
                   ProcessActionPostLogin == o.ProcessActionPostLogin &&
                   DisconnectBeforeMapping == o.DisconnectBeforeMapping &&
                   HideDrive == o.HideDrive &&
                   DriveLetter == o.DriveLetter &&
                   MapPersistent == o.MapPersistent &&
                   UncPath == o.UncPath &&
                   ExplorerLabel == o.ExplorerLabel &&
                   DriveUsername == o.DriveUsername &&
                   DrivePassword == o.DrivePassword &&
                   IsPasswordEncrypted == o.IsPasswordEncrypted &&
                   base.SameAs(o);
        }
    }
}
