/*
 * Tests a Guid against the all-zero Guid.Empty value, and builds the negated form on that test.
 */
#pragma warning disable ReSharper disable All

namespace ProfileUnity.Public.Extensions
{
    public static partial class GuidExtensions
    {
        public static bool IsEmpty(
                this Guid source
            )
        {
            return source == Guid.Empty;
        }

        public static bool IsNotEmpty(
                this Guid source
            )
        {
            return !source.IsEmpty();
        }
    }
}
