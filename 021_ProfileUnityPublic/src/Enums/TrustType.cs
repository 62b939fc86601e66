/*
 * Trust kinds are numbered 0 to 6 implicitly, so TreeRoot is the default.
 */
namespace ProfileUnity.Public.Enums
{
    public enum TrustType
    {
        TreeRoot,
        ParentChild,
        CrossLink,
        External,
        Forest,
        Kerberos,
        Unknown,
    }
}
