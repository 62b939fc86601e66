using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.WindowsManagement.Commands;

namespace ProfileUnity.Tests.WindowsManagement
{
    public class CommandTests
    {
        [Fact]
        public void CustomCommandReturnsItsOutputWithoutBlankLines()
        {
            using var tools = new ToolFolder();
            var output = new CommandFactory(tools.LogManager).CreateCustomCommand("/bin/sh")
                .SetArguments("-c \"echo one; echo; echo two\"")
                .ExpectOutput()
                .Run();

            Assert.Equal(new[] { "one", "two" }, output.Split(Environment.NewLine));
        }

        [Fact]
        public void CommandWithATimeoutReturnsAllItsOutput()
        {
            using var tools = new ToolFolder();
            var output = new CommandFactory(tools.LogManager).CreateCustomCommand("/bin/sh")
                .SetArguments("-c \"(sleep 1; echo two) & echo one\"")
                .SetTimeout(60000)
                .ExpectOutput()
                .Run();

            Assert.Equal(new[] { "one", "two" }, output.Split(Environment.NewLine));
        }

        [Fact]
        public void TextOnStandardErrorFailsTheCommand()
        {
            using var tools = new ToolFolder();
            var e = Assert.ThrowsAny<Exception>(() => new CommandFactory(tools.LogManager).CreateCustomCommand("/bin/sh")
                .SetArguments("-c \"echo denied >&2\"")
                .ExpectOutput()
                .Run());

            Assert.Equal("CommandErrorException", e.GetType().Name);
            Assert.Contains("denied", e.Message);
        }

        [Fact]
        public void CloudToolAccessDeniedBecomesAccessDeniedException()
        {
            using var tools = new ToolFolder();
            tools.Add("cloud-read.exe", "echo 'AccessDenied: bucket policy' >&2");

            var command = new CloudReadCommand(tools.LogManager).File("a \"b\".txt").Download().ExpectOutput();

            Assert.Throws<AccessDeniedException>(() => command.Run());
            Assert.Contains("[-name=a \"b\".txt][-download]", tools.Calls);
        }

        [Fact]
        public void GpoUtilityGetsOneArgumentPerOption()
        {
            using var tools = new ToolFolder();
            tools.Add(GpoUtilityFilename, "echo \"ID: '{42}'\"");

            var output = new CommandFactory(tools.LogManager).CreateGpoUtilityCommand().Create()
                .WithDisplayName("My \"GPO\"")
                .WithDebug("info", @"C:\logs\")
                .ExpectOutput(LogLevel.INFO)
                .Run();

            Assert.Equal(@"[create][/dn:My ""GPO""][/log:info][/logpath:C:\logs\]", tools.Calls.Trim());
            Assert.EndsWith("ID: '{42}'", output);
        }

        [Fact]
        public void DatabaseBackupGetsTheNamePairsTheToolReads()
        {
            using var tools = new ToolFolder();
            tools.Add(DatabaseBackupCommand.FILENAME);

            new DatabaseBackupCommand(tools.LogManager)
                .SetBackupPath(@"D:\prou backups\")
                .SetCredentials("user", "pa ss")
                .SetCloudCredentials("42")
                .ExpectOutput()
                .Run();

            Assert.Equal(@"[/folder][D:\prou backups\][/username][user][/password][pa ss][/cloudId][42]", tools.Calls.Trim());
        }

        private const string GpoUtilityFilename = "ProfileUnity.GpoUtility.exe";
    }
}
