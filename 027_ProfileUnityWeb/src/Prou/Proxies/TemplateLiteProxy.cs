/*
 * Base template proxy exposing Name, Uuid and Description read from the entity. Its protected
 * Template field is what TemplateProxy and TemplateExportProxy read for their extra properties.
 */
using System;
using ProfileUnity.Public.Entities;
using ProfileUnity.Web.Proxies;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class TemplateLiteProxy : EntityProxy
    {
        protected readonly Template Template;

        public string Name { get { return Template.Name; } }

        public Guid Uuid { get { return Template.Uuid; } }

        public string Description { get { return Template.Description; } }

        public TemplateLiteProxy(Template template) : base(template)
        {
            Template = template;
        }
    }
}
