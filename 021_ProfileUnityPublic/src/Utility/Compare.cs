/*
 * Applies SameAs with null handling: two nulls match, one null never does, and the same reference
 * matches without calling SameAs.
 */
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Utility;

public static class Compare
{
    public static bool SameAs<T>(T a, T b) where T : ISameAs<T>
    {
        if (a == null && b == null) return true;
        return (a != null) && (b != null) && (ReferenceEquals(a, b) || a.SameAs(b));
    }
}
