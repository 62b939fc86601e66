using System.IO;
using ProfileUnity.Logger;
using ProfileUnity.Public.Enums;
using ProfileUnity.Setting;

namespace ProfileUnity.Tests.Logger
{
    public class LogManagerTests
    {
        [Fact]
        public void LevelChangeTakesEffectOnTheNextMessage()
        {
            // The log manager lowercases its path, so the folder is made lower-case (this file system tells case).
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "h013-log-" + Guid.NewGuid().ToString("n"))).FullName;
            var settings = new LoggingProuSettings { Path = folder, Level = "Error" };
            var logManager = new LogManager(settings);
            // log4net has one logger per process: a log manager that another test left running keeps its file
            // there, so this one is restarted onto its own folder, as the host does when the log path changes.
            logManager.Restart();

            logManager.Info("written only at info level");
            logManager.Error("written at error level");
            settings.Level = "Debug";
            logManager.Debug("written after the change to debug");
            logManager.Stop();

            var text = logManager.ReadLastLines(50);
            Assert.DoesNotContain("written only at info level", text);
            Assert.Contains("ERROR - written at error level", text);
            Assert.Contains("DEBUG - written after the change to debug", text);
        }

        [Fact]
        public void EveryLevelNameTheSettingsAcceptIsUnderstood()
        {
            var settings = new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h013-log").FullName, Level = "Information" };
            var logManager = new LogManager(settings);

            Assert.Equal(LogLevel.AllExceptDebug, logManager.LogLevel);
            Assert.Equal(LogLevel.FATAL | LogLevel.ERROR | LogLevel.WARNING, logManager.GetLogLevel("warn"));
            logManager.Stop();
        }
    }
}
