/*
 * Adds export stamps to the full template proxy: Exported is DateTime.Now, read anew on every
 * access, and ProfileUnityVersion comes from EnvironmentUtility.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TemplateExportProxy : TemplateProxy, IExportable
    {
        public DateTime Exported { get { return DateTime.Now; } }

        public string ProfileUnityVersion { get { return EnvironmentUtility.ProductVersion; } }

        public TemplateExportProxy(Template template) : base(template)
        {
        }
    }
}
