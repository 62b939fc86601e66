/*
 * Adapts the cloud library's ILog interface to the console, sending debug and error output alike
 * to standard error through both the writer properties and the two methods.
 */
using BrisaTec.Sys.Io.Cloud;
using System;
using System.IO;

namespace ProfileUnity.DatabaseBackup
{
    class Log : ILog
    {
        #region ILog Interface implemntation

        public TextWriter DebugWriter => Console.Error;

        public TextWriter ErrorWriter => Console.Error;

        public void Debug(object obj)
        {
            Console.Error.WriteLine(obj);
        }

        public void Error(object obj)
        {
            Console.Error.WriteLine(obj);
        }
        #endregion
    }
}
