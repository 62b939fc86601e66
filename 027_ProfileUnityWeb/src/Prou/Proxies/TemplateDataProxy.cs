/*
 * Holds two settable data carriers for template data. TemplateDataProxy carries template settings
 * as plain properties with no link to an entity. TemplateDataVariableProxy copies Variable, Name
 * and Description from a TemplateDataVariable when it is constructed, so later changes to the
 * source are not reflected.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Constants;
using ProfileUnity.Public.Entities;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TemplateDataProxy
    {
        public string Configuration { get; set; }

        public bool DeployGpo { get; set; }

        public bool EnableLoopback { get; set; }

        public string GpoName { get; set; }

        public string IniPath { get; set; }

        /// <summary>
        /// The single-name and single-parameter forms are marked Obsolete next to their list forms;
        /// both remain settable, and nothing keeps the two forms in step.
        /// </summary>
        [System.Obsolete]
        public string LogoffScriptName { get; set; }

        public List<string> LogoffScriptNames { get; set; }

        [System.Obsolete]
        public string LogoffScriptParameter { get; set; }

        public List<string> LogoffScriptParameters { get; set; }

        public bool ProfileDiskDeploy { get; set; }

        public string ProfileDiskDeploymentPath { get; set; }

        public int ProfileDiskSizeInGb { get; set; }

        public int ProfileDiskVdType { get; set; }

        public string ProfileDiskVirtualDiskPath { get; set; }

        [System.Obsolete]
        public string StartupScriptName { get; set; }

        public List<string> StartupScriptNames { get; set; }

        [System.Obsolete]
        public string StartupScriptParameter { get; set; }

        public List<string> StartupScriptParameters { get; set; }

        /// <summary>
        /// Left null unless assigned, whereas TemplateProxy.Variables returns an empty list for a
        /// null source.
        /// </summary>
        public List<TemplateDataVariableProxy> Variables { get; set; }
    }

    internal class TemplateDataVariableProxy
    {
        /// <summary>
        /// Dereferences the argument at once, so a null variable throws NullReferenceException.
        /// </summary>
        public TemplateDataVariableProxy(TemplateDataVariable templateDataVariable)
        {
            Variable = templateDataVariable.Variable;
            Name = templateDataVariable.Name;
            Description = templateDataVariable.Description;
        }

        public string Variable { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
