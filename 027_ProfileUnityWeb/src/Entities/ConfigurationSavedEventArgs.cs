/*
 * Carries the saved Configuration to handlers of the saved event.
 */
using System;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Web.Entities
{
    public class ConfigurationSavedEventArgs : EventArgs
    {
        public Configuration Configuration { get; set; }
    }
}
