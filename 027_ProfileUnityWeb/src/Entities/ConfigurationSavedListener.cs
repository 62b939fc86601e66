/*
 * Lets callers announce a saved Configuration: RaiseConfigurationSaved wraps it in event args and
 * invokes every subscribed handler with a null sender.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Interfaces.Entity.Listeners;

namespace ProfileUnity.Web.Entities
{
    /// <summary>
    /// Configuration Listener. Notifies if configuration is saved.
    /// </summary>
    public class ConfigurationSavedListener : IConfigurationSavedListener
    {
        public event EventHandler<ConfigurationSavedEventArgs> ConfigurationSaved;

        public void RaiseConfigurationSaved(Configuration configuration)
        {
            OnConfigurationSaved(new ConfigurationSavedEventArgs { Configuration = configuration });
        }

        private void OnConfigurationSaved(ConfigurationSavedEventArgs e)
        {
            // Reads the delegate once into a local so the null check and the call see the same
            // subscriber list.
            var handle = ConfigurationSaved;
            handle?.Invoke(null, e);
        }
    }
}
