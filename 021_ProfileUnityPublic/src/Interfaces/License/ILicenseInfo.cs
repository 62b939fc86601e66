namespace ProfileUnity.Public.Interfaces.License
{
    /// <summary>
    /// Represents an dto instance of interface License details
    /// </summary>
    public interface ILicenseInfo
    {
        /// <summary>
        /// Who the license was given to
        /// </summary>
        string RegisteredTo { get; set; }

        /// <summary>
        /// Standard or HighAssurance,EAL2
        /// </summary>
        string LicenseMode { get; set; }

        /// <summary>
        /// Who the the license is for
        /// </summary>
        string LicenseProduct { get; set; }

        /// <summary>
        /// End of support, already formatted for display.
        /// </summary>
        string SupportEnds { get; set; }

        /// <summary>
        /// Total number of licenses, kept as display text.
        /// </summary>
        string TotalLicenses { get; set; }

        /// <summary>
        /// Number of licenses in use, kept as display text.
        /// </summary>
        string UsedLicenses { get; set; }

        /// <summary>
        /// How many days remain on the license in human friendly format IE. "39 Days"
        /// </summary>
        string Evaluation { get; set; }

        /// <summary>
        /// The date the license expires on in human friendly format IE. "11/29/2020 5:27:27 PM" 
        /// </summary>
        string Expires { get; set; }

        /// <summary>
        /// True for a trial license.
        /// </summary>
        bool IsTrial { get; set; }

        /// <summary>
        /// True once the trial has expired.
        /// </summary>
        bool IsTrialExpired { get; set; }

        /// <summary>
        /// Set if the license is for ProfileUnity only
        /// </summary>
        bool IsProUOnly { get; set; }

        /// <summary>
        /// Set if this is for flexdisk only
        /// </summary>
        bool IsFlexOnly { get; set; }

        /// <summary>
        /// True when the license is in the legacy format.
        /// </summary>
        bool IsLegacyLicense { get; set; }

        /// <summary>
        /// Banner about the legacy license
        /// </summary>
        string LegacyLicenseBanner { get; set; }

        /// <summary>
        /// Set when the license is expiring,False,by default.
        /// </summary>
        bool IsLicenseExpiring { get; set; }

        /// <summary>
        /// Banner about license expiring
        /// </summary>
        string LicenseExpiringBanner { get; set; }

        /// <summary>
        /// True when an ephemeral license has expired.
        /// </summary>
        bool IsEphemeralExpired { get; set; }
    }
}
