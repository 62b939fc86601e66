/*
 * Cloud providers with three distinct values, 0 to 2, followed by alias names for them.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums;

/// <summary>
/// Represents the various cloud providers that ProU can use
/// </summary>
public enum CloudCredentialType
{
	[EnumDescription(Name = "Amazon S3", Description = "")]
	AmazonS3 = 0,
	[EnumDescription(Name = "Microsoft Azure", Description = "")]
	MicrosoftAzure = 1,
	[EnumDescription(Name = "Google Cloud Platform", Description = "")]
	GoogleCloudPlatform = 2,
	/// <summary>
	/// Aliases share the values above, so parsing any alias yields the same provider. They carry no
	/// EnumDescription, and ToString on a shared value may return either name.
	/// </summary>
	AmazonS3Cloud = AmazonS3, S3CredentialService = AmazonS3,
	Azure = MicrosoftAzure, AzureCloud = MicrosoftAzure, AzureBlobContainer = MicrosoftAzure,
	GoogleCloud = GoogleCloudPlatform
}
