using System.IO;

namespace BrisaTec.Sys.Io.Cloud
{
    /// <summary>
    /// Where the library writes what it does: the host routes it into its own log.
    /// </summary>
    public interface ILog
    {
        TextWriter DebugWriter { get; }
        TextWriter ErrorWriter { get; }
        void Debug(object obj);
        void Error(object obj);
    }
}
