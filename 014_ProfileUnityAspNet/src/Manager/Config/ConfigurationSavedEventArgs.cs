/*
 * Event payload carrying the Configuration that was just saved.
 */
using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Manager.Config
{
    public class ConfigurationSavedEventArgs : EventArgs
	{
		public Configuration Configuration { get; set; }
	}
}
