using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Manager.Config
{
    /// <summary>
    /// Defines the contract for classes which listen for saving of configurations
    /// </summary>
    public interface IConfigurationSavedListener
    {
        /// <summary>
        /// Raised through RaiseConfigurationSaved each time a configuration is saved.
        /// </summary>
        event EventHandler<ConfigurationSavedEventArgs> ConfigurationSaved;
        void RaiseConfigurationSaved(Public.Entities.Configuration configuration);
    }
}
