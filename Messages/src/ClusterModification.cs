/*
 * A message that carries only the base fields: id, sender and time.
 */
namespace Messages
{
    public class ClusterModification : ProfileUnityMessage
    {
    }
}
