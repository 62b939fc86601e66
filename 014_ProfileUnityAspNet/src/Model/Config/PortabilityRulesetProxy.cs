/*
 * Wraps a PortabilityRuleset entity in a getter-only view, hands it to the EntityProxy base, and
 * forwards Name and Comments on each read. The two rule lists are built lazily. The first read of
 * RegistryRules or FilesystemRules wraps each entity rule in its own proxy and stores the list.
 * Later reads return that same list instance.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class PortabilityRulesetProxy : EntityProxy
    {
        public PortabilityRulesetProxy(PortabilityRuleset portabilityRuleset)
            : base(portabilityRuleset)
        {
            _portabilityRuleset = portabilityRuleset;
        }

        private readonly PortabilityRuleset _portabilityRuleset;

        /// <summary>
        /// Null until FilesystemRules is first read, then holds the cached wrapped list.
        /// </summary>
        private List<FilesystemRuleProxy> _filesystemRuleProxies;

        /// <summary>
        /// Null until RegistryRules is first read, then holds the cached wrapped list.
        /// </summary>
        private List<RegistryRuleProxy> _registryRuleProxies;

        public string Name
        {
            get
            {
                return _portabilityRuleset.Name;
            }
        }

        public string Comments
        {
            get
            {
                return _portabilityRuleset.Comments;
            }
        }

        public List<RegistryRuleProxy> RegistryRules
        {
            get
            {
                // The list is built once and then reused. Rules added to the entity after the
                // first read do not appear, and a null entity collection yields an empty list,
                // never null.
                if (_registryRuleProxies == null)
                {
                    _registryRuleProxies = new List<RegistryRuleProxy>();
                    if (_portabilityRuleset.RegistryRules != null)
                    {
                        _registryRuleProxies.AddRange(_portabilityRuleset.RegistryRules.Select(x => new RegistryRuleProxy(x)).ToArray());
                    }
                }

                return _registryRuleProxies;
            }
        }

        public List<FilesystemRuleProxy> FilesystemRules
        {
            get
            {
                // Same lazy build as RegistryRules. A null FilesystemRules on the entity gives an
                // empty list.
                if (_filesystemRuleProxies == null)
                {
                    _filesystemRuleProxies = new List<FilesystemRuleProxy>();
                    if (_portabilityRuleset.FilesystemRules != null)
                    {
                        _filesystemRuleProxies.AddRange(_portabilityRuleset.FilesystemRules.Select(x => new FilesystemRuleProxy(x)).ToArray());
                    }
                }

                return _filesystemRuleProxies;
            }
        }
    }
}
