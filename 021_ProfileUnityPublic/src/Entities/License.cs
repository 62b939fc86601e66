/*
 * License entity with holder contact data, user limits, product type and signature fields.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Public.Entities;

public class License : ProuEntity, ILicense
{
    public string Organization { get; set; }
    public string ContactName { get; set; }
    public string ContactEmail { get; set; }
    public string ContactNumber { get; set; }
    public string ValidUntil { get; set; }
    public string LicenseType { get; set; }
    public int MaxUsers { get; set; }
    public LicenseProductType ProductType { get; set; }
    public bool IsMachine { get; set; }
    public bool IsConcurrent { get; set; }
    public string ActivationCode { get; set; }
    public string Expires { get; set; }
    public string Signature { get; set; }
    public string RawLicense { get; set; }
    public LicenseModeType Mode { get; set; }

    /// <summary>
    /// True only when both IsConcurrent and IsMachine agree with the given license; every other
    /// field is ignored.
    /// </summary>
    public bool CompareNamedMachineConcurrent(ILicense license)
    {
        if (license.IsConcurrent != IsConcurrent) return false;
        if (license.IsMachine != IsMachine) return false;
        return true;
    }

    public override string ToString()
    {
        // Product types outside the three listed map to an empty label.
        var type = ProductType switch
        {
            LicenseProductType.FlexApp => "DIA",
            LicenseProductType.ProU => "ProfileUnity",
            LicenseProductType.ProUFlexApp => "ProfileUnity+DIA",
            _ => string.Empty
        };
        var machine = IsMachine ? "Yes" : "No";
        var concurrent = IsConcurrent ? "Yes" : "No";
        // Fields join with no separators, and Expires, Signature, RawLicense and Mode are left
        // out; MaxUsers 50, machine true and concurrent false yield "...50YesNo" followed by
        // ActivationCode.
        return Organization + ContactName + ContactEmail + ContactNumber + ValidUntil + LicenseType + type + MaxUsers + machine + concurrent + ActivationCode;
    }
}
