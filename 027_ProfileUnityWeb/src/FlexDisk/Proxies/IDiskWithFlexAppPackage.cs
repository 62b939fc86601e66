/*
 * Internal contract with nullable created and modified timestamps, a settable
 * FlexAppPackageLiteProxy and a read-only size in bytes.
 */
using System;
using ProfileUnity.Web.Prou.Proxies;

namespace ProfileUnity.Web.FlexDisk.Proxies
{
	internal interface IDiskWithFlexAppPackage
	{
		DateTime? DateCreated { get; set; }
		DateTime? DateLastModified { get; set; }
		FlexAppPackageLiteProxy FlexAppPackage { get; set; }
		long FlexAppPackageActualSizeInBytes { get; }
	}
}
