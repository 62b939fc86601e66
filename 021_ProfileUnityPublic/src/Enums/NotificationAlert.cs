/*
 * Alert kinds for notifications; ClusterOutage, the only member, is 0 and the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum NotificationAlert
    {
        [EnumDescription(Name = "Cluster Outage", Description = "Notifies on cluster service outage and recovery")]
        ClusterOutage = 0
    }
}
