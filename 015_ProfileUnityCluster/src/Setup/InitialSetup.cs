/*
 * Turns the local host into a single-node cluster. Run opens firewall ports and, unless
 * RabbitMQOnly is set, stops the database-dependent services and rebuilds MongoDB as a replica set
 * that has only this host as a member. It then restarts those services in reverse order and saves
 * the cluster to disk. MongoSetup does the Mongo work in a fixed order: write the key file, edit
 * and save the config while Mongo is stopped, clear the local.* files, restart, initiate the
 * replica set, drop other members, then test and store the new connection string.
 */
using System;
using System.IO;
using System.Threading;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Cluster.Exceptions;
using ProfileUnity.Cluster.Extensions;
using ProfileUnity.Mongo.Db;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Cluster;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.Public.Interfaces.Firewall;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Cluster.Setup
{
  public sealed class InitialSetup : ClusterSetup, IInitialClusterSetup
  {
    /// <summary>
    /// Kept here as well as passed to the base class, because it supplies the Mongo config file
    /// that the TLS certificate lookup reads.
    /// </summary>
    private readonly IProuMongoDbHelpers _prouDatabaseHelpers;

    public InitialSetup(ILogManager logManager, IWindowsServiceManager windowsServiceManager, IMongoConnectionStringBuilder mongoConnectionStringBuilder, IMessageQueuingConnectionStringBuilder messageQueuingConnectionStringBuilder, IProuDatabaseManager prouDatabaseManager, IProuMongoDbHelpers prouDatabaseHelpers, IStatDatabaseManager statDatabaseManager, IDatabaseProuSettings databaseProuSettings, IClusterProuSettings clusterProuSettings, IMessageQueuingProuSettings messageQueuingProuSettings, IFirewallManager firewallManager, IFlexDiskManager flexDiskManager, ICommandFactory commandFactory, ICertificateManager certMgr, IWebServiceManager webServiceManager)
        : base(logManager, windowsServiceManager, mongoConnectionStringBuilder, messageQueuingConnectionStringBuilder, prouDatabaseManager, prouDatabaseHelpers, statDatabaseManager, databaseProuSettings, clusterProuSettings, messageQueuingProuSettings, firewallManager, flexDiskManager, commandFactory, certMgr, webServiceManager)
    {
      _prouDatabaseHelpers = prouDatabaseHelpers;
    }

    public override void Run(IClusterConfigurationSetup setup)
    {
      ClusterConfiguration = setup;

      LogManager.Info(!RabbitMQOnly ? @" ** CLUSTER:: Setting As Single Node Cluster (no rabbit) **" : @" ** RABBITMQ CLUSTER:: Setting As Single Node Cluster - RABBITMQ ONLY ** ");

      OpenFirewallPorts();

      if (!RabbitMQOnly)
      {
        // Records the FlexDisk state first, so the service is restarted at the end only if it was
        // running before.
        var flexDiskIsRunning = _flexDiskManager.GetFlexDiskRunningStatus();
        if (flexDiskIsRunning) { StopFlexDiskNtService(); }
        StatDatabaseManager.Stop();
        UpdateLocalLicenseServerConnectionString(""); // Remove this connectionstring, the host does not yet have a DB
        // Both database managers are stopped before Mongo is reconfigured and started again only
        // after MongoSetup returns, so neither runs against a Mongo instance that is being
        // rebuilt.
        ProuDatabaseManager.Stop();
        MongoSetup(setup);
        ProuDatabaseManager.Start();
        StatDatabaseManager.Start();
        // Runs after MongoSetup has stored the new replica-set connection string, so FlexDisk
        // receives that string.
        UpdateFlexDiskConnectionStringLocally();
        if (flexDiskIsRunning) { StartFlexDiskNtService(); }
        SaveClusterToDisk();
      }
    }

    /// <summary>
    /// Reads rs.conf() and, if it lists more than one member, force-reconfigures the set to keep
    /// only the member whose host matches this machine. All failures are logged and swallowed, so
    /// setup goes on and may need manual cleanup.
    /// </summary>
    private void EnsureOnlySingleNode()
    {
      try
      {
        var dbConnectionString = DatabaseProuSettings.GetConnectionString();
        var dbconnectionStringParams = MongoConnectionStringBuilder.GetConnectionStringParams(dbConnectionString);

        string certThumbprint = null;
        // The thumbprint stays null without SSL, and also when no current Mongo certificate is
        // found.
        if (dbconnectionStringParams.UseSsl)
        {
          certThumbprint = CertificateManager.GetMongoCurrentCertificate(_prouDatabaseHelpers.GetConfigFile())?.Thumbprint;
          LogManager.Info(" ** CLUSTER::EOSN Found Mongo Cert - thumbPrint: " + certThumbprint);
        }
        // Matched with ContainsIc against each member's host string, e.g. host "node1.corp:27017"
        // matches machine "node1".
        var machineName = EnvironmentUtility.MachineName.ToLower();
        int hostMemberId = -1;
        var response = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
          .MongoUsername(dbconnectionStringParams.Username)
          .MongoPassword(dbconnectionStringParams.Password)
          .UseTls(dbconnectionStringParams.UseSsl, certThumbprint)
          .AuthenticationDb("admin")
          .Evaluate("printjson(rs.conf())")
          .ExpectOutput(LogLevel.Debug)
          .Run();
        dynamic obj = response.ParseJson<object>();
        if (obj.members.Count == 1) // this is a single node, claimed as a cluster.  No need to modify.
        {
          LogManager.Info("Only 1 member exists in configuration. This is a single node cluster.");
          return;
        }
        // The first matching member wins; its _id is kept for the filter below.
        foreach (var member in obj.members)
        {
          if ((member.host.Value as string).ContainsIc(machineName))
          {
            hostMemberId = (int)member._id.Value;
            break;
          }
        }
        // -1 means no member matched, so the configuration is left unchanged rather than reduced
        // to nothing.
        if (hostMemberId == -1)
        {
          LogManager.Info("Could not locate node by address: {0}", machineName);
          return;
        }
        // Keeps only the member with hostMemberId; force:1 makes Mongo apply the new config even
        // though the removed members do not agree to it.
        CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
          .MongoUsername(dbconnectionStringParams.Username)
          .MongoPassword(dbconnectionStringParams.Password)
          .UseTls(dbconnectionStringParams.UseSsl, certThumbprint)
          .AuthenticationDb("admin")
          .Evaluate($"cfg=rs.config();cfg.members=cfg.members.filter(function(m){{return m._id=={hostMemberId};}});rs.reconfig(cfg,{{force:1}});")
          .ExpectOutput(LogLevel.Debug)
          .Run();
        // Re-reads the config only so the result can be logged at debug level.
        response = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
          .MongoUsername(dbconnectionStringParams.Username)
          .MongoPassword(dbconnectionStringParams.Password)
          .UseTls(dbconnectionStringParams.UseSsl, certThumbprint)
          .AuthenticationDb("admin")
          .Evaluate("printjson(rs.conf())")
          .ExpectOutput(LogLevel.Debug)
          .Run();
        LogManager.Debug("Newest rs.conf():\r\n {0}", response);
      }
      catch (Exception e)
      {
        LogManager.Error(e, "Failed to ensure there is only one node present in configuration.  May need manual intervention.");
      }
    }

    /// <summary>
    /// Runs rs.initiate() until Mongo reports ok, reports "already initialized", or returns empty
    /// output. Each exception, including the MongoCommandFailedException thrown inside the loop, is
    /// logged and followed by a 10-second wait. Because tries is incremented in finally, the fourth
    /// failed attempt finds tries at 3 and throws ClusteringFailedException.
    /// </summary>
    private void InitiateMongoReplSet()
    {
      var dbConnectionString = DatabaseProuSettings.GetConnectionString();
      var dbconnectionStringParams = MongoConnectionStringBuilder.GetConnectionStringParams(dbConnectionString);


      var tries = 0;

      string certThumbprint = null;
      if (dbconnectionStringParams.UseSsl)
      {
        certThumbprint = CertificateManager.GetMongoCurrentCertificate(_prouDatabaseHelpers.GetConfigFile())?.Thumbprint;
        LogManager.Info(" ** CLUSTER::IMRS Found Mongo Cert - thumbPrint: " + certThumbprint);
      }


      while (true)
      {
        try
        {
          var response = CommandFactory.CreateMongoCommand(DatabaseProuSettings.DatabaseLocation)
            .MongoUsername(dbconnectionStringParams.Username)
            .MongoPassword(dbconnectionStringParams.Password)
            .UseTls(dbconnectionStringParams.UseSsl, certThumbprint)
            .AuthenticationDb("admin")
            .Evaluate("printjson(rs.initiate())")
            .ExpectOutput(LogLevel.Debug)
            .Run();

          if (string.IsNullOrEmpty(response))
          {
            // A null response can mean it's already initialized.
            // Sadly mongo doesn't specify this, and this is a bit of a hack. :-(

            LogManager.Info("Mongo Repl Init response was empty, indicating it is already initialized.");

            break;
          }

          dynamic json = response.ParseJson<object>();

          // Any errmsg other than "already initialized" counts as a failed attempt and goes to the
          // retry path in catch.
          if (json.errmsg != null)
          {
            LogManager.Info($"Mongo Error Response: {json.errmsg}");

            // Already initiated?
            if (json.errmsg.IndexOf("already initialized", StringComparison.OrdinalIgnoreCase) != -1) break;

            throw new MongoCommandFailedException("Failed to initiate single node.");
          }

          // check for ok value
          var ok = json.ok;
          // ok is compared numerically; any other value without an errmsg sends the loop round
          // again without waiting.
          if (ok == 1) break;
        }
        catch (Exception e)
        {
          LogManager.Warn(e, "Initiate replica set");
          if (tries > 2)
          {
            throw new ClusteringFailedException("Mongo failed to initiate replica set.");
          }
          Thread.Sleep(TimeSpan.FromSeconds(10));
        }
        finally
        {
          tries++;
        }
      }
    }

    /// <summary>
    /// Expects the key file contents in setup and the Mongo service config path; afterwards the
    /// stored database and licensing connection strings point at the new replica set on this host's
    /// FQDN.
    /// </summary>
    private void MongoSetup(IClusterConfigurationSetup setup)
    {
      var ntService = GetMongoNtService();
      var newDbKeyPath = Path.Combine(EnvironmentUtility.AppData, "MongoDB", "mongodb-keyfile");
      // The key file is written before the config references it, so Mongo can find it when it
      // restarts.
      FileUtility.WriteAllText(newDbKeyPath, setup.MongoDbKeyFileContents);

      var replicaSetName = ClusterProuSettings.ReplicaSetName;

      var configPath = ntService.GetConfigurationPath();

      var configFile = ProuDatabaseManager.GetConfigFile(configPath);
      configFile.Security.KeyFile = newDbKeyPath;
      configFile.Replication = new Replication();
      configFile.Replication.ReplSetName = replicaSetName;
      // Binds loopback and the host FQDN; the new connection string built below also names the
      // FQDN host.
      configFile.Net.BindIp = $"127.0.0.1,localhost,{EnvironmentUtility.Fqdn}";

      // The service is stopped before the config is saved and the local files are deleted, and is
      // started only after both, so Mongo comes up with the replica-set settings.
      WindowsServiceManager.Stop(ntService.ServiceName);
      ProuDatabaseManager.SaveConfigFile(configFile, configPath);

      var dbPath = configFile.Storage.DbPath;

      // Mongo keeps replica-set metadata in its local database, so deleting it clears any earlier
      // replica-set configuration before the set is initiated.
      RemoveLocalDatabase(dbPath, ntService);

      WindowsServiceManager.Start(ntService.ServiceName);

      ThrowExceptionIfMongoIsDown(15);

      OnMongoRestart();

      // Initiate must come before EnsureOnlySingleNode, because rs.conf() needs an initiated set.
      InitiateMongoReplSet();

      EnsureOnlySingleNode();

      LogManager.Debug("RemoteNodeSetup string cs = GetNewDbConnectionString(replicaSetName);");
      // Only the host part of the FQDN URI is used as the server list.
      var cs = GetNewDbConnectionString(ClusterProuSettings.ReplicaSetName, servers: EnvironmentUtility.Fqdn.ToUri().Host);
      LogManager.Debug("RemoteNodeSetup string cs = GetNewDbConnectionString(replicaSetName);: " + cs.MaskUri());

      // The connection string is tested before it replaces the stored database and licensing
      // strings.
      TestDbConnection(cs);

      UpdateDbConnectionString(cs);
      UpdateLicensingConnectionString(cs);
    }

    /// <summary>
    /// Uses the config's DbPath, or the service's path when that is empty, and trims it. It returns
    /// quietly when no path is known or the directory is missing, and deletes only files matching
    /// local.*.
    /// </summary>
    private void RemoveLocalDatabase(string dbPath, INtService ntService)
    {
      dbPath = (dbPath.IsEmpty() ? ntService.GetDbPath() : dbPath).Trim();
      if (dbPath.IsEmpty()) return;
      if (!Directory.Exists(dbPath)) return;
      FileUtility.DeleteAll(dbPath, "local.*", LogManager);
      LogManager.Info("Local database files cleaned.");
    }
  }
}
