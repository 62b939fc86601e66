/*
 * Stores a named cloud credential whose provider-specific values live in a string dictionary, and
 * builds a summary that shows an identifier while hiding the secret behind asterisks.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities
{
    public class CloudCredential : ProuEntity, ISameAs<CloudCredential>
    {
        [Searchable]
        public string Name { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        [Searchable]
        public CloudCredentialType Type { get; set; }
        public bool SameAs(CloudCredential o)
        {
            // Matches on Name, Type and the Properties contents through their SameAs extension;
            // fields inherited from ProuEntity are not compared here.
            return o != null && (ReferenceEquals(this, o) || Name == o.Name && Type == o.Type && Properties.SameAs(o.Properties));
        }

        public override string ToString()
        {
            string propertySummary;
            switch (Type)
            {
                case CloudCredentialType.AmazonS3:
                    // An S3 credential with no properties is summarized as IAM role access.
                    // Otherwise both AccessKey and SecretKey must be present, or the dictionary
                    // indexer throws KeyNotFoundException, and only GetTail(4) of the secret
                    // follows the asterisks.
                    propertySummary = Properties.Count == 0 ? "IAM Role Access" : string.Concat(Properties["AccessKey"], " | ****", Properties["SecretKey"].GetTail(4));
                    break;
                case CloudCredentialType.MicrosoftAzure:
                    propertySummary = string.Concat(Properties["AccountName"], " | ****", Properties["AccountKey"].GetTail(4));
                    break;
                case CloudCredentialType.GoogleCloudPlatform:
                    // Reports client_email from the parsed credentials JSON, or a fixed message
                    // when the JSON fails to parse or lacks that field.
                    if (Properties["CredentialsJson"].TryParseJson(out dynamic json)) propertySummary = DynamicExtensions.HasProperty(json, "client_email") ? $"{json["client_email"]}" : "client_email not found";
                    else propertySummary = "JSON unreadable";
                    break;
                default:
                    // Any CloudCredentialType without a case above makes ToString throw.
                    throw new ArgumentOutOfRangeException();
            }
            // GetType().Name gives the runtime type, so a derived class shows its own name; an S3
            // credential named Backup with no properties yields the base text, then
            // "CloudCredential:Backup(", the type name and " [ IAM Role Access ])".
            return base.ToString() + $"{GetType().Name}:{Name}({Type.GetName()} [ {propertySummary} ])";
        }
    }
}
