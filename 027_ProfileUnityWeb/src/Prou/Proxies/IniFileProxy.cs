/*
 * Read-only view of an INI file setting: the action, the file spec, and the section, value and
 * data strings. All pass through unchanged from the wrapped entity, and filtering comes from the
 * base.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class IniFileProxy : FilteredConfigurationSettingProxy
    {
        private readonly IniFile _iniFile;

        public IniFileProxy(IniFile iniFile) : base(iniFile)
        {
            _iniFile = iniFile;
        }

        public IniFileActionType Action => _iniFile.Action;

        public string Filespec => _iniFile.Filespec;

        public string Section => _iniFile.Section;

        public string Value => _iniFile.Value;

        public string Data => _iniFile.Data;
    }
}
