/*
 * Extends IResourceManager with a read-only property that returns an IList of ProfileUnityModule
 * wrappers.
 */
using System.Collections.Generic;
using ProfileUnity.Web.Prou.Wrappers;
using ProfileUnity.Public.Interfaces.Resouce;

namespace ProfileUnity.Web.Resource
{
	internal interface IConfigurationModuleResourceManager : IResourceManager
	{
		IList<ProfileUnityModule> Modules { get; }
	}
}
