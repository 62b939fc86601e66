using System;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Interfaces.Notification;

namespace ProfileUnity.Notification
{
    /// <summary>
    /// A named list of recipient addresses that an alert is sent to.
    /// </summary>
    public class NotificationList : INotificationList
    {
        [GlobalSetting]
        public string Addresses { get; set; }
        private string _id;
        /// <summary>
        /// Created lazily, so a list read without an id gets a new one on first access and
        /// keeps it after that.
        /// </summary>
        [GlobalSetting]
        public string Id { get => _id ?? (_id = Guid.NewGuid().ToString()); set => _id = value; }
        [GlobalSetting]
        public string Name { get; set; }
    }
}
