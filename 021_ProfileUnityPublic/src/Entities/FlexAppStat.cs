/*
 * Per-product tally of successes, failures and unknown exits with a list of licenses, stored as a
 * MongoEntity.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities;

public class FlexAppStat : MongoEntity, ISameAs<FlexAppStat>
{
    #region Implementation of ISameAs<FlexAppStat>

    public string ProductName { get; set; }
    public string ProductVersion { get; set; }
    public long Successes { get; set; }
    public long Failures { get; set; }
    public long UnknownExits { get; set; }
    public List<License> LicensedUsers { get; set; }

    /// <summary>
    /// The inherited Id is not compared, so two stats with equal counts and license lists match
    /// even across different records.
    /// </summary>
    public bool SameAs(FlexAppStat o) =>
        ProductName == o.ProductName 
        && ProductVersion == o.ProductVersion 
        && Successes == o.Successes 
        && Failures == o.Failures 
        && UnknownExits == o.UnknownExits 
        && LicensedUsers.SameAs(o.LicensedUsers);

    #endregion
}
