/*
 * Copies a template data variable's variable, name and description into settable properties when
 * it is built. Later changes to the source variable are therefore not reflected.
 */
using ProfileUnity.Public.Entities;

namespace ProfileUnity.AspNet.Model.Template
{
    class TemplateDataVariableProxy
    {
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
