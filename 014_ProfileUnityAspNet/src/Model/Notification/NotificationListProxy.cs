/*
 * Carries a notification list's id, name and addresses as settable strings, implementing
 * INotificationList.
 */
using ProfileUnity.Public.Interfaces.Notification;

namespace ProfileUnity.AspNet.Model.Notification
{
    public class NotificationListProxy : INotificationList
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Addresses { get; set; }
    }
}
