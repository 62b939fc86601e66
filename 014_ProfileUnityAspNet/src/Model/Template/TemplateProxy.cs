/*
 * Extends the lite template proxy with the template's GPO, profile disk, cloud storage and
 * multi-session settings, each read live from the wrapped template. The script and variable lists
 * are rebuilt as new proxy lists on every property access. A null source list yields an empty list
 * rather than null.
 */
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using System.Collections.Generic;
using System.Linq;

namespace ProfileUnity.AspNet.Model.Template
{
    class TemplateProxy : TemplateLiteProxy
    {
        public TemplateProxy(Public.Entities.Template template) : base(template)
        {
        }

        public string Configuration => Template.Configuration;

        public bool DeployGpo => Template.DeployGpo;

        public bool EnableCloudStorage => Template.EnableCloudStorage;

        public bool EnableMultiSession => Template.EnableMultiSession;

        public bool EnableLoopback => Template.EnableLoopback;

        public string GpoName => Template.GpoName;

        public string IniPath => Template.IniPath;

        public GpoScriptOrderType LogoffScriptOrder => Template.LogoffScriptOrder;

        /// <summary>
        /// Each read builds a fresh list, so edits to the returned list do not touch the template.
        /// For example, a template with two logoff scripts gives two GpoScriptProxy items in the
        /// same order.
        /// </summary>
        public List<GpoScriptProxy> LogoffScripts => Template.LogoffScripts?.Select(x => new GpoScriptProxy(x)).ToList() ?? new List<GpoScriptProxy>();

        public bool ProfileDiskDeploy => Template.ProfileDiskDeploy;

        public string ProfileDiskDeploymentPath => Template.ProfileDiskDeploymentPath;

        public int ProfileDiskSizeInGb => Template.ProfileDiskSizeInGb;

        public int ProfileDiskVdType => Template.ProfileDiskVdType;

        public string ProfileDiskVirtualDiskPath => Template.ProfileDiskVirtualDiskPath;

        public GpoScriptOrderType StartupScriptOrder => Template.StartupScriptOrder;

        public List<GpoScriptProxy> StartupScripts => Template.StartupScripts?.Select(x => new GpoScriptProxy(x)).ToList() ?? new List<GpoScriptProxy>();

        /// <summary>
        /// The same empty-list fallback applies here, so callers can enumerate Variables without a
        /// null check.
        /// </summary>
        public List<TemplateDataVariableProxy> Variables => Template.Variables?.Select(x => new TemplateDataVariableProxy(x)).ToList() ?? new List<TemplateDataVariableProxy>();
    }
}
