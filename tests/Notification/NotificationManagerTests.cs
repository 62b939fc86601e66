using System.IO;
using System.Linq;
using netDumbster.smtp;
using ProfileUnity.Logger;
using ProfileUnity.Notification;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;

namespace ProfileUnity.Tests.Notification
{
    public class NotificationManagerTests
    {
        [Fact]
        public void TestEmailReachesEveryAddressWithPrefixedSubject()
        {
            ObjectExtensions.SetCloneManager(new CloneManager());
            using var server = SimpleSmtpServer.Start();
            var settings = new NotificationProuSettings
            {
                SmtpHost = "127.0.0.1",
                SmtpPort = server.Configuration.Port,
                SubjectPrefix = "[PU] ",
                SenderName = "ProfileUnity",
                SenderEmail = "server@test.example"
            };
            var logging = new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h013-log").FullName };
            var logManager = new LogManager(logging);
            var manager = new NotificationManager(logManager, settings, null);

            manager.SendTestEmail("one@test.example; two@test.example");
            logManager.Stop();

            var message = Assert.Single(server.ReceivedEmail);
            Assert.Equal("[PU] Test email", message.Subject);
            Assert.Equal(new[] { "one@test.example", "two@test.example" }, message.ToAddresses.Select(a => a.Address).ToArray());
            Assert.Contains(EnvironmentUtility.MachineName, message.MessageParts[0].BodyData);
        }
    }
}
