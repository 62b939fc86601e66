/*
 * Wraps one RegistryRule as read-only Operation, Scope, Hive and Path values, and
 * PortabilityRulesetProxy.RegistryRules creates one per rule. It derives from no proxy base class
 * and reads the rule on each access.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class RegistryRuleProxy
    {
        private readonly RegistryRule _registryRule;

        public RuleOperationType Operation { get { return _registryRule.Operation; } }

        public RegistryScopeType Scope { get { return _registryRule.Scope; } }

        public PortabilityRegistryHiveType Hive { get { return _registryRule.Hive; } }
        
        public string Path { get { return _registryRule.Path; } }

        public RegistryRuleProxy(RegistryRule registryRule)
        {
            _registryRule = registryRule;
        }
    }
}
