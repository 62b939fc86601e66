/*
 * Getter-only view over a user-defined script entity. It passes the entity to the
 * FilteredConfigurationSettingProxy base and forwards when to run, script type and file path.
 */
using System;
using ProfileUnity.Public.Enums;
using uds = ProfileUnity.Public.Entities.Modules.UserDefinedScript;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class UserDefinedScriptProxy : FilteredConfigurationSettingProxy
    {
        public UserDefinedScriptProxy(uds userDefinedScript)
            : base(userDefinedScript)
        {
            _userDefinedScript = userDefinedScript;
        }

        private readonly uds _userDefinedScript;

        /// <summary>
        /// The properties are virtual, so a subclass can return something other than the entity's
        /// value.
        /// </summary>
        public virtual UserDefinedScriptExecuteDuringType During
        {
            get
            {
                return _userDefinedScript.During;
            }
        }

        public virtual UserDefinedScriptType Type
        {
            get
            {
                return _userDefinedScript.Type;
            }
        }

        public virtual String File
        {
            get
            {
                return _userDefinedScript.File;
            }
        }
    }
}
