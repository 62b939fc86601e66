/*
 * S3 partitions numbered 0 to 3: standard storage, the two GovCloud regions, then custom storage.
 */
using System;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    [Serializable]
    public enum S3StoragePartitionType
    {
        [EnumDescription(Name = "S3 Storage", Description = "")]
        AwsStanderd,

        [EnumDescription(Name = "S3 GovCloud Storage (US East)", Description = "")]
        AwsUSGovEast,

        [EnumDescription(Name = "S3 GovCloud Storage (US West)", Description = "")]
        AwsUSGovWest,

        /// <summary>
        /// CustomStorage comes last at 3, after the fixed partitions.
        /// </summary>
        [EnumDescription(Name = "S3 Custom Storage", Description = "")]
        CustomStorage
    }
}
