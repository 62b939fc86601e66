using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;
using System;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for the User Defined Script settings.
    /// </summary>
    public class UserDefinedScript : FilteredConfigurationSetting, ISameAs<UserDefinedScript>
    {
        /// <summary>
        ///     Gets or sets during which processing to execute the script.
        /// </summary>
        /// <value>The during.</value>
        public UserDefinedScriptExecuteDuringType During { get; set; }

        /// <summary>
        ///     Gets or sets the type of the script.
        /// </summary>
        /// <value>The type.</value>
        public UserDefinedScriptType Type { get; set; }

        /// <summary>
        ///     Gets or sets the fullpath script file.
        /// </summary>
        /// <value>The file.</value>
        public string File { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(UserDefinedScript o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // File is compared as an exact string, so the same script path in different case
            // counts as different.
            return During == o.During && Type == o.Type && File == o.File && base.SameAs(o);
        }
    }
}
