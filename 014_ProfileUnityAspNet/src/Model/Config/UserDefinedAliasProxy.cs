/*
 * Getter-only view over a user-defined alias entity. The constructor passes the entity to the
 * FilteredConfigurationSettingProxy base and keeps a reference. Each property forwards the alias
 * type, name, format, field choices and substring bounds unchanged at read time.
 */
using System;
using ProfileUnity.Public.Enums;
using uda = ProfileUnity.Public.Entities.Modules.UserDefinedAlias;

namespace ProfileUnity.AspNet.Model.Config
{
    internal class UserDefinedAliasProxy : FilteredConfigurationSettingProxy
    {
        public UserDefinedAliasProxy(uda userDefinedAlias)
            : base(userDefinedAlias)
        {
            _userDefinedAlias = userDefinedAlias;
        }

        private readonly uda _userDefinedAlias;

        public UserDefinedAliasType AliasType
        {
            get
            {
                return _userDefinedAlias.AliasType;
            }
        }

        public String AliasName
        {
            get
            {
                return _userDefinedAlias.AliasName;
            }
        }

        public UserDefinedAliasNameFormatType NameFormat
        {
            get
            {
                return _userDefinedAlias.NameFormat;
            }
        }

        /// <summary>
        /// Simple and advanced field selections are both exposed. Nothing here chooses between them
        /// by NameFormat or AliasType.
        /// </summary>
        public UserDefinedAliasSimpleFieldType SimpleAliasField
        {
            get
            {
                return _userDefinedAlias.SimpleAliasField;
            }
        }

        public UserDefinedAliasAdvancedFieldType AdvancedAliasField
        {
            get
            {
                return _userDefinedAlias.AdvancedAliasField;
            }
        }

        /// <summary>
        /// SpecifySubstring, SubstringBegin and SubstringEnd are returned as stored. This class
        /// neither checks that begin is not past end nor applies the substring.
        /// </summary>
        public Boolean SpecifySubstring
        {
            get
            {
                return _userDefinedAlias.SpecifySubstring;
            }
        }

        public Int32 SubstringBegin
        {
            get
            {
                return _userDefinedAlias.SubstringBegin;
            }
        }

        public Int32 SubstringEnd
        {
            get
            {
                return _userDefinedAlias.SubstringEnd;
            }
        }
    }
}
