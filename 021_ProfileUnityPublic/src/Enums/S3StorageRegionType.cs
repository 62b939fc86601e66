/*
 * AWS regions for S3 storage, each labeled with a region display name and numbered 0 to 19 in
 * declaration order. No value is written out, so a member's number depends only on its position in
 * the list.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum S3StorageRegionType
    {
        /// <summary>
        /// UsEast1RegionID is 0, the value an unset field holds, so a region field that was never
        /// set reads as US East (N. Virginia).
        /// </summary>
        [EnumDescription(Name = "US East (N. Virginia)", Description = "")]
        UsEast1RegionID,

        [EnumDescription(Name = "US East (Ohio)", Description = "")]
        UsEast2RegionID,

        [EnumDescription(Name = "US West (N. California)", Description = "")]
        UsWest1RegionID,

        [EnumDescription(Name = "US West (Oregon)", Description = "")]
        UsWest2RegionID,

        /// <summary>
        /// The GovCloud regions are 4 and 5. S3StoragePartitionType lists them separately as
        /// AwsUSGovEast and AwsUSGovWest, at values 1 and 2, so the two enums' numbers do not line
        /// up.
        /// </summary>
        [EnumDescription(Name = "AWS GovCloud (US-East)", Description = "")]
        UsGovEast1RegionID,

        [EnumDescription(Name = "AWS GovCloud (US-West)", Description = "")]
        UsGovWest1RegionID,

        /// <summary>
        /// The remaining regions are grouped by area. Adding a region anywhere but the end shifts
        /// every later number; inserting one before ApEast1RegionID would move it from 6 to 7 and
        /// change what stored numbers mean.
        /// </summary>
        [EnumDescription(Name = "Asia Pacific (Hong Kong)", Description = "")]
        ApEast1RegionID,

        [EnumDescription(Name = "Asia Pacific (Tokyo)", Description = "")]
        ApNortheast1RegionID,

        [EnumDescription(Name = "Asia Pacific (Seoul)", Description = "")]
        ApNortheast2RegionID,

        [EnumDescription(Name = "Asia Pacific (Mumbai)", Description = "")]
        ApSouth1RegionID,

        [EnumDescription(Name = "Asia Pacific (Singapore)", Description = "")]
        ApSoutheast1RegionID,

        [EnumDescription(Name = "Asia Pacific (Sydney)", Description = "")]
        ApSoutheast2RegionID,

        [EnumDescription(Name = "Canada (Central)", Description = "")]
        CaCentral1RegionID,

        [EnumDescription(Name = "EU (Frankfurt)", Description = "")]
        EuCentral1RegionID,

        [EnumDescription(Name = "EU (Stockholm)", Description = "")]
        EuNorth1RegionID,

        [EnumDescription(Name = "EU (Ireland)", Description = "")]
        EuWest1RegionID,

        [EnumDescription(Name = "EU (London)", Description = "")]
        EuWest2RegionID,

        [EnumDescription(Name = "EU (Paris)", Description = "")]
        EuWest3RegionID,

        [EnumDescription(Name = "Middle East (Bahrain)", Description = "")]
        MeSouth1RegionID,

        /// <summary>
        /// SaEast1RegionID is last at 19.
        /// </summary>
        [EnumDescription(Name = "South America (Sao Paulo)", Description = "")]
        SaEast1RegionID
    }
}
