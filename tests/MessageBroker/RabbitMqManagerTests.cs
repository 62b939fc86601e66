using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Messages.Broker;
using ProfileUnity.Logger;
using ProfileUnity.MessageBroker;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Utility;
using ProfileUnity.Setting;
using ProfileUnity.Settings;

namespace ProfileUnity.Tests.MessageBroker
{
    /// <summary>
    /// The managers talk to the RabbitMQ broker that .ci/run starts on localhost:5672. Their broker
    /// login comes, as on a new install, from the database login: guest, which the broker lets in
    /// from this machine, or the login of the shipped settings.json, a broker user that .ci/run makes.
    /// </summary>
    public class RabbitMqManagerTests : IDisposable
    {
        private readonly LogManager _logManager = new LogManager(new LoggingProuSettings { Path = Directory.CreateTempSubdirectory("h029-log").FullName });
        private readonly List<RabbitMqManager> _managers = new List<RabbitMqManager>();

        public void Dispose()
        {
            _managers.ForEach(m => m.Stop());
            _logManager.Stop();
        }

        [Fact]
        public void SettingsPublishedByOneManagerReachTheSubscriberOfAnother()
        {
            var publisher = CreateManager("amqp://localhost", "mongodb://guest:guest@127.0.0.1:27017/h029");
            var subscriber = CreateManager("amqp://localhost", "mongodb://guest:guest@127.0.0.1:27017/h029");
            var received = new TaskCompletionSource<ProfileUnity.MessageBroker.Messages.Settings>();
            subscriber.Subscribe += (sender, message) =>
            {
                if (message.Message is ProfileUnity.MessageBroker.Messages.Settings settings) received.TrySetResult(settings);
            };

            publisher.Start();
            subscriber.Start();
            Assert.True(SpinWait.SpinUntil(() => publisher.State == ManagerState.Started && subscriber.State == ManagerState.Started, 20000));

            // Both managers run under this machine's name, so they share its queue and the broker
            // hands each message to one of them in turn; the first ones may also go out before
            // the subscriptions are made.
            for (var i = 0; i < 40 && !received.Task.Wait(500); i++)
            {
                publisher.PublishSettings();
            }

            Assert.True(received.Task.IsCompleted);
            Assert.Equal(EnvironmentUtility.Fqdn, received.Task.Result.FromHost);
        }

        [Theory]
        [InlineData("amqp://localhost")]
        [InlineData("amqp://guest:guest@localhost")]
        public void AnEmptyOrGuestBrokerLoginIsReplacedByTheDatabaseLoginThatTheBrokerLetsIn(string brokerConnectionString)
        {
            var manager = CreateManager(brokerConnectionString, "mongodb://prou_admin:Standin-Db-Pass1@127.0.0.1:27017");

            // A refused login keeps Start retrying until Dispose stops the manager.
            new Thread(manager.Start).Start();

            Assert.True(SpinWait.SpinUntil(() => manager.State == ManagerState.Started, 20000));
            Assert.Equal("amqp://prou_admin:Standin-Db-Pass1@localhost:5672", manager.Settings.GetConnectionString());
        }

        [Fact]
        public void ParsedServersCarryThePortTheClusterMatchesHostsBy()
        {
            var builder = new MessageQueuingConnectionStringBuilder();

            var parameters = builder.GetConnectionStringParams("amqps://prou:p%40ss@node1,node2:5673/site");

            Assert.Equal(new[] { "node1:5671", "node2:5673" }, parameters.Servers);
            Assert.Equal("p@ss", parameters.Password);
            Assert.Equal("site", parameters.VHost);
            Assert.Equal("amqps://prou:p%40ss@node1:5671,node2:5673/site", builder.BuildConnectionString(parameters));
        }

        private RabbitMqManager CreateManager(string brokerConnectionString, string databaseConnectionString)
        {
            var messageQueuing = new MessageQueuingProuSettings();
            messageQueuing.SetConnectionString(brokerConnectionString);
            var database = new DatabaseProuSettings(false);
            database.SetConnectionString(databaseConnectionString);

            var manager = new RabbitMqManager(_logManager, new MessageQueuingConnectionStringBuilder(), messageQueuing, new ClusterProuSettings(), database, null, new MongoConnectionStringBuilder(), null);
            _managers.Add(manager);
            return manager;
        }
    }
}
