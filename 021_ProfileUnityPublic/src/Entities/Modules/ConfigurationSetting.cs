/*
 * Supplies the fields that the module settings share (description, disabled flag and sequence) and
 * the last step of the SameAs chain in the derived settings.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public abstract class ConfigurationSetting : ISameAs<ConfigurationSetting>
    {
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public int Sequence { get; set; }
        
        /// <summary>
        /// This method is not virtual. When it is called through a ConfigurationSetting reference,
        /// only these three fields are compared, whatever the runtime type.
        /// </summary>
        public bool SameAs(ConfigurationSetting o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            
            return Description == o.Description && 
                   Sequence == o.Sequence && 
                   Disabled == o.Disabled;
        }
    }
}
