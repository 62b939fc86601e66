using System.Collections.Generic;
using System.Security.AccessControl;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Resouce;

namespace ProfileUnity.AspNet.Manager.Config
{
    /// <summary>
    /// Helper interface which provides centralized functionality for module management in ProfileUnity Server
    /// </summary>
    public interface IConfigurationModuleResourceManager : IResourceManager
    {
        /// <summary>
        /// Dynamically loaded list of modules
        /// </summary>
        IList<ProfileUnityModule> Modules { get; }
    }
}
