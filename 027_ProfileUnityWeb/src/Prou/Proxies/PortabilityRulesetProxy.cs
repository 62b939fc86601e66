/*
 * Presents a PortabilityRuleset with its registry and filesystem rules wrapped as
 * RegistryRuleProxy and FilesystemRuleProxy lists. Each list is built on its first read and cached
 * in a field. Later reads return that same List instance and do not see rules added to the entity
 * afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PortabilityRulesetProxy : EntityProxy
    {
        private readonly PortabilityRuleset _portabilityRuleset;

        /// <summary>
        /// Both caches stay null until their getter first runs; after that they are never rebuilt.
        /// </summary>
        private List<FilesystemRuleProxy> _filesystemRuleProxies;

        private List<RegistryRuleProxy> _registryRuleProxies;

        /// <summary>
        /// Name and Comments have no null check, unlike the lite proxy, so the ruleset must be
        /// non-null.
        /// </summary>
        public string Name { get { return _portabilityRuleset.Name; } }

        public string Comments { get { return _portabilityRuleset.Comments; } }

        public List<RegistryRuleProxy> RegistryRules
        {
            get
            {
                if (_registryRuleProxies != null) return _registryRuleProxies;

                _registryRuleProxies = new List<RegistryRuleProxy>();

                // A null RegistryRules on the entity still caches an empty list, so this getter
                // never returns null.
                if (_portabilityRuleset.RegistryRules != null)
                    _registryRuleProxies.AddRange(_portabilityRuleset.RegistryRules.Select(x => new RegistryRuleProxy(x)).ToArray());

                return _registryRuleProxies;
            }
        }

        public List<FilesystemRuleProxy> FilesystemRules
        {
            get
            {
                if (_filesystemRuleProxies != null) return _filesystemRuleProxies;

                _filesystemRuleProxies = new List<FilesystemRuleProxy>();

                // Same rule as for registry rules: a null source gives a cached empty list, not
                // null.
                if (_portabilityRuleset.FilesystemRules != null)
                    _filesystemRuleProxies.AddRange(_portabilityRuleset.FilesystemRules.Select(x => new FilesystemRuleProxy(x)).ToArray());
                return _filesystemRuleProxies;
            }
        }

        public PortabilityRulesetProxy(PortabilityRuleset portabilityRuleset) : base(portabilityRuleset)
        {
            _portabilityRuleset = portabilityRuleset;
        }
    }
}
