/*
 * Read-only view of a user-defined script setting that forwards When, Type and File from the
 * wrapped entity.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class UserDefinedScriptProxy : FilteredConfigurationSettingProxy
    {
        private readonly UserDefinedScript _userDefinedScript;

        public UserDefinedScriptProxy(UserDefinedScript userDefinedScript) : base(userDefinedScript)
        {
            _userDefinedScript = userDefinedScript;
        }

        /// <summary>
        /// These members are virtual, so a subclass can replace what the views read.
        /// </summary>
        public virtual UserDefinedScriptExecuteDuringType During
        {
            get { return _userDefinedScript.During; }
        }

        public virtual UserDefinedScriptType Type
        {
            get { return _userDefinedScript.Type; }
        }

        public virtual string File
        {
            get { return _userDefinedScript.File; }
        }
    }
}
