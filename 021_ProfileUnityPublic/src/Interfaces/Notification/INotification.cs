/*
 * Email notification contracts: a message with To, Subject and Body; a named list, identified by
 * Id, that keeps its Addresses as one string; and a manager bound to notification settings. The
 * manager exposes its lists and state, adds lists and removes them by Id, sends a test email, and
 * raises StateChange.
 */
#region

using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;

#endregion

namespace ProfileUnity.Public.Interfaces.Notification
{
    public interface INotification
    {
        string To { get; set; }

        string Subject { get; set; }
        string Body { get; set; }
    }

    public interface INotificationList
    {
        string Id { get; set; }
        string Name { get; set; }

        string Addresses { get; set; }
    }

    public interface INotificationManager : IProuServiceManager<INotificationProuSettings>, IManagerRestartRequired
    {
        IList<INotificationList> NotificationLists { get; }
        ManagerState State { get; }
        void AddNotificationList(INotificationList notificationList);
        void RemoveNotificationList(string id);
        void SendTestEmail(string to);
        event System.EventHandler<ManagerState> StateChange;
    }
}
