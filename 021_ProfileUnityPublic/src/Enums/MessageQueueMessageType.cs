/*
 * Kinds of message-queue messages; implicit values make ClusterNodes 0.
 */
namespace ProfileUnity.Public.Enums
{
    public enum MessageQueueMessageType
    {
        ClusterNodes,
        ConnectionStrings,
        ClusterModification
    }
}
