using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.Interfaces.License
{
    /// <summary>
    /// Represents dto of an License
    /// </summary>
    public interface ILicense
    {
        /// <summary>
        /// Identifier of the license.
        /// </summary>
        string Id { get; set; }
        string Organization { get; set; }
        string ContactName { get; set; }
        string ContactEmail { get; set; }
        string ContactNumber { get; set; }
        /// <summary>
        /// Expiry kept as text; parse it before comparing dates.
        /// </summary>
        string ValidUntil { get; set; }
        LicenseProductType ProductType { get; set; }
        string LicenseType { get; set; }
        /// <summary>
        /// Maximum number of users the license allows.
        /// </summary>
        int MaxUsers { get; set; }
        /// <summary>
        /// IsMachine and IsConcurrent choose the counting model that CompareNamedMachineConcurrent
        /// compares.
        /// </summary>
        bool IsMachine { get; set; }
        bool IsConcurrent { get; set; }
        /// <summary>
        /// Activation code of the license.
        /// </summary>
        string ActivationCode { get; set; }
        /// <summary>
        /// Signature over the license data.
        /// </summary>
        string Signature { get; set; }
        /// <summary>
        /// License text as entered.
        /// </summary>
        string RawLicense { get; set; }

        /// <summary>
        /// Standard(Level 1) or HighAssurance(Level 2), aka. EAL2
        /// </summary>
        LicenseModeType Mode { get; set; }

        /// <summary>
        /// Two License dto's can return true if the "users" field is same.
        /// </summary>
        /// <param name="license">dto to compare</param>
        /// <returns>true if the "users" field values are the same between the two dto's.</returns>
        bool CompareNamedMachineConcurrent(ILicense license);
    }
}
