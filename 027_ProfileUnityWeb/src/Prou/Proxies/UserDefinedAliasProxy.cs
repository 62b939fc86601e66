/*
 * Read-only view of a user-defined alias setting. Each getter forwards to the wrapped entity on
 * every read, and the same entity is passed to the base proxy.
 */
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Web.Prou.Proxies
{
    internal class UserDefinedAliasProxy : FilteredConfigurationSettingProxy
    {
        private readonly UserDefinedAlias _userDefinedAlias;

        public UserDefinedAliasProxy(UserDefinedAlias userDefinedAlias) : base(userDefinedAlias)
        {
            _userDefinedAlias = userDefinedAlias;
        }

        public UserDefinedAliasType AliasType
        {
            get { return _userDefinedAlias.AliasType; }
        }

        public string AliasName
        {
            get { return _userDefinedAlias.AliasName; }
        }

        public UserDefinedAliasNameFormatType NameFormat
        {
            get { return _userDefinedAlias.NameFormat; }
        }

        /// <summary>
        /// The simple and advanced field values are both exposed whatever AliasType holds, so a
        /// view must pick the one that matches the type.
        /// </summary>
        public UserDefinedAliasSimpleFieldType SimpleAliasField
        {
            get { return _userDefinedAlias.SimpleAliasField; }
        }

        public UserDefinedAliasAdvancedFieldType AdvancedAliasField
        {
            get { return _userDefinedAlias.AdvancedAliasField; }
        }

        public bool SpecifySubstring
        {
            get { return _userDefinedAlias.SpecifySubstring; }
        }

        /// <summary>
        /// SubstringBegin and SubstringEnd are passed through unchecked. They are returned even
        /// when SpecifySubstring is false, and nothing here compares them with each other.
        /// </summary>
        public int SubstringBegin
        {
            get { return _userDefinedAlias.SubstringBegin; }
        }

        public int SubstringEnd
        {
            get { return _userDefinedAlias.SubstringEnd; }
        }
    }
}
