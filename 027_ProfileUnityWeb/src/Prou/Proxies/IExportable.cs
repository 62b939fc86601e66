/*
 * Internal contract exposing an export time and a version string, both read-only.
 */
using System;

namespace ProfileUnity.Web.Prou.Proxies
{
	internal interface IExportable
	{
		DateTime Exported { get; }
		string ProfileUnityVersion { get; }
	}
}
