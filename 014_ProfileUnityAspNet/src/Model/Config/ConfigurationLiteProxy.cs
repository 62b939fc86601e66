/*
 * Wraps a configuration as a lightweight view with only its name, notes, comments, permissions and
 * deployment details.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Model-friendly version of Lite Configuration without all of the settings etc.
    /// </summary>
    internal class ConfigurationLiteProxy : EntityProxy
    {
        private readonly Configuration _configuration;

        public ConfigurationLiteProxy(Configuration configuration) : base(configuration)
        {
            _configuration = configuration;
        }

        public virtual string Comments => _configuration.Comments;
        /// <summary>
        /// Unlike the other members, the deployment fields are settable and not read from the
        /// configuration, so they stay null unless the caller assigns them.
        /// </summary>
        public virtual string LastDeployedBy { get; set; }
        public virtual DateTime? LastDeployedDate { get; set; }
        public virtual string Name => _configuration.Name;
        public virtual string Notes => _configuration.Notes;
        /// <summary>
        /// The as-cast with ?. gives null when the configuration is not a
        /// ConfigurationWithPermissions.
        /// </summary>
        public virtual IList<string> Permissions => (_configuration as ConfigurationManager.ConfigurationWithPermissions)?.Permissions;
    }
}
