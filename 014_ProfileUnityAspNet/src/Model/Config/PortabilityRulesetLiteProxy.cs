/*
 * Read-only summary of a portability ruleset for listing, built on EntityProxy and able to wrap a
 * null ruleset.
 */
namespace ProfileUnity.AspNet.Model.Config
{
    internal class PortabilityRulesetLiteProxy : EntityProxy
    {
        private readonly Public.Entities.PortabilityRuleset _portabilityRuleset;

        public PortabilityRulesetLiteProxy(Public.Entities.PortabilityRuleset portabilityRuleset) : base(portabilityRuleset)
        {
            _portabilityRuleset = portabilityRuleset;
        }

        /// <summary>
        /// Name and Comments both become the text None when no ruleset is wrapped.
        /// </summary>
        public string Name => _portabilityRuleset != null ? _portabilityRuleset.Name : "None";

        public string Comments => _portabilityRuleset != null ? _portabilityRuleset.Comments : "None";

        public long UsedIn { get; set; }
    }
}
