/*
 * Adds a template's deployment settings to the lite proxy. Scalar settings read straight through
 * to the entity. The script and variable lists are rebuilt as new proxy lists on every read, so
 * callers get fresh instances each time, and edits to a returned list do not reach the entity.
 */
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TemplateProxy : TemplateLiteProxy
    {
        public string Configuration { get { return Template.Configuration; } }

        public bool DeployGpo { get { return Template.DeployGpo; } }

        public bool EnableCloudStorage { get { return Template.EnableCloudStorage; } }

        public bool EnableMultiSession { get { return Template.EnableMultiSession; } }

        public bool EnableLoopback { get { return Template.EnableLoopback; } }

        public string GpoName { get { return Template.GpoName; } }

        public string IniPath { get { return Template.IniPath; } }

        /// <summary>
        /// The order type is passed through as stored; the script lists below are not sorted by it.
        /// </summary>
        public GpoScriptOrderType LogoffScriptOrder { get { return Template.LogoffScriptOrder; } }

        /// <summary>
        /// A null LogoffScripts on the entity yields an empty list, so this never returns null;
        /// with two scripts, each read creates two new GpoScriptProxy objects.
        /// </summary>
        public List<GpoScriptProxy> LogoffScripts { get { return Template.LogoffScripts?.Select(x => new GpoScriptProxy(x)).ToList() ?? new List<GpoScriptProxy>(); } }

        public bool ProfileDiskDeploy { get { return Template.ProfileDiskDeploy; } }

        public string ProfileDiskDeploymentPath { get { return Template.ProfileDiskDeploymentPath; } }

        public int ProfileDiskSizeInGb { get { return Template.ProfileDiskSizeInGb; } }

        public int ProfileDiskVdType { get { return Template.ProfileDiskVdType; } }

        public string ProfileDiskVirtualDiskPath { get { return Template.ProfileDiskVirtualDiskPath; } }

        public GpoScriptOrderType StartupScriptOrder { get { return Template.StartupScriptOrder; } }

        public List<GpoScriptProxy> StartupScripts { get { return Template.StartupScripts?.Select(x => new GpoScriptProxy(x)).ToList() ?? new List<GpoScriptProxy>(); } }

        /// <summary>
        /// Each variable goes through TemplateDataVariableProxy, which copies its values at
        /// construction, so the returned items are snapshots.
        /// </summary>
        public List<TemplateDataVariableProxy> Variables { get { return Template.Variables?.Select(x => new TemplateDataVariableProxy(x)).ToList() ?? new List<TemplateDataVariableProxy>(); } }

        public TemplateProxy(Template template) : base(template)
        {
        }
    }
}
