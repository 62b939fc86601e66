/*
 * Adapts the cloud library's logging interface to the host's log manager, sending debug and error
 * messages by argument type: strings go through as they are, exceptions keep their exception
 * details, and any other object is logged through its ToString text.
 */
using System.IO;
using BrisaTec.Sys.Io.Cloud;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Host.Logger
{
    /// <summary>
    ///     Routes the cloud library's logging into the host's log manager.
    /// </summary>
    public class LogCloud : ILog
    {
        private readonly ILogManager _logManager;

        public LogCloud(ILogManager logManager)
        {
            _logManager = logManager;
        }

        /// <summary>
        /// Both writers are null, so callers that write to these streams instead of calling Debug
        /// or Error get no output here.
        /// </summary>
        public TextWriter DebugWriter => null;

        public TextWriter ErrorWriter => null;

        public void Debug(object obj)
        {
            switch (obj)
            {
                case string s:
                    _logManager.Debug(s);
                    break;

                case System.Exception e:
                    // The "LCE: " prefix marks debug-level exceptions that came from the cloud
                    // library.
                    _logManager.Debug(e, "LCE: ");
                    break;

                default:
                    // A null argument matches no type pattern and lands here, where ToString on
                    // null throws.
                    _logManager.Debug(obj.ToString());
                    break;
            }
        }

        public void Error(object obj)
        {
            switch (obj)
            {
                case string s:
                    _logManager.Error(s);
                    break;

                case System.Exception e:
                    _logManager.Error(e);
                    break;

                default:
                    _logManager.Error(obj.ToString());
                    break;
            }
        }
    }
}
