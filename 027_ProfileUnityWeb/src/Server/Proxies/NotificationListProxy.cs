/*
 * One notification recipient list: id, name and all of its addresses held together in one string.
 */
using ProfileUnity.Public.Interfaces.Notification;

namespace ProfileUnity.Web.Server.Proxies
{
    public class NotificationListProxy : INotificationList
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Addresses { get; set; }
    }
}
