/*
 * Builds web messages of five types: error, invalid form, info, success and alert. Each
 * parameterless method delegates to its string overload with an empty message. Only the exception
 * overload of CreateError uses the log manager: it logs the exception and returns the innermost
 * exception's message.
 */
using System;
using ProfileUnity.Public.Entities.Web;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.AspNet.Model
{
    public class WebMessageFactory
        : IWebMessageFactory
    {
        private readonly ILogManager _logManager;
        /// <summary>
        /// The log manager is used only by CreateError(Exception); every other method works without
        /// it.
        /// </summary>
        public WebMessageFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IWebMessage CreateError()
        {
            return CreateError(string.Empty);
        }

        /// <summary>
        /// The full exception goes to the error log, but the message carries GetBaseException's
        /// text. So when an outer exception wraps an inner one, the returned message holds only the
        /// inner exception's message.
        /// </summary>
        public IWebMessage CreateError(Exception exception)
        {
            _logManager.Error(exception, "CreateError");
            return new WebMessage
            {
                Message = exception.GetBaseException().Message,
                WebMessageType = WebMessageType.Error
            };
        }

        /// <summary>
        /// The error string is stored as given, with no null check, so a null error produces a
        /// message whose text is null.
        /// </summary>
        public IWebMessage CreateError(string error)
        {
            return new WebMessage
            {
                Message = error,
                WebMessageType = WebMessageType.Error
            };
        }

        public IWebMessage CreateInvalidForm()
        {
            return CreateInvalidForm(string.Empty);
        }

        public IWebMessage CreateInvalidForm(string message)
        {
            return new WebMessage
            {
                Message = message,
                WebMessageType = WebMessageType.InvalidForm
            };
        }

        public IWebMessage CreateInfo()
        {
            return CreateInfo(string.Empty);
        }

        public IWebMessage CreateInfo(string info)
        {
            return new WebMessage
            {
                Message = info,
                WebMessageType = WebMessageType.Info
            };
        }

        public IWebMessage CreateSuccess()
        {
            return CreateSuccess(string.Empty);
        }

        public IWebMessage CreateSuccess(string success)
        {
            return new WebMessage
            {
                Message = success,
                WebMessageType = WebMessageType.Success
            };
        }

        public IWebMessage CreateAlert()
        {
            return CreateAlert(string.Empty);
        }
        public IWebMessage CreateAlert(string alert)
        {
            return new WebMessage
            {
                Message = alert,
                WebMessageType = WebMessageType.Alert
            };
        }
    }
}
