/*
 * Holds just a portability ruleset's Disabled flag, read once in the constructor and not settable
 * from outside.
 */
namespace ProfileUnity.Remote
{
    internal class PortabilityRulesetAnonymous
    {
        public PortabilityRulesetAnonymous(Public.Entities.PortabilityRuleset portabilityRuleset)
        {
            this.Disabled = portabilityRuleset.Disabled;
        }

        public bool Disabled { get; private set; } = false;
    }
}
