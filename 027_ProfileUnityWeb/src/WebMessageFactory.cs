/*
 * Builds WebMessage replies of five kinds: error, invalid form, info, success and alert. Each
 * parameterless overload passes string.Empty to its string overload, which sets Message and the
 * matching WebMessageType. Alert maps to Warning and invalid form maps to BadForm. Only the
 * exception overload writes to the log.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Web;

namespace ProfileUnity.Web
{
    public class WebMessageFactory : IWebMessageFactory
    {
        /// <summary>
        /// Used only by the exception overload of CreateError, to record the full exception.
        /// </summary>
        private readonly ILogManager _logManager;

        public WebMessageFactory(ILogManager logManager)
        {
            _logManager = logManager;
        }

        public IWebMessage CreateError()
        {
            return CreateError(string.Empty);
        }

        /// <summary>
        /// The whole exception is logged, but the client sees only the innermost exception's
        /// message. If an exception wraps an inner one whose message is "timeout", then Message is
        /// "timeout".
        /// </summary>
        public IWebMessage CreateError(Exception exception)
        {
            _logManager.Error(exception);

            return new WebMessage()
            {
                Message = exception.GetBaseException().Message,
                WebMessageType = WebMessageType.Error,
            };
        }

        public IWebMessage CreateError(string error)
        {
            return new WebMessage()
            {
                Message = error,
                WebMessageType = WebMessageType.Error,
            };
        }

        public IWebMessage CreateInvalidForm()
        {
            return CreateInvalidForm(string.Empty);
        }

        public IWebMessage CreateInvalidForm(string message)
        {
            return new WebMessage()
            {
                Message = message,
                WebMessageType = WebMessageType.BadForm,
            };
        }

        public IWebMessage CreateInfo()
        {
            return CreateInfo(string.Empty);
        }

        public IWebMessage CreateInfo(string info)
        {
            return new WebMessage()
            {
                Message = info,
                WebMessageType = WebMessageType.Info,
            };
        }

        public IWebMessage CreateSuccess()
        {
            return CreateSuccess(string.Empty);
        }

        public IWebMessage CreateSuccess(string success)
        {
            return new WebMessage()
            {
                Message = success,
                WebMessageType = WebMessageType.Success,
            };
        }

        public IWebMessage CreateAlert()
        {
            return CreateAlert(string.Empty);
        }

        public IWebMessage CreateAlert(string alert)
        {
            return new WebMessage()
            {
                Message = alert,
                WebMessageType = WebMessageType.Warning,
            };
        }
    }
}
