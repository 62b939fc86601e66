using System;
using System.IO;
using ProfileUnity.Logger;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;

namespace ProfileUnity.Tests.WindowsManagement
{
    /// <summary>
    /// A temporary folder that stands as the host's folder and heads the PATH, holding small
    /// scripts under the names of the Windows tools the commands start. Each script prints its
    /// arguments as [arg] and appends them to calls.txt.
    /// </summary>
    internal sealed class ToolFolder : IDisposable
    {
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");

        public ToolFolder()
        {
            Folder = Directory.CreateTempSubdirectory("h001-tools").FullName;
            EnvironmentUtility.ExecutableFullPathOverride = Folder;
            Environment.SetEnvironmentVariable("PATH", Folder + Path.PathSeparator + _path);
            LogManager = new LogManager(new LoggingProuSettings { Path = Folder, Level = "Error" });
        }

        public string Folder { get; }

        public LogManager LogManager { get; }

        public string Calls => File.Exists(Path.Combine(Folder, "calls.txt")) ? File.ReadAllText(Path.Combine(Folder, "calls.txt")) : "";

        /// <summary>
        /// Adds a tool that records its arguments and then runs the given shell lines.
        /// </summary>
        public void Add(string name, string script = "")
        {
            var file = Path.Combine(Folder, name);
            File.WriteAllText(file, "#!/bin/sh\nfor a in \"$@\"; do printf '[%s]' \"$a\"; done >> \"$(dirname \"$0\")/calls.txt\"\n" +
                                    "echo >> \"$(dirname \"$0\")/calls.txt\"\nfor a in \"$@\"; do printf '[%s]' \"$a\"; done\necho\n" + script + "\n");
            File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        public void Dispose()
        {
            LogManager.Stop();
            Environment.SetEnvironmentVariable("PATH", _path);
            EnvironmentUtility.ExecutableFullPathOverride = null;
            Directory.Delete(Folder, true);
        }
    }
}
