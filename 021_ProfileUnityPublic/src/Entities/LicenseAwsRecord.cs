/*
 * Metering record with a product code, a usage quantity and dimension, a timestamp and a dry-run
 * flag, stored as a ProuEntity.
 */
using System;
using ProfileUnity.Public.Interfaces.License;

namespace ProfileUnity.Public.Entities
{
    public class LicenseAwsRecord : ProuEntity, ILicenseAwsRecord
    {
        #region Implementation of ILicenseAwsRecord

        public string MeteringRecordId { get; set; }
        public bool DryRun { get; set; }
        public string ProductCode { get; set; }
        public DateTime Timestamp { get; set; }
        public int UsageQuantity { get; set; }
        public string UsageDimension { get; set; }

        #endregion
    }
}
