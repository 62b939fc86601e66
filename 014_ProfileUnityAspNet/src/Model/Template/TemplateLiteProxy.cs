/*
 * Exposes the wrapped template's base entity fields plus its name, uuid and description. These are
 * read from the template on each access rather than copied.
 */
using ProfileUnity.Public.Entities;
using System;

namespace ProfileUnity.AspNet.Model.Template
{
    class TemplateLiteProxy : EntityProxy
    {
        protected readonly Public.Entities.Template Template;
        public TemplateLiteProxy(Public.Entities.Template template) : base(template)
        {
            Template = template;
        }

        public string Name => Template.Name;

        public Guid Uuid => Template.Uuid;

        public string Description => Template.Description;
    }
}
