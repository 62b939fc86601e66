/*
 * Exposes the current legacy license and its raw text, and parses license text into a legacy
 * license.
 */
namespace ProfileUnity.Public.Interfaces.License
{
    public interface ILegacyLicenseManager
    {
        ILegacyLicense LegacyLicense { get; }
        string RawLicense { get; }

        ILegacyLicense ParseLicenseText(string licenseText);
    }
}
