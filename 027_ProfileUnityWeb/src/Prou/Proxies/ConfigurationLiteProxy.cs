/*
 * Wraps a Configuration for list views: Comments, Name and Notes read through to the entity, while
 * LastDeployedBy and LastDeployedDate are settable values that the caller fills in, since the
 * constructor leaves them null.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Entities.ConfigurationManager;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class ConfigurationLiteProxy : EntityProxy
    {
        private readonly Configuration _configuration;

        public virtual string Comments => _configuration.Comments;
        public virtual string LastDeployedBy { get; set; }
        public virtual DateTime? LastDeployedDate { get; set; }
        public virtual string Name => _configuration.Name;
        public virtual string Notes => _configuration.Notes;
        public virtual IList<string> Permissions
        {
            get
            {
                // The as-cast yields null unless the runtime type is ConfigurationWithPermissions,
                // so plain configurations report null Permissions rather than an empty list.
                var c = _configuration as ConfigurationWithPermissions;
                return c?.Permissions;
            }
        }

        public ConfigurationLiteProxy(Configuration configuration) : base(configuration)
        {
            _configuration = configuration;
        }
    }
}
