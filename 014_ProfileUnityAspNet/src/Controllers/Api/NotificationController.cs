/*
 * Lets clients read the configured notification lists, add lists, and send a test email, with each
 * action wrapped so any exception becomes an error WebMessage instead of a failed request. Both
 * the read and the write return the notification manager's current lists, so after a POST the
 * caller sees the full set rather than only what it sent.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.AspNet.AspNetCustomization;
using ProfileUnity.AspNet.AspNetCustomization.Controllers;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.AspNet.Model.Notification;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Notification;
using ProfileUnity.Public.Interfaces.Security.Credentials;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Controllers.Api
{
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Microsoft.AspNetCore.Mvc.Route("api/[controller]")]
    public class NotificationController : ApiControllerBase
    {
        private static readonly object _backupLock = new object();
        private readonly INotificationManager _notificationManager;

        public NotificationController(ILogManager logManager,
            INotificationManager notificationManager,
            IRoleManager roleManager,
            ISessionManager sessionManager,
            IWebMessageFactory webMessageFactory)
            :base(logManager, roleManager, sessionManager, webMessageFactory)
        {
            _notificationManager = notificationManager;
        }

        [Microsoft.AspNetCore.Mvc.HttpGet("")]
        public WebMessage GetNotifications()
        {
            var webMessage = CreateSuccessMessage();
            try
            {
                var notificationLists = _notificationManager.NotificationLists;
                webMessage.Tag = notificationLists;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }

            return webMessage;
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("")]
        public WebMessage PostNotifications([Microsoft.AspNetCore.Mvc.FromBody] List<NotificationListProxy> notificationLists)
        {
            var webMessage = CreateSuccessMessage(Localization.Properties.Res.WmNotificationListUpdated);
            try
            {
                // Lists are added one at a time; if one throws, those added before it are not
                // undone here, and a null body fails at the foreach and is reported as an error
                // message.
                foreach (var notificationList in notificationLists)
                {
                    _notificationManager.AddNotificationList(notificationList);
                }
                // Reading the manager's lists again after adding means the reply reflects its
                // stored state, including entries from earlier requests.
                webMessage.Tag = _notificationManager.NotificationLists;
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }
            return webMessage;
        }

        [Microsoft.AspNetCore.Mvc.HttpPost("test")]
        public WebMessage PostTest([Microsoft.AspNetCore.Mvc.FromQuery] string email)
        {
            var webMessage = CreateSuccessMessage(Localization.Properties.Res.WmTestEmailSuccessfullySent);
            try
            {
                // A blank address is rejected with a dedicated exception before any send is
                // attempted, and the catch below turns it into the error message.
                if (email.IsEmpty())
                {
                    throw new TestEmailCannotBeBlankException();
                }

                // The success message is built up front and is only replaced when the send throws.
                _notificationManager.SendTestEmail(email);
            }
            catch (Exception ex)
            {
                webMessage = CreateErrorMessage(ex);
            }
            return webMessage;
        }
    }
}
