/*
 * Wraps a portability registry rule entity without any base proxy. It forwards the rule's
 * operation, scope, hive and path on each read. PortabilityRulesetProxy creates one of these per
 * rule when it first builds its RegistryRules list.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class RegistryRuleProxy
    {
        public RegistryRuleProxy(RegistryRule registryRule)
        {
            _registryRule = registryRule;
        }

        /// <summary>
        /// Set once by the constructor and used by all four properties.
        /// </summary>
        private readonly RegistryRule _registryRule;

        public RuleOperationType Operation
        {
            get
            {
                return _registryRule.Operation;
            }
        }

        public RegistryScopeType Scope
        {
            get
            {
                return _registryRule.Scope;
            }
        }

        public PortabilityRegistryHiveType Hive
        {
            get
            {
                return _registryRule.Hive;
            }
        }

        public String Path
        {
            get
            {
                return _registryRule.Path;
            }
        }
    }
}
