/*
 * Publishes a ConfigurationSaved event: RaiseConfigurationSaved wraps the configuration in event
 * args and invokes the subscribed handlers synchronously, with null as the sender.
 */
using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Manager.Config
{
    public class ConfigurationSavedListener : IConfigurationSavedListener
	{
		public event EventHandler<ConfigurationSavedEventArgs> ConfigurationSaved;

		public void RaiseConfigurationSaved(Configuration configuration)
		{
			OnConfigurationSaved(new ConfigurationSavedEventArgs { Configuration = configuration });
		}

		private void OnConfigurationSaved(ConfigurationSavedEventArgs e)
		{
			// The snapshot keeps the null check and the invoke on the same delegate if a handler
			// unsubscribes in between.
			EventHandler<ConfigurationSavedEventArgs> handler = ConfigurationSaved;

			if (handler != null)
			{
				handler(null, e);
			}
		}
	}
}
