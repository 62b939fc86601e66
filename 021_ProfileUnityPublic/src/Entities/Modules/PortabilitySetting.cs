using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the Portability modules settings.
    /// </summary>
    public class PortabilitySetting : FilteredConfigurationSetting, ISameAs<PortabilitySetting>
    {
        /// <summary>
        ///     The portability ruleset identifier.
        /// </summary>
        private string _portabilityRulesetId;

        /// <summary>
        ///     Gets or sets the action to take.
        /// </summary>
        /// <value>The action.</value>
        public PortabilityActionFlag Action { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to perform capture or setup after the user logs in.
        /// </summary>
        /// <value><c>true</c> if to process after the user logs in; otherwise, <c>false</c>.</value>
        public bool ProcessActionPostLogin { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether ruleset filesystem rules are applied.
        /// </summary>
        /// <value><c>true</c> if filesystem rules are applied; otherwise, <c>false</c>.</value>
        public bool ApplyFilesystemRules { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether ruleset filesystem rules are applied to local filesystem rules only.
        /// </summary>
        /// <value>
        ///     <c>true</c> if rule is set to apply to moved local filesystem rules only; otherwise, <c>false</c> if rule is set
        ///     to apply to local only rules only.
        /// </value>
        public bool ApplyFilesystemRulesToLocalOnly { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether ruleset registry rules are applied.
        /// </summary>
        /// <value><c>true</c> if registry rules are applied; otherwise, <c>false</c>.</value>
        public bool ApplyRegistryRules { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether versions of the directory are isolated by type for each individual user.
        /// </summary>
        /// <value><c>true</c> if to isolate directory versions by type; otherwise, <c>false</c>.</value>
        public bool IsolateSubdirectories { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether versions of the key are isolated by type for each individual user.
        /// </summary>
        /// <value><c>true</c> if to isolate key versions by type; otherwise, <c>false</c>.</value>
        public bool IsolateSubkeys { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to use VSS (Volume Shadow Copy) for saving and restoring locked files.
        /// </summary>
        /// <value><c>true</c> if VSS is to be used and the volume is vss enabled; otherwise, <c>false</c>.</value>
        public bool UseVss { get; set; }

        /// <summary>
        ///     Gets or sets the portability ruleset.
        /// </summary>
        /// <value>The portability ruleset.</value>
        public PortabilityRuleset PortabilityRuleset { get; set; }

        /// <summary>
        ///     Gets or sets the portability ruleset identifier.
        /// </summary>
        /// <value>The ruleset identifier.</value>
        public string PortabilityRulesetId
        {
            get
            {
                // The identifier falls back to the attached ruleset's Id only while no identifier
                // was set, and the first read caches that Id; later changes to the ruleset do not
                // update it.
                if (_portabilityRulesetId.IsEmpty() && PortabilityRuleset != null)
                    _portabilityRulesetId = PortabilityRuleset.Id;
                return _portabilityRulesetId;
            }
            // Setting null or empty lets the next read fall back to the ruleset's Id again.
            set => _portabilityRulesetId = value;
        }

        /// <summary>
        ///     Gets or sets a value indicating whether to restore the setting on the first user login only.
        /// </summary>
        /// <value><c>true</c> if more to restore once; otherwise, <c>false</c>.</value>
        public bool RestoreOnce { get; set; }

        /// <summary>
        ///     Gets or sets the restore once tracking path.
        /// </summary>
        /// <value>The restore once tracking path.</value>
        public string RestoreOnceTrackingPath { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to capture the setting on the first user logoff only.
        /// </summary>
        /// <value><c>true</c> if to save the setting once; otherwise, <c>false</c>.</value>
        public bool SaveOnce { get; set; }

        /// <summary>
        ///     Gets or sets the path destination on the filesystem.
        /// </summary>
        /// <value>The save path.</value>
        public string SavePath { get; set; }

        /// <summary>
        ///     Gets or sets the unique identifier for the portability module.
        ///     Do not set an Uid unless you know what you're doing!
        ///     This field is only recommended for import as a method to determine if the module exists.
        /// </summary>
        /// <value>The UID.</value>
        public string Uid { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to perform a post logon force save.
        /// </summary>
        /// <value><c>true</c> to forcibly save post logon; otherwise false.</value>
        public bool ForceSave { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to perform a pre logon force restore.
        /// </summary>
        /// <value><c>true</c> to forcibly restore pre logon; otherwise false.</value>
        public bool ForceRestore { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(PortabilitySetting o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // PortabilityRulesetId is not compared, only the ruleset object itself, so two
            // settings that point at different rulesets by identifier alone still match when both
            // rulesets are null.
            return Action == o.Action &&
                   ProcessActionPostLogin == o.ProcessActionPostLogin &&
                   ApplyFilesystemRules == o.ApplyFilesystemRules &&
                   ApplyFilesystemRulesToLocalOnly == o.ApplyFilesystemRulesToLocalOnly &&
                   ApplyRegistryRules == o.ApplyRegistryRules &&
                   IsolateSubdirectories == o.IsolateSubdirectories &&
                   IsolateSubkeys == o.IsolateSubkeys &&
                   UseVss == o.UseVss &&
                   (PortabilityRuleset?.SameAs(o.PortabilityRuleset) ?? o.PortabilityRuleset == null) &&
                   RestoreOnce == o.RestoreOnce &&
                   RestoreOnceTrackingPath == o.RestoreOnceTrackingPath &&
                   SaveOnce == o.SaveOnce &&
                   SavePath == o.SavePath &&
                   Uid == o.Uid &&
                   ForceSave == o.ForceSave &&
                   ForceRestore == o.ForceRestore &&
                   base.SameAs(o);
        }
    }
}
