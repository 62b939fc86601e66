/*
 * Composes LDAP filter strings for directory searches. Each constant is a fixed filter text; those
 * containing {0} are format templates whose slot takes either a value (a SID, name, account name
 * or group DN) or, in the ALL_* filters, an extra clause ANDed into the outer filter.
 */
namespace ProfileUnity.ActiveDirectory.Internal;

internal class AdFilterConstants
{
    public const string SEARCH_OBJECT_BY_SID = "SID={0}";
    public const string SEARCH_OBJECTS_BY_PATTERN = "(&(objectClass=*)(samAccountName=*{0}*))";
    public const string ALL_OBJECTS = "(objectClass=*)";
    /// <summary>
    /// The bitwise-AND matching rule makes this match any group whose groupType has the 2147483648
    /// bit set, whatever other bits it carries; {0} adds a further clause before that test.
    /// </summary>
    public const string ALL_GROUPS = "(&(objectCategory=group){0}(groupType:1.2.840.113556.1.4.803:=2147483648))";
    /// <summary>
    /// Like ALL_GROUPS, this uses the bitwise-AND matching rule, so any group whose groupType has the
    /// security bit 2147483648 set matches.
    /// </summary>
    public const string ALL_SEC_GROUPS = "(&(objectCategory=group)(groupType:1.2.840.113556.1.4.803:=2147483648){0})";
    public const string ALL_OU = "(&(objectCategory=organizationalUnit){0})";
    public const string ALL_COMPUTER = "(&(objectCategory=Computer){0})";
    public const string ALL_USER = "(&(objectCategory=person)(objectClass=user){0})";
    public const string USER_BY_UP_ACCOUNTNAME = "(&(objectCategory=Person)(userPrincipalName={0}))";
    public const string USER_BY_SAM_ACCOUNTNAME = "(&(objectCategory=Person)(samAccountName={0}))";
    public const string GROUP_BY_NAME = "(&(objectCategory=group)(name={0}))";
    public const string OU_BY_NAME = "(&(objectCategory=organizationalUnit)(name={0}))";
    public const string OU_BY_DISTINGUISHED_NAME = "(&(objectCategory=organizationalUnit)(distinguishedName={0}))";
    /// <summary>
    /// The in-chain matching rule on memberof follows nested group membership, so {0} must be the
    /// group's distinguished name, not its short name.
    /// </summary>
    public const string USERS_BY_GROUP_RECURSIVELY = "(&(objectCategory=Person)(objectCategory=User)(memberof:1.2.840.113556.1.4.1941:={0}))";
}
