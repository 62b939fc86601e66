/*
 * Gives a portability setting entity a getter-only view for the config model. The constructor
 * hands the entity to the FilteredConfigurationSettingProxy base and keeps its own reference. Each
 * property reads the matching entity member at call time, so later changes to the entity show
 * through. PortabilityRuleset is the only member that does more than forward: it wraps the
 * referenced ruleset in a lite proxy.
 */
using ProfileUnity.Public.Enums;
using System;
using ps = ProfileUnity.Public.Entities.Modules.PortabilitySetting;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class PortabilitySettingProxy : FilteredConfigurationSettingProxy
    {
        public PortabilitySettingProxy(ps portabilitySetting)
            : base(portabilitySetting)
        {
            _portabilitySetting = portabilitySetting;
        }

        /// <summary>
        /// Set once in the constructor. Every property below reads from it.
        /// </summary>
        private readonly ps _portabilitySetting;

        public PortabilityActionFlag Action
        {
            get
            {
                return _portabilitySetting.Action;
            }
        }

        public Boolean ProcessActionPostLogin
        {
            get
            {
                return _portabilitySetting.ProcessActionPostLogin;
            }
        }

        /// <summary>
        /// SaveOnce and RestoreOnce are returned unchanged, like the other flags. This class
        /// applies no rule between them and ForceSave or ForceRestore.
        /// </summary>
        public Boolean SaveOnce
        {
            get
            {
                return _portabilitySetting.SaveOnce;
            }
        }

        public Boolean RestoreOnce
        {
            get
            {
                return _portabilitySetting.RestoreOnce;
            }
        }

        public PortabilityRulesetLiteProxy PortabilityRuleset
        {
            get
            {
                // A missing ruleset is passed through as null rather than as an empty proxy, so
                // callers must check for null before use.
                if (_portabilitySetting.PortabilityRuleset == null) { return null; }

                // Nothing is cached, so a new lite proxy is created on every read. Two reads
                // return different objects that wrap the same ruleset.
                return new PortabilityRulesetLiteProxy(_portabilitySetting.PortabilityRuleset);
            }
        }

        public Boolean ApplyRegistryRules
        {
            get
            {
                return _portabilitySetting.ApplyRegistryRules;
            }
        }

        public Boolean IsolateSubkeys
        {
            get
            {
                return _portabilitySetting.IsolateSubkeys;
            }
        }

        public Boolean UseVss
        {
            get
            {
                return _portabilitySetting.UseVss;
            }
        }

        public Boolean ApplyFilesystemRules
        {
            get
            {
                return _portabilitySetting.ApplyFilesystemRules;
            }
        }

        public Boolean IsolateSubdirectories
        {
            get
            {
                return _portabilitySetting.IsolateSubdirectories;
            }
        }

        public Boolean ApplyFilesystemRulesToLocalOnly
        {
            get
            {
                return _portabilitySetting.ApplyFilesystemRulesToLocalOnly;
            }
        }

        public String SavePath
        {
            get
            {
                return _portabilitySetting.SavePath;
            }
        }

        public String RestoreOnceTrackingPath
        {
            get
            {
                return _portabilitySetting.RestoreOnceTrackingPath;
            }
        }

        public String Uid
        {
            get
            {
                return _portabilitySetting.Uid;
            }
        }

        public Boolean ForceSave
        {
            get
            {
                return _portabilitySetting.ForceSave;
            }
        }

        public Boolean ForceRestore
        {
            get
            {
                return _portabilitySetting.ForceRestore;
            }
        }
    }
}
