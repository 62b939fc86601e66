using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    /// <summary>
    ///     Definition for User Defined Alias settings.
    /// </summary>
    public class UserDefinedAlias : FilteredConfigurationSetting, ISameAs<UserDefinedAlias>
    {
        /// <summary>
        ///     Gets or sets the advanced field to parse.
        /// </summary>
        /// <value>The advanced alias field.</value>
        public UserDefinedAliasAdvancedFieldType AdvancedAliasField { get; set; }

        /// <summary>
        ///     Gets or sets the name of the alias. The substitution token.
        /// </summary>
        /// <value>The name of the alias.</value>
        public string AliasName { get; set; }

        /// <summary>
        ///     Gets or sets the type of alias to create.
        /// </summary>
        /// <value>The type of the alias.</value>
        public UserDefinedAliasType AliasType { get; set; }

        /// <summary>
        ///     Gets or sets the name of the format.
        /// </summary>
        /// <value>The name of the format.</value>
        public UserDefinedAliasNameFormatType NameFormat { get; set; }

        /// <summary>
        ///     Gets or sets the simple field to parse.
        /// </summary>
        /// <value>The simple alias field.</value>
        public UserDefinedAliasSimpleFieldType SimpleAliasField { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether to specify component substring.
        /// </summary>
        /// <value><c>true</c> if to specify substring; otherwise, <c>false</c>.</value>
        public bool SpecifySubstring { get; set; }

        /// <summary>
        ///     Gets or sets the substring begin index.
        /// </summary>
        /// <value>The substring begin.</value>
        public int SubstringBegin { get; set; }

        /// <summary>
        ///     Gets or sets the substring end index.
        /// </summary>
        /// <value>The substring end.</value>
        public int SubstringEnd { get; set; }

        /// <summary>
        ///     Checks for similarity between this object and the specified object.
        /// </summary>
        /// <param name="o">The object to check for similarity</param>
        /// <returns>True if similar; otherwise, false;</returns>
        public bool SameAs(UserDefinedAlias o)
        {
            // A null argument is never similar.
            if (o == null) return false;
            if ((object)this == o) return true;
            // Both the simple and the advanced field, and both substring indexes, are compared
            // whatever the alias type or SpecifySubstring say, so unused values still make two
            // aliases differ.
            return AdvancedAliasField == o.AdvancedAliasField &&
                   AliasName == o.AliasName &&
                   AliasType == o.AliasType &&
                   NameFormat == o.NameFormat &&
                   SimpleAliasField == o.SimpleAliasField &&
                   SpecifySubstring == o.SpecifySubstring &&
                   SubstringBegin == o.SubstringBegin &&
                   SubstringEnd == o.SubstringEnd &&
                   base.SameAs(o);
        }
    }
}
