/*
 * Lightweight ruleset view with Name, Comments and a caller-set UsedIn count that starts at 0.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PortabilityRulesetLiteProxy : EntityProxy
    {
        private readonly PortabilityRuleset _portabilityRuleset;

        /// <summary>
        /// Unlike the full ruleset proxy, both getters tolerate a null ruleset and then return the
        /// literal "None".
        /// </summary>
        public string Name { get { return _portabilityRuleset == null ? "None" : _portabilityRuleset.Name; } }

        public string Comments { get { return _portabilityRuleset == null ? "None" : _portabilityRuleset.Comments; } }

        public long UsedIn { get; set; }

        public PortabilityRulesetLiteProxy(PortabilityRuleset portabilityRuleset) : base(portabilityRuleset)
        {
            _portabilityRuleset = portabilityRuleset;
        }
    }
}
