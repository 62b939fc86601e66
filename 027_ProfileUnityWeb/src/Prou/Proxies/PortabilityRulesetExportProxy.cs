/*
 * Adds export metadata to the full ruleset proxy. Exported returns DateTime.Now in local time on
 * each read, so two reads can differ, and ProfileUnityVersion comes from EnvironmentUtility.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PortabilityRulesetExportProxy : PortabilityRulesetProxy, IExportable
    {
        public DateTime Exported { get { return DateTime.Now; } }

        public string ProfileUnityVersion { get { return EnvironmentUtility.ProductVersion; } }

        public PortabilityRulesetExportProxy(PortabilityRuleset portabilityRuleset) : base(portabilityRuleset)
        {
        }
    }
}
