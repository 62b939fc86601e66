/*
 * Exposes a portability setting read-only: the action, save and restore options, the ruleset to
 * apply, registry and filesystem rule switches, and paths and identifiers used for tracking. Most
 * properties read the wrapped entity on each access. The ruleset is wrapped in a new lite proxy
 * each time it is read.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class PortabilitySettingProxy : FilteredConfigurationSettingProxy
    {
        private readonly PortabilitySetting _portabilitySetting;

        public PortabilitySettingProxy(PortabilitySetting portabilitySetting) : base(portabilitySetting)
        {
            _portabilitySetting = portabilitySetting;
        }

        public PortabilityActionFlag Action => _portabilitySetting.Action;

        public bool ProcessActionPostLogin => _portabilitySetting.ProcessActionPostLogin;

        public bool SaveOnce => _portabilitySetting.SaveOnce;

        public bool RestoreOnce => _portabilitySetting.RestoreOnce;

        /// <summary>
        /// A null ruleset gives null. Otherwise a new PortabilityRulesetLiteProxy is built on every
        /// read, so two reads give different objects; unlike Filter in the base, nothing is cached.
        /// </summary>
        public PortabilityRulesetLiteProxy PortabilityRuleset => _portabilitySetting.PortabilityRuleset == null ? null : new PortabilityRulesetLiteProxy(_portabilitySetting.PortabilityRuleset);

        public bool ApplyRegistryRules => _portabilitySetting.ApplyRegistryRules;

        public bool IsolateSubkeys => _portabilitySetting.IsolateSubkeys;

        public bool UseVss => _portabilitySetting.UseVss;

        public bool ApplyFilesystemRules => _portabilitySetting.ApplyFilesystemRules;

        public bool IsolateSubdirectories => _portabilitySetting.IsolateSubdirectories;

        public bool ApplyFilesystemRulesToLocalOnly => _portabilitySetting.ApplyFilesystemRulesToLocalOnly;

        public string SavePath => _portabilitySetting.SavePath;

        public string RestoreOnceTrackingPath => _portabilitySetting.RestoreOnceTrackingPath;

        public string Uid => _portabilitySetting.Uid;

        public bool ForceSave => _portabilitySetting.ForceSave;

        public bool ForceRestore => _portabilitySetting.ForceRestore;
    }
}
