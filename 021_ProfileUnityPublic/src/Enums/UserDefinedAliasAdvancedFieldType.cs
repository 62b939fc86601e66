/*
 * Lists the user attributes an advanced alias can draw its value from, each with a display Name
 * and an empty Description. Only FirstName has an explicit value. Every other member counts up by
 * one from it, so inserting a member shifts all the members that follow.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    /// <summary>
    /// The values match UserDefinedAliasSimpleFieldType only in part. Both use 0 for FirstName and
    /// 2 for LastName, but 1 is Initials here and MiddleName there, so casting between the two
    /// enums by number can change the name.
    /// </summary>
    public enum UserDefinedAliasAdvancedFieldType
    {
        [EnumDescription(
            Name = "First Name",
            Description = "")]
        FirstName = 0,

        [EnumDescription(
            Name = "Initials",
            Description = "")]
        Initials,

        [EnumDescription(
            Name = "Last Name",
            Description = "")]
        LastName,

        [EnumDescription(
            Name = "Display Name",
            Description = "")]
        DisplayName,

        /// <summary>
        /// The member named Description has value 4. It is separate from the attribute's
        /// Description property, which is empty for this member.
        /// </summary>
        [EnumDescription(
            Name = "Description",
            Description = "")]
        Description,

        [EnumDescription(
            Name = "Office",
            Description = "")]
        Office,

        /// <summary>
        /// TelephoneNumberWork is 6. The other telephone members sit apart, running from
        /// TelephoneNumberHome at 15 to TelephoneNumberIpPhone at 19.
        /// </summary>
        [EnumDescription(
            Name = "Telephone Number - Work",
            Description = "")]
        TelephoneNumberWork,

        [EnumDescription(
            Name = "Email",
            Description = "")]
        Email,

        [EnumDescription(
            Name = "Web Page",
            Description = "")]
        WebPage,

        [EnumDescription(
            Name = "Street",
            Description = "")]
        Street,

        [EnumDescription(
            Name = "P.O. Box",
            Description = "")]
        PoBox,

        [EnumDescription(
            Name = "City",
            Description = "")]
        City,

        [EnumDescription(
            Name = "State / Province",
            Description = "")]
        StateProvince,

        [EnumDescription(
            Name = "Zip / Postal Code",
            Description = "")]
        ZipPostalCode,

        [EnumDescription(
            Name = "Country / Region",
            Description = "")]
        CountryRegion,

        [EnumDescription(
            Name = "Telephone Number - Home",
            Description = "")]
        TelephoneNumberHome,

        [EnumDescription(
            Name = "Telephone Number - Pager",
            Description = "")]
        TelephoneNumberPager,

        [EnumDescription(
            Name = "Telephone Number - Mobile",
            Description = "")]
        TelephoneNumberMobile,

        [EnumDescription(
            Name = "Telephone Number - Fax",
            Description = "")]
        TelephoneNumberFax,

        [EnumDescription(
            Name = "Telephone Number - IP Phone",
            Description = "")]
        TelephoneNumberIpPhone,

        [EnumDescription(
            Name = "Notes",
            Description = "")]
        Notes,

        [EnumDescription(
            Name = "Title",
            Description = "")]
        Title,

        [EnumDescription(
            Name = "Department",
            Description = "")]
        Department,

        [EnumDescription(
            Name = "Company",
            Description = "")]
        Company,

        /// <summary>
        /// UserPrincipalName is the last member, at value 24.
        /// </summary>
        [EnumDescription(
            Name = "User Principal Name",
            Description = "")]
        UserPrincipalName
    }
}
