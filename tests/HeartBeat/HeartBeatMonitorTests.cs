/*
 * Runs HeartBeatMonitor against substituted managers with one cluster node or none, and collects
 * each pulse summary raised through SummaryCollected into a blocking queue. The first test serves
 * a single HTTP answer from a local listener and then stops it, so the monitor sees the node
 * answer once and then go silent. The other tests check the cluster summary before any poll, and
 * the fallback to the local web address when no nodes are configured. Every wait on the queue
 * gives up after ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NSubstitute;
using ProfileUnity.HeartBeat;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.LicenseServerManager;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Serializer;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Settings;

namespace ProfileUnity.Tests.HeartBeat
{
    public class HeartBeatMonitorTests
    {
        [Fact]
        public void NodeThatStopsAnsweringIsReportedOffline()
        {
            // The JSON and clone helpers are static and process-wide; they are set here before the
            // monitor runs.
            var json = new JsonSerializerManager();
            StringExtensions.SetJsonSerializerManager(json);
            ObjectExtensions.SetCloneManager(new CloneManager());
            // Binding to port 0 lets the system pick a free port; the probe is stopped at once so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var node = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(node);
            listener.Start();
            // Answers exactly one request with a summary for this node, carrying version 9.9 and a
            // FlexDisk pulse, then stops the listener so every later poll fails.
            var answering = new Thread(() =>
            {
                var context = listener.GetContext();
                var body = Encoding.UTF8.GetBytes("{\"Tag\":{\"Server\":\"" + node + "\",\"Version\":\"9.9\",\"Pulses\":[{\"Name\":\"FlexDisk\",\"State\":2}]}}");
                context.Response.OutputStream.Write(body);
                context.Response.Close();
                listener.Stop();
            });
            answering.Start();

            // Each manager's PulseId names the pulse it contributes to the offline summary.
            var flexDisk = Substitute.For<IFlexDiskManager>();
            flexDisk.PulseId.Returns("FlexDisk");
            var messageQueuing = Substitute.For<IMessageQueuingManager>();
            messageQueuing.PulseId.Returns("RabbitMQ");
            var database = Substitute.For<IProuDatabaseManager>();
            database.PulseId.Returns("Database");
            var licenseServer = Substitute.For<ILicenseServerManager>();
            licenseServer.PulseId.Returns("LicenseServer");
            var webService = Substitute.For<IWebServiceManager>();
            webService.BaseUri.Returns(new Uri("http://h013-local.test:8000/"));
            var cluster = new ClusterProuSettings { ClusterConfiguration = new ClusterConfiguration { GroupedNodeAddresses = [[node]] } };
            IHeartBeatMonitor monitor = new HeartBeatMonitor(Substitute.For<ILogManager>(), new HeartBeatMonitorProuSettings { IntervalInMs = 100 }, cluster,
                database, flexDisk, licenseServer, messageQueuing, webService, Substitute.For<ICommandFactory>());
            var summaries = new BlockingCollection<IPulseSummary>();
            monitor.SummaryCollected += (sender, summary) => summaries.Add(summary);

            monitor.Start();
            // The first summary is the node's single answer.
            var answered = summaries.Take(new CancellationTokenSource(10000).Token);
            IPulseSummary offline;
            // Summaries keep arriving every 100 ms; those still carrying a version are skipped
            // until one arrives with an empty Version, the form an unreachable node takes here.
            while ((offline = summaries.Take(new CancellationTokenSource(10000).Token)).Version != "") { }
            monitor.Stop();

            Assert.Equal("9.9", answered.Version);
            Assert.Equal(PulseState.Started, answered["FlexDisk"]);
            // An unreachable node gets a pulse for each of the four managers, in the order
            // FlexDisk, RabbitMQ, Database, LicenseServer, rather than the single pulse it last
            // reported.
            Assert.Equal(new[] { "FlexDisk", "RabbitMQ", "Database", "LicenseServer" }, offline.Pulses.Select(p => p.Name).ToArray());
            Assert.All(offline.Pulses, p => Assert.Equal(PulseState.Offline, p.State));
            // The cluster summary holds one group with one node, and that node keeps the offline
            // state.
            Assert.All(Assert.Single(Assert.Single(monitor.GetClusterSummary())).Pulses, p => Assert.Equal(PulseState.Offline, p.State));
        }

        [Fact]
        public void ClusterSummaryBeforeStartListsTheConfiguredNode()
        {
            var monitor = NewMonitor(new ClusterConfiguration { GroupedNodeAddresses = [["http://127.0.0.1:1/"]] }, 600000);

            // The summary is read before Start, so it comes from the configuration alone.
            var summary = Assert.Single(Assert.Single(monitor.GetClusterSummary()));
            monitor.Start();
            monitor.Stop();

            Assert.Equal("http://127.0.0.1:1/", summary.Server);
        }

        [Fact]
        public void LocalNodeStaysMonitoredWhenTheClusterListsNoNodes()
        {
            var monitor = NewMonitor(new ClusterConfiguration(), 100);
            var summaries = new BlockingCollection<IPulseSummary>();
            monitor.SummaryCollected += (sender, summary) => summaries.Add(summary);

            monitor.Start();
            summaries.Take(new CancellationTokenSource(10000).Token);
            // Reading the cluster summary must not drop the local node: queued summaries are
            // discarded, and the next one must still be for the web service's base address.
            monitor.GetClusterSummary();
            while (summaries.TryTake(out _)) { }
            var next = summaries.Take(new CancellationTokenSource(10000).Token);
            monitor.Stop();

            Assert.Equal("http://h013-local.test:8000/", next.Server);
        }

        private static IHeartBeatMonitor NewMonitor(ClusterConfiguration configuration, long intervalInMs)
        {
            // Only the web service's base address is set; with no configured nodes it is the
            // address the local node is monitored under.
            var webService = Substitute.For<IWebServiceManager>();
            webService.BaseUri.Returns(new Uri("http://h013-local.test:8000/"));
            return new HeartBeatMonitor(Substitute.For<ILogManager>(), new HeartBeatMonitorProuSettings { IntervalInMs = intervalInMs },
                new ClusterProuSettings { ClusterConfiguration = configuration }, Substitute.For<IProuDatabaseManager>(), Substitute.For<IFlexDiskManager>(),
                Substitute.For<ILicenseServerManager>(), Substitute.For<IMessageQueuingManager>(), webService, Substitute.For<ICommandFactory>());
        }
    }
}
