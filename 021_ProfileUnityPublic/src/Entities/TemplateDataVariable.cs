/*
 * Plain holder pairing a variable's name and string with a description.
 */
namespace ProfileUnity.Public.Entities
{
    public class TemplateDataVariable
    {
        public string Description { get; set; }
        public string Name { get; set; }
        public string Variable { get; set; }
    }
}
