/*
 * Describes one INI file edit: an action on a value within a section of the file named by
 * Filespec, together with the data to write.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class IniFile : FilteredConfigurationSetting, ISameAs<IniFile>
    {
        public IniFileActionType Action { get; set; }
        public string Data { get; set; }
        public string Filespec { get; set; }
        public string Section { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// All five own fields must match, with strings compared case-sensitively, before the
        /// filter and base checks run. A null argument gives false.
        /// </summary>
        public bool SameAs(IniFile o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            
            return Action == o.Action && 
                   Data == o.Data && 
                   Filespec == o.Filespec &&
                   Section == o.Section && 
                   Value == o.Value && 
                   base.SameAs(o);
        }
    }
}
