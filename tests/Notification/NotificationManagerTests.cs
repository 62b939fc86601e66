using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using netDumbster.smtp;
using NSubstitute;
using ProfileUnity.HeartBeat;
using ProfileUnity.Logger;
using ProfileUnity.Notification;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.HeartBeat;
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

        [Fact]
        public void ClusterRecoveryIsSentWhileAnotherServerReportsTwoToleratedPulses()
        {
            using var server = SimpleSmtpServer.Start();
            var settings = new NotificationProuSettings { Enable = true, SmtpHost = "127.0.0.1", SmtpPort = server.Configuration.Port, SenderEmail = "server@test.example" };
            settings.Lists.Add(new NotificationList { Name = "ClusterOutage", Addresses = "ops@test.example" });
            var other = new PulseSummary
            {
                Server = "h019-other.test",
                Pulses = new List<Pulse> { new Pulse { Name = "FlexDisk", State = PulseState.NoDatastore }, new Pulse { Name = "RabbitMQ", State = PulseState.RabbitMQError } }
            };
            var monitor = Substitute.For<IHeartBeatMonitor>();
            monitor.GetClusterSummary().Returns(_ => new List<ICollection<IPulseSummary>> { new List<IPulseSummary> { other } });
            var logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h019-log").FullName });
            var manager = new NotificationManager(logManager, settings, monitor);
            manager.Start();

            monitor.SummaryCollected += Raise.Event<EventHandler<IPulseSummary>>(monitor, Local(PulseState.Stopped));
            var down = SpinWait.SpinUntil(() => server.ReceivedEmailCount == 1, 10000);
            monitor.SummaryCollected += Raise.Event<EventHandler<IPulseSummary>>(monitor, Local(PulseState.Started));
            var recovered = SpinWait.SpinUntil(() => server.ReceivedEmailCount == 2, 10000);
            manager.Stop();
            logManager.Stop();

            Assert.True(down);
            Assert.True(recovered);
            Assert.Equal(new[] { "Cluster service down", "Cluster service recovered" }, server.ReceivedEmail.Select(m => m.Subject).OrderBy(s => s).ToArray());
        }

        private static PulseSummary Local(PulseState database) => new PulseSummary
        {
            Server = "h019-local.test",
            Pulses = new List<Pulse> { new Pulse { Name = "FlexDisk", State = PulseState.Successful }, new Pulse { Name = "RabbitMQ", State = PulseState.Successful }, new Pulse { Name = "Database", State = database } }
        };
    }
}
