/*
 * Pairs a ConfigurationSaved event with a method that raises it for a given Configuration.
 */
using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Web.Entities
{
	public interface IConfigurationSavedListener
	{
		event EventHandler<ConfigurationSavedEventArgs> ConfigurationSaved;
		void RaiseConfigurationSaved(Configuration configuration);
	}
}
