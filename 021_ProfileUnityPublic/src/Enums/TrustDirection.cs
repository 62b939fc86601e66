/*
 * Trust directions start at 1. Bidirectional's 3 equals Inbound 1 combined with Outbound 2.
 */
namespace ProfileUnity.Public.Enums
{
    public enum TrustDirection
    {
        Inbound = 1,
        Outbound = 2,
        Bidirectional = 3,
    }
}
