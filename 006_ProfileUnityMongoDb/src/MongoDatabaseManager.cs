using Microsoft.CSharp.RuntimeBinder;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Driver;
using MongoDB.Driver.Core.Clusters;
using MongoDB.Driver.Core.Servers;
using ProfileUnity.Localization;
using ProfileUnity.Mongo.Db.Exceptions;
using ProfileUnity.Mongo.Db.Extensions;
using ProfileUnity.Mongo.Db.Properties;
using ProfileUnity.Public;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Exceptions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using MongoDatabase = MongoDB.Driver.IMongoDatabase;
using ProuEntity = ProfileUnity.Public.Entities.ProuEntity;

namespace ProfileUnity.Mongo.Db
{
	/// <summary>
	/// Central abstract manager class that syncs data with MongoDB.
	/// </summary>
	public abstract class MongoDatabaseManager : IMongoDatabaseManager, IDisposable
	{
		private const  int WAIT_INTERVAL = 10000;
		
		// Recommended MongoDB timeout settings for replica set operations
		// ServerSelectionTimeout should be at least 30 seconds to allow time for:
		// - Replica set discovery
		// - Primary server election
		// - Connection establishment
		// ConnectTimeout should generally match or exceed ServerSelectionTimeout
		private static readonly TimeSpan SERVER_SELECTION_TIMEOUT = TimeSpan.FromSeconds(90);
		private static readonly TimeSpan CONNECT_TIMEOUT_BUFFER = TimeSpan.FromSeconds(5);
		private MongoClient _mongoClient;
		private MongoClientSettings _currentClientSettings;
		
		protected MongoDatabaseManager(ILogManager logManager, ICommandFactory commandFactory, IDatabaseProuSettings databaseProuSettings,
		                               ICertificateManager certificateManager, IWindowsServiceManager windowsServiceManager, IWebProuSettings webProuSettings = null)
		{
			BsonSerializer.RegisterSerializationProvider(new GuidSerializationProvider());

			LogManager          = logManager;
			Settings            = databaseProuSettings;
			CommandFactory      = commandFactory;
			CertificateManager  = certificateManager;
			WindowsServiceManager = windowsServiceManager;
			WebProuSettings = webProuSettings;
		}
		
		#region Protected Properties

		protected internal MongoDatabase Database { get; private set; }
		protected ILogManager      LogManager      { get; }
		protected IWindowsServiceManager WindowsServiceManager { get; }
		protected IWebProuSettings WebProuSettings { get; }
		protected DatabaseVersion  DatabaseVersion
		{
			get
			{
				return
					Database.GetCollection<DatabaseVersion>("Version").FindAll().FirstOrDefault()
					?? new DatabaseVersion();
			}

		}

		protected IDictionary<Type, String>        Collections;
		protected String                           DatabaseName;
		protected ICommandFactory                  CommandFactory { get; }
		protected ICertificateManager              CertificateManager { get; }
		#endregion

		#region Abstract Methods

		protected abstract void PopulateNewDatabaseValues();
		protected abstract void RunStartupScripts();

		#endregion

		#region Private Member Variables

		private readonly Object _clientLock = new Object();
		private readonly Object _abortLock = new Object();
		private readonly Object _serviceLock = new Object();
		private readonly Object _startServiceThreadLock = new Object();
		private readonly Object _waitLock = new Object();
		
		private EventWaitHandle _abortStart;
		private SecureString _cachedConnectionString;
		private CancellationTokenSource _startServiceCancellationTokenSource;
		private Task _startServiceTask;
		private ManagerState _state;
		private bool _disposed;


		#endregion

		#region Public Methods

		/// <summary>
		/// <para>Backups and compresses the Mongo database specified.</para>
		/// </summary>
		/// <param name="connectionString">The database connection string to connect with.</param>
		/// <param name="outputDir">The directory to place the backup in.</param>
		public void BackupDatabase(string connectionString, ref string outputDir)
		{
			LogManager.Info("Backing up database: {0}", DatabaseName);
			var mub = new MongoUrlBuilder(connectionString);
			var dateStamp           = DateTime.UtcNow.ToFilename();
			if (outputDir is null)
				outputDir = @"backups\" + dateStamp;

			CommandFactory.CreateMongodumpCommand(Settings.DatabaseLocation)
			              .Address("127.0.0.1")
			              .Port(mub.Servers.FirstOrDefault().Port)
			              .MongoUsername(mub.Username)
			              .MongoPassword(mub.Password)
			              .AuthenticationDb("admin")
			              .Database(DatabaseName)
			              .OutputDirectory(outputDir)
			              .ExpectOutput(LogLevel.DEBUG)
			              .Run();

		}


		/// <summary>
		/// <para>Returns whether the service is ready to accept requests.</para>
		/// <para>This is used to sense whether a client is connect able.</para>
		/// </summary>
		/// <param name="timeoutInSeconds"></param>
		/// <returns>True when database can accept requests, otherwise False.</returns>
		public bool CanConnect(int timeoutInSeconds = 30)
		{
			lock (_serviceLock)
			{
				var retVal = false;
				var mongoUrl = GetMongoUrl();
				try
				{
					// Returns True if we were able to execute a healthy check with our connection string.
					var mongoClientSettings = GetMongoClientSettings();
					var mongoClient = GetOrCreateMongoClient(mongoClientSettings);
					var database = mongoClient.GetDatabase(DatabaseName);
					using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutInSeconds)))
					{
						var collections = database.ListCollectionsAsync(cancellationToken: source.Token).Result.ToListAsync(source.Token).Result;
						retVal = (collections.Count >= 0);
					}
				}
				catch (Exception ex)
				{
					LogManager.Debug(ex, "CanConnect");
					//Ignore
				}
				finally
				{
					LogManager.Debug($"Can {(retVal ? "" : "NOT ")}connect to database '{DatabaseName}' with: {mongoUrl.Url.MaskUri("<masked_pwd>")}");
				}

				return retVal;
			}
		}

		/// <summary>
		/// <para>Clones a document from the database and sets it as a new document </para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="id">The Id of the entity to be cloned.</param>
		/// <returns>Clone of the document as a new document.</returns>
		public TType Clone<TType>(string id) where TType : MongoEntity
		{
			// https://jira.mongodb.org/browse/CSHARP-930
			TType Clone()
			{
				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var item = BsonSerializer.Deserialize<TType>(collection.Find(e => e.Id == id).FirstOrDefaultAsync().Result.ToBson());
				if (item != null)
					item.Id = null;

				return item;
			}

			return ActivateWebServicesIfDown(Clone);
		}

		/// <summary>
		/// <para>Deletes a specific document from the database given it's type and Id.</para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="id">The id of the entity being deleted.</param>
		public void Delete<TType>(string id, string userId = null) where TType : MongoEntity
		{
			ActivateWebServicesIfDown(() => InternalDelete<TType>(id, userId));
		}

		/// <summary>
		/// <para>Ignores audit event call.</para>
		/// <para>Retrieves all rows of the table specified with no filtering on the content of the user.</para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="queryFilter">Filter criteria</param>
		/// <returns>List of entities.</returns>
		public IList<TType> GetAllNoAudit<TType>(IQueryFilter queryFilter = null)
		{
			return ActivateWebServicesIfDown(() => InternalGetAll<TType>(out var _, queryFilter, null));
		}

		/// <summary>
		/// <para>Retrieves all rows of the table specified with no filtering on the content of the user.</para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="queryFilter">Filter criteria</param>
		/// <returns>List of entities.</returns>
		public IList<TType> GetAll<TType>(IQueryFilter queryFilter = null)
		{
			return GetAll<TType>(out var _, queryFilter);
		}

		/// <summary>
		/// <para>Retrieves all rows of the table specified with no filtering on the content of the user.</para>
		/// </summary>
		/// <param name="totalCount">Count of all items.</param>
		/// <param name="queryFilter">Filter criteria</param>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <returns>List of entities.</returns>
		public IList<TType> GetAll<TType>(out long totalCount, IQueryFilter queryFilter = null)
		{
			return GetAll<TType>(out totalCount, queryFilter, null, null);
		}

		/// <summary>
		/// <para>Retrieves entity by field value.</para>
		/// </summary>
		/// <param name="filter">Mongo filter definition</param>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <returns>List of entities.</returns>
		public TType GetByField<TType>(FilterDefinition<TType> filter)
		{
			return ActivateWebServicesIfDown(() => InternalGetByField(filter));
		}

		/// <summary>
		/// <para>Retrieves a specific document based off the primary key Id.</para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="id">The Id of the entity to search for.</param>
		public TType GetById<TType>(string id) where TType : MongoEntity
		{
			return ActivateWebServicesIfDown(() => InternalGetById<TType>(id));
		}

		/// <summary>
		/// <para>Raised after an insert/save was successful.</para>
		/// </summary>
		public event EventHandler<DatabaseAddArgs<ProuEntity>> OnAdd;

		/// <summary>
		/// <para>Raised after an delete was successful.</para>
		/// </summary>
		public event EventHandler<DatabaseDeleteArgs<ProuEntity>> OnDelete;

		/// <summary>
		/// <para>Raised after an update/save was successful.</para>
		/// </summary>
		public event EventHandler<DatabaseUpdateArgs<ProuEntity>> OnUpdate;

		/// <summary>
		/// <para> Restores the database passed with the appropriate configuration file.</para>
		/// </summary>
		/// <param name="connectionString">The database connection string to connect with.</param>
		/// <param name="archiveFullPath">Archived files to restore from.</param>
		/// <param name="keepLatest">Optional. Keep the most recent archived files.</param>
		public void RestoreDatabase(string connectionString, string archiveFullPath, bool keepLatest = true)
		{
			LogManager.Info("Restoring database: {0}", DatabaseName);
			var mub = new MongoUrlBuilder(connectionString);
			LogManager.Info("Dropping database: {0}", DatabaseName);
			try
			{
				CommandFactory.CreateMongoCommand(Settings.DatabaseLocation)
				              .MongoUsername(mub.Username)
				              .MongoPassword(mub.Password)
				              .AuthenticationDb("admin")
				              .Use(DatabaseName)
				              .Evaluate("db.dropDatabase()")
				              .ExpectOutput(LogLevel.DEBUG)
				              .Run();
			}
			catch (Exception ex) when (ex.Message.Contains("not primary") || ex.Message.Contains("not master"))
			{
				LogManager.Error("Failed to drop database: {0}. This may be due to replica set configuration where the current node is not primary.", ex.Message);
				throw new InvalidOperationException($"Cannot drop database on non-primary replica set member. Current error: {ex.Message}", ex);

			}
			LogManager.Info("Restoring database from: {0}", archiveFullPath);
			CommandFactory.CreateMongorestoreCommand(Settings.DatabaseLocation)
			              .Address("127.0.0.1")
			              .Port(mub.Servers.FirstOrDefault().Port)
			              .MongoUsername(mub.Username)
			              .MongoPassword(mub.Password)
			              .AuthenticationDb("admin")
			              .Database(DatabaseName)
			              .Drop()
			              .InputDirectory(archiveFullPath)
			              .ExpectOutput(LogLevel.DEBUG)
			              .Run();

			// Keep only the latest backups specified to cut down on space
			if (keepLatest)
				DirectoryUtility.KeepTheLatestDirectories(@"restores\", 3);
		}

		/// <summary>
		/// <para>Saves a specific document in the database.</para>
		/// <para>Database is using the OptomisticConcurrency update model.</para>
		/// </summary>
		public TType Save<TType>(TType entity, string userId = null) where TType : MongoEntity
		{
			return ActivateWebServicesIfDown(() => InternalSave(entity, userId));
		}

		public string GenerateNewId()
		{
			return ObjectId.GenerateNewId(DateTime.UtcNow).ToString();
		}

		public string GetIdAsString(object id)
		{
			return ((ObjectId)id).ToString();
		}

		public bool IsPrimaryDatabase(out string primaryName)
		{
			primaryName = "currentHost";
			try
			{
				var cmd = new JsonCommand<BsonDocument>("{ hello: 1 }");
				var status = Database.RunCommandAsync(cmd).Result;
				var isPrimary = (bool?)status["isWritablePrimary"];
				var currentHost = status.GetValue("primary", null)?.ToString();
				if (!String.IsNullOrEmpty(currentHost))
					primaryName = currentHost;
				return isPrimary.GetValueOrDefault();
			}
			catch (Exception ex)
			{
				LogManager.Error("IsPrimaryDatabase: " + ex);
				return false;
			}
		}
		public async void BulkInsertAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity
		{
			try
			{
				var sw = Stopwatch.StartNew();
				var now = DateTime.UtcNow;
				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var entityList = entities.ToList();
				entityList = entityList.GroupBy(x => x.Id).Select(x => x.First()).ToList();
				foreach (var entity in entityList)
					if (entity is ProuEntity)
					{
						var prouEntity = IsValidProuEntityType<TType>(entity);
						// As a requirement of when using bulk insert we need to hard code this.
						prouEntity.LastModifiedBy = "ProfileUnity-Internal";
						prouEntity.CreatedBy = prouEntity.LastModifiedBy;
						prouEntity.DateLastModified = now;
					}

				await collection.InsertManyAsync(entityList);
				sw.Stop();
				LogManager.Debug($"Inserted {entityList.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");

			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger::BulkInsertAsync Exception");
				LogManager.Error(ex);
			}
		}

		public void BulkUpdate<TType>(IEnumerable<TType> entities) where TType : MongoEntity
		{
			try
			{
				var sw = System.Diagnostics.Stopwatch.StartNew();
				var now = DateTime.UtcNow;
				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var entityList = entities.ToList();
				foreach (var entity in entityList)
					if (entity is ProuEntity)
					{
						var prouEntity = IsValidProuEntityType<TType>(entity);
						// As a requirement of when using bulk insert we need to hard code this.
						prouEntity.LastModifiedBy = "ProfileUnity-Internal";
						prouEntity.CreatedBy = prouEntity.LastModifiedBy;
						prouEntity.DateLastModified = now;
					}

				// Using the replace method because it will insert the new document if it doesn't find one with the matching ID.
				// We were getting mongo timeouts because it was timing out because the entities was enumerable and it was spending to much time in there.
				var models = entityList.Select(item => new ReplaceOneModel<TType>(Builders<TType>.Filter.Eq(doc => doc.Id, item.Id), item) { IsUpsert = true });
				collection.BulkWriteAsync(models).Wait();
				sw.Stop();
				LogManager.Debug($"Updated {entityList.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");
			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger::BulkUpdate Exception");
				LogManager.Error(ex);
			}
		}


		/// <summary>
		/// Updates every stored record of each user's SID with that user's login state.
		/// </summary>
		public void BulkUpdateManyLicenseUsers(IEnumerable<LicenseUser> licenseUsers)
		{
			var collection = Database.GetCollection<LicenseUser>(Collections[typeof(LicenseUser)]);
			var models = licenseUsers.Select(user => new UpdateManyModel<LicenseUser>(Builders<LicenseUser>.Filter.Eq(x => x.UserSid, user.UserSid),
				Builders<LicenseUser>.Update.Set(x => x.ComputerName, user.ComputerName)
				                            .Set(x => x.ComputerBiosUuid, user.ComputerBiosUuid)
				                            .Set(x => x.LastLoginDate, user.LastLoginDate)
				                            .Set(x => x.LastLogoutDate, user.LastLogoutDate)
				                            .Set(x => x.LastStatusUpdate, user.LastStatusUpdate)
				                            .Set(x => x.IsDeleted, user.IsDeleted)
				                            .Set(x => x.DateLastModified, DateTime.UtcNow)));
			collection.BulkWrite(models);
		}

		public async void BulkUpdateAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity
		{
			try
			{
				var sw = System.Diagnostics.Stopwatch.StartNew();
				var now = DateTime.UtcNow;
				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var entityList = entities.ToList();
				foreach (var entity in entityList)
					if (entity is ProuEntity)
					{
						var prouEntity = IsValidProuEntityType<TType>(entity);
						// As a requirement of when using bulk insert we need to hard code this.
						prouEntity.LastModifiedBy = "ProfileUnity-Internal";
						prouEntity.CreatedBy = prouEntity.LastModifiedBy;
						prouEntity.DateLastModified = now;
					}

				// Using the replace method because it will insert the new document if it doesn't find one with the matching ID.
				// We were getting mongo timeouts because it was timing out because the entities was enumerable and it was spending to much time in there.
				var models = entityList.Select(item => new ReplaceOneModel<TType>(Builders<TType>.Filter.Eq(doc => doc.Id, item.Id), item) { IsUpsert = true });
				await collection.BulkWriteAsync(models);
				sw.Stop();
				LogManager.Debug($"Updated {entityList.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");

			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger::BulkUpdateAsync Exception");
				LogManager.Error(ex);
			}
		}
		public async void BulkDeleteAsync<TType>(IEnumerable<TType> entities) where TType : MongoEntity
		{
			try
			{
				LogManager.Debug("MongoDatabaseManager::Removing entities (" + typeof(TType).Name + ")");

				var sw = System.Diagnostics.Stopwatch.StartNew();

				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var entityList = entities.ToList();

				LogManager.Debug($"MongoDatabaseManager::Deleting {entityList.Count} ");
				await collection.DeleteManyAsync(EntityListOfId(entityList));
				sw.Stop();
				LogManager.Debug($"MongoDatabaseManager::Deleted {entityList.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");

			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger::BulkDeleteAsync-IEnum Exception");
				LogManager.Error(ex);
			}
		}

		public async void BulkDeleteAsync<TType>(List<string> ids) where TType : MongoEntity
		{
			try
			{
				var sw = System.Diagnostics.Stopwatch.StartNew();

				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);

				await collection.DeleteManyAsync(EntityListOfId<TType>(ids));
				sw.Stop();
				LogManager.Debug($"Deleted {ids.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");

			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger::BulkDeleteAsync-List Exception");
				LogManager.Error(ex);
			}
		}

		public void BulkDelete<TType>(IEnumerable<TType> entities) where TType : MongoEntity
		{

			try
			{

				LogManager.Debug("MongoDatabaseManager:BD:Removing entities (" + typeof(TType).Name + ")");

				var sw = System.Diagnostics.Stopwatch.StartNew();

				var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
				var entityList = entities.ToList();

				LogManager.Debug($"MongoDatabaseManager:BD:Deleting {entityList.Count} ");
				collection.DeleteManyAsync(EntityListOfId(entityList)).Wait();
				sw.Stop();
				LogManager.Debug($"MongoDatabaseManager:BD:Deleted {entityList.Count} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");

			}
			catch (Exception ex)
			{
				LogManager.Error("MongoDatabaseManger:BD:BulkDelete-IEnum Exception");
				LogManager.Error(ex);
			}
		}
		public void DeleteAll<TType>()
		{
			var sw         = Stopwatch.StartNew();
			var filter     = new BsonDocument();
			var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
			var task       = collection.DeleteManyAsync(filter);
			task.Wait();
			sw.Stop();
			LogManager.Info($"DeleteAll() => Deleted {task.Result.DeletedCount} {typeof(TType).Name} -> {sw.Elapsed.ToString("c")}");
		}


		/// <summary>
		/// Returns a count for collection.
		/// </summary>
		/// <param name="filter">Optional fileter.</param>
		/// <returns>Number of elements.</returns>
		public long GetCount<TType>(FilterDefinition<TType> filter = null)
		{

			var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
			if (filter == null)
				filter =FilterDefinition<TType>.Empty;
			return collection.CountDocuments(filter);

		}

		/// The delegate that is invoked when database state has changed.
		/// <value>The state.</value>
		public ManagerState State
		{
			get => _state;
			private set
			{
				if (_state == value)
				{
					return;
				}
				_state = value;
				OnDatabaseStateChange();
			}
		}

		/// <summary>
		/// <para>Occurs when [state change].</para>
		/// </summary>
		public event EventHandler<ManagerState> StateChange;

		/// <summary>
		/// Stops the database manager and cleans up.
		/// </summary>
		/// <value>The shutting down.</value>
		public void Stop(bool shuttingDown)
		{
			if (State == ManagerState.NOT_STARTED || State == ManagerState.STOPPED)
			{
				return;
			}
			LogManager.Info("Database stopping: {0}", DatabaseName);
			lock (_startServiceThreadLock)
			{
				if (_startServiceTask != null && !_startServiceTask.IsCompleted)
				{
					LogManager.Info("Cancelling DB connection task.");
					_startServiceCancellationTokenSource?.Cancel();
				}
			}

			lock (_abortLock)
			{
				if (_abortStart != null && !_abortStart.WaitOne(0))
				{
					_abortStart.Set();
				}
			}

			lock (_serviceLock)
			{
				_abortStart?.Dispose();
				_abortStart = null;

				State = ManagerState.STOPPED;
				Database = null;
				DisposeMongoClient();

				LogManager.Info("Database stopped: {0}", DatabaseName);
			}
		}


		/// <summary>
		/// Stops the MongoDB service
		/// </summary>
		public void ServiceStop()
		{

			LogManager.Info("Database service shutdown: {0}", DatabaseName);

			// Find the Mongod service that is running
			var service = WindowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
			var serviceName = service.ServiceName;
			LogManager.Debug("Database ServiceName: {0}", serviceName);
			CommandFactory.CreateCustomCommand("cmd")
			              .SetArguments("/c net stop \"" + serviceName + "\"")
			              .ExpectOutput(LogLevel.DEBUG)
			              .Run();
		}

		/// <summary>
		/// Starts the MongoDB service
		/// </summary>
		public void ServiceStart()
		{

			LogManager.Info("Database service start: {0}", DatabaseName);

			// Find the Mongod service that is running
			var service = WindowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
			var serviceName = service.ServiceName;
			LogManager.Debug("Database ServiceName: {0}", serviceName);
			CommandFactory.CreateCustomCommand("cmd")
			              .SetArguments("/c net start \"" + serviceName + "\"")
			              .ExpectOutput(LogLevel.DEBUG)
			              .Run();
		}

		/// <summary>
		/// <para>Determines if the manager is stopped</para>
		/// <para>Intended only for use by the Heartbeat</para>
		/// </summary>
		/// <returns></returns>
		public PulseState Pulse()
		{
			return State != ManagerState.STARTED ? PulseState.NOT_FUNC : PulseState.FUNCTIONAL;
		}

		/// <summary>
		/// <para>Intended only for use by the Heartbeat</para>
		/// </summary>
		public String PulseId => "MongoDB";

		public bool RestartRequired
		{
			// If the settings have changed and the server has been previously run then restart required is true.
			get
			{
				return !Settings.GetConnectionString().Equals(_cachedConnectionString?.ToNormalString()) && (
					State == ManagerState.START_PENDING || State == ManagerState.STARTED || State == ManagerState.STOP_PENDING);
			}
		}

		/// <summary>
		/// Retrieves all entities from datastore
		/// </summary>
		/// <param name="filter"></param>
		/// <returns></returns>
		public IList<TType> GetAll<TType>(FilterDefinition<TType> filter)
		{
			return GetAll<TType>(out var _, filter);
		}

		/// <summary>
		/// Retrieves all entities from datastore
		/// </summary>
		/// <param name="totalCount">Total number of entities.</param>
		/// <param name="filter">Mongo filter definition.</param>
		/// <returns></returns>
		public IList<TType> GetAll<TType>(out long totalCount, FilterDefinition<TType> filter)
		{
			var tc = 0L;
			var retVal = ActivateWebServicesIfDown(() => InternalGetAll(out tc, filter));
			totalCount = tc;
			return retVal;
		}

		internal IList<TType> InternalGetAll<TType>(out long totalCount, FilterDefinition<TType> filter = null)
		{
			var type = IsValidMongoEntityType<TType>();

			var database = Database;

			var collection = database.GetCollection<TType>(GetCollectionName(type));
			var collectionFilter = filter ?? Builders<TType>.Filter.Empty;

			var cursor = collection.Find(collectionFilter);
			totalCount = cursor.CountDocumentsAsync().Result;
			return cursor.ToListAsync().Result;
		}

		public IList<TType> GetAll<TType>(out long totalCount, IQueryFilter queryFilter, FilterDefinition<TType> filter, IList<IMongoFieldSearch> fieldSearch,
		                                  bool activateServiceIfDown = true)
		{
			var tc = 0L;
			IList<TType> retVal;
			if (activateServiceIfDown)
			{
				retVal = ActivateWebServicesIfDown(() => InternalGetAll(out tc, queryFilter, filter, fieldSearch));
			}
			else
			{
				if (State == ManagerState.STARTED)
					retVal = InternalGetAll(out tc, queryFilter, filter, fieldSearch);
				else
				{
					LogManager.Info("GetAll returning empty data due to the service not being in the started state.");
					retVal = new List<TType>();
				}
			}

			totalCount = tc;
			return retVal;
		}

		internal IList<TResults> InternalAggregateQuery<TType, TResults>(params string[] queries)
		{
			var type = IsValidMongoEntityType<TType>();
			var pipeline = queries.Aggregate(Database.GetCollection<TResults>(Collections[type])
			                       .Aggregate(),
			                       (current, query) => current.AppendStage<TResults>(BsonDocument.Parse(query)));
			return pipeline.ToListAsync().Result;
		}
		public IList<TResults> AggregateQuery<TType, TResults>(params string[] queries)
		{
			return AggregateQuery<TType, TResults>((IQueryFilter)null, queries);
		}

		public IList<TResults> AggregateQuery<TType, TResults>(IQueryFilter queryFilter = null, params string[] queries)
		{
			return AggregateQuery<TType, TResults>(out var _, queryFilter, queries);
		}

		public IList<TResults> AggregateQuery<TType, TResults>(out long totalCount, IQueryFilter queryFilter = null, params string[] queries)
		{
			var tc = 0L;
			var retVal = ActivateWebServicesIfDown(() =>
				{
					var type       = IsValidMongoEntityType<TType>();
					var collection = Database.GetCollection<TResults>(GetCollectionName(type));
					var options = queryFilter != null && queryFilter.SortBy.IsNotEmpty()
						              ? new AggregateOptions {Collation = GetNormalizedCollation()}
						              : null;
					var aggregate = collection.Aggregate(options);

					if (queryFilter != null && queryFilter.SearchTerm.IsNotEmpty())
					{
						var matchStage = Resources.MatchPipeline.F(queryFilter.SearchTerm);
						aggregate = aggregate.AppendStage<TResults>(BsonDocument.Parse(matchStage));
					}

					aggregate = queries.Aggregate(aggregate, (current, query) => current.AppendStage<TResults>(BsonDocument.Parse(query)));

					if (queryFilter != null && queryFilter.SortBy.IsNotEmpty())
					{
						if (queryFilter.SortBy.Equals("Id"))
							queryFilter.SortBy = "_id";
						var sortDirection = queryFilter.SortOrder.StartsWith("a", true, CultureInfo.InvariantCulture) ? 1 : -1;
						var sortStage     = Resources.SortPipeline.F(queryFilter.SortBy, sortDirection);
						aggregate = aggregate.AppendStage<TResults>(BsonDocument.Parse(sortStage));
					}

					tc = aggregate.ToListAsync().Result.Count;
					if (queryFilter != null && queryFilter.CurrentPage > 0 && queryFilter.ItemsPerPage > 0)
					{
						return aggregate.Skip(queryFilter.ItemsPerPage * (queryFilter.CurrentPage - 1))
						                .Limit(queryFilter.ItemsPerPage)
						                .ToListAsync().Result;
					}

					return aggregate.ToListAsync().Result;
				}
			);
			totalCount = tc;
			return retVal;
		}

		/// <summary>
		/// <para>Retrieves the log file path used to start the Mongo process.</para>
		/// </summary>
		/// <returns></returns>
		public string GetLogFilePath()
		{
			var mongoUrl         = GetMongoUrl();
			string certThumbprint = null;
            
			if (mongoUrl.UseTls)
			{
				certThumbprint = CertificateManager
					.GetMongoCurrentCertificate(GetMongoConfigFile())
					?.Thumbprint;
				LogManager.Info("GLFP: Found Mongo Cert - thumbPrint: " + certThumbprint);
			}

			dynamic parsedOutput = CommandFactory.CreateMongoCommand(Settings.DatabaseLocation)
			                                     .MongoUsername(mongoUrl.Username)
			                                     .MongoPassword(mongoUrl.Password)
			                                     .UseTls(mongoUrl.UseTls, certThumbprint)
			                                     .AuthenticationDb(mongoUrl.AuthenticationSource.Coalesce("admin"))
			                                     .Evaluate("db.serverCmdLineOpts()")
			                                     .ExpectOutput(LogLevel.DEBUG)
			                                     .Run()
			                                     .ParseJson<ExpandoObject>();
			return parsedOutput.parsed.systemLog.path;
		}

		public string GetConfigurationFilePath()
		{
			var mongoUrl = GetMongoUrl();
			var ntService = WindowsServiceManager.FindServiceByExecutablePath(new Regex("mongod.exe", RegexOptions.IgnoreCase));
			return GetConfigurationPath(ntService);
		}

		private string GetConfigurationPath(INtService ntService)
		{
			var match = _cfgRegex.Match(ntService.ExecutablePath);
			if (!match.Success) return "";
			return Environment.ExpandEnvironmentVariables(match.Groups["cfg"].Value);
		}

		private MongoConfigFile GetMongoConfigFile()
		{
			LogManager.Info(" **Getting mongoConfigurationFilePath");
			var mongoConfigurationFilePath = GetConfigurationFilePath();
			LogManager.Info(" **mongoConfigurationFilePath :" + mongoConfigurationFilePath);
			return GetConfigFile(mongoConfigurationFilePath);
		}

		public string HostConnectedTo => State != ManagerState.STARTED ? null : Database?.Client.GetDatabase("local")
		                                                                                .GetCollection<MongoDbLocalHost>("me")
		                                                                                .FindAll()
		                                                                                .FirstOrDefault()
		                                                                                ?.host;
		/// <summary>
		/// Property that is intended only to be used internally by <see cref="Public.Manager.ManagerService"/> to check connection status.	
		/// </summary>
		public bool LostConnection { get; set; }

		/// <summary>
		/// Rotates the Mongo log file
		/// </summary>
		public void RotateLog()
		{
			var mongoUrl         = GetMongoUrl();
			string certThumbprint = null;
            
			if (mongoUrl.UseTls)
			{
				certThumbprint = CertificateManager
					.GetMongoCurrentCertificate(GetMongoConfigFile())
					?.Thumbprint;
				LogManager.Info("Rotate Log: Found Mongo Cert - thumbPrint: " + certThumbprint);
			}

			var platformOutput = CommandFactory.CreateMongoCommand(Settings.DatabaseLocation)
			                                   .MongoUsername(mongoUrl.Username)
			                                   .MongoPassword(mongoUrl.Password)
			                                   .UseTls(mongoUrl.UseTls, certThumbprint)
			                                   .AuthenticationDb(mongoUrl.AuthenticationSource.Coalesce("admin"))
			                                   .Evaluate("\"db.adminCommand( { logRotate : 1 } )\"")
			                                   .ExpectOutput(LogLevel.DEBUG)
			                                   .Run();
			LogManager.Info("Rotate Log output: " + platformOutput);
		}

		/// <summary>
		/// <para>Does a keyword/regex search through a datastore.</para>
		/// </summary>
		/// <param name="queryFilter">Keyword/regex search values.</param>
		/// <param name="fieldSearch">Retrieves records only that are match field search.</param>
		/// <returns>Data collection.</returns>
		public IList<TType> Search<TType>(IQueryFilter queryFilter = null, IList<IMongoFieldSearch> fieldSearch = null)
		{
			return Search<TType>(out var _, queryFilter, fieldSearch);
		}

		/// <summary>
		/// <para>Does a keyword/regex search through a datastore.</para>
		/// </summary>
		/// <param name="totalCount">Total number of entities.</param>
		/// <param name="queryFilter">Keyword/regex search values.</param>
		/// <param name="fieldSearch">Retrieves records only that are match field search.</param>
		/// <returns>Data collection.</returns>
		public IList<TType> Search<TType>(out long totalCount, IQueryFilter queryFilter = null, IList<IMongoFieldSearch> fieldSearch = null)
		{
			var tc = 0L;
			var retVal = ActivateWebServicesIfDown(() => InternalSearch<TType>(out tc, queryFilter, fieldSearch));
			totalCount = tc;
			return retVal;
		}

		public void SaveConfigFile(MongoConfigFile config, string mongoConfigFilePath)
		{
			var yamlContents = new SerializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance).ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull).Build().Serialize(config); 
			File.WriteAllText(mongoConfigFilePath, yamlContents);
		}

		public MongoConfigFile GetConfigFile(string mongoConfigFilePath)
		{
			if (!File.Exists(mongoConfigFilePath))
			{
				LogManager.Error("GetConfigFile :: Mongo config file invalid (" + mongoConfigFilePath + ")");
				throw new FileNotFoundException("The Mongo config file is missing or invalid (" + mongoConfigFilePath + ")");
			}

			MongoConfigFile certInfo = null;
			try
			{
				var reader = new StringReader(File.ReadAllText(mongoConfigFilePath));
                                                                 
				certInfo = new DeserializerBuilder().WithNamingConvention(CamelCaseNamingConvention.Instance)
				                                    .IgnoreUnmatchedProperties()  
				                                    .Build().Deserialize<MongoConfigFile>(reader);
			}
			catch(Exception e)
			{
				LogManager.Error("Exception occurred attempting to deserialize config file as yaml, Reason: " + e.Message);
				throw new InvalidDataException("The Mongo config file is missing or invalid: " + e.Message);
			}
			return certInfo;
		}

		public IDatabaseProuSettings Settings { get; }
		#endregion

		#region MongoDB Configuration & Restart
		public void Restart()
		{
			LogManager.Debug("Restart: MdbManager");
			Stop();
			Start();
		}
		#endregion

		#region MongoDB Start & Stop
		/// <summary>
		/// <para>Initializes the manager if it is not started.</para>
		/// </summary>
		public virtual void Start()
		{
			LogManager.Debug("Start: MdbManager");
			lock (_serviceLock)
			{
				_startServiceCancellationTokenSource = new CancellationTokenSource();
				var cancellationToken = _startServiceCancellationTokenSource.Token;
				_startServiceTask = Task.Run(
					() =>
						{
							try
							{
								if (State == ManagerState.STARTED || State == ManagerState.START_PENDING)
								{
									return;
								}

								State = ManagerState.START_PENDING;
								LogManager.Info("Database starting: {0}", DatabaseName);
								if (DatabaseName.IsEmpty())
								{
									throw new DatabaseNameNotProvidedException();
								}

								_abortStart = new AutoResetEvent(false);
								var count = 0;

								while (State == ManagerState.START_PENDING || State == ManagerState.STOP_PENDING)
								{
									cancellationToken.ThrowIfCancellationRequested();
									try
									{
										_cachedConnectionString = Settings.GetConnectionString().ToSecureString();
										var mongoUrl            = GetMongoUrl();
										LogManager.Info("Connecting to database '" + DatabaseName + "' with: " + mongoUrl.Url.MaskUri("<masked_pwd>"));
										var mongoClientSettings = GetMongoClientSettings();
										var mongoClient         = GetOrCreateMongoClient(mongoClientSettings);
										Database = mongoClient.GetDatabase(DatabaseName);
										CreateIndexes();
										RegisterConventions();
										ValidateDatabaseVersion();
										break;
									}
									catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
									{
										State = ManagerState.NOT_STARTED;
										LogManager.Info($" ** Database start cancelled ** ", DatabaseName);
									}
									catch (Exception ex)
									{
										if (State != ManagerState.STOP_PENDING)
										{
											LogManager.Error(ex, "start E:");
										}
										else
										{
											LogManager.Debug(ex, "start");
										}

										if (ex.InnerException is TimeoutException && !LostConnection)
										{
											LostConnection = true;
											LogManager.Info("=> Lost Connection Set");
										}

										if (count > 2)
										{
											State = ManagerState.STOP_PENDING;
										}

										count++;
										var interval            = WAIT_INTERVAL;

										if (interval <= 0) continue;

										lock (_abortLock)
										{
											_abortStart.Reset();
										}

										cancellationToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(interval));
									}
								}

								// A start that Stop cancelled keeps the state Stop left.
								if (cancellationToken.IsCancellationRequested)
								{
									return;
								}

								State = ManagerState.STARTED;
								LogManager.Info("Database started: {0}", DatabaseName);
							}
							catch (AbortRequestedException)
							{
								State = ManagerState.NOT_STARTED;
								LogManager.Info($" ** Database start aborted ** ", DatabaseName);
							}
						}
				);

				try
				{
					_startServiceTask?.Wait(TimeSpan.FromSeconds(30));
					lock (_startServiceThreadLock)
					{
						if (_startServiceTask?.IsCanceled ?? false)
						{
							throw new AbortRequestedException();
						}

						// A start still trying after the wait keeps its token source, so Stop can cancel it.
						if (_startServiceTask?.IsCompleted ?? true)
						{
							_startServiceTask = null;
							_startServiceCancellationTokenSource?.Dispose();
							_startServiceCancellationTokenSource = null;
						}
					}
				}
				catch (AbortRequestedException)
				{
					State = ManagerState.NOT_STARTED;
					LogManager.Info($" ** Database start aborted ** ", DatabaseName);
				}
			}
		}
		
		/// <inheritdoc cref="Stop(bool)"/>
		public void Stop() => Stop(false);
		
		#endregion
		
		#region Protected Methods
		/// <summary>
		/// <para>Allows for a pass-through method for a given type to register a mapCall method.</para>
		/// </summary>
		/// <typeparam name="TType"></typeparam>
		/// <param name="classMapInitializer"></param>
		protected void AddMapClass<TType>(Action<BsonClassMap<TType>> classMapInitializer)
		{
			if (BsonClassMap.IsClassMapRegistered(typeof(TType))) return;
			BsonClassMap.RegisterClassMap(classMapInitializer);
		}

		/// <summary>
		/// <para>Returns the filter to get a collection by Entity id's.</para>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="entities">The list of entities to get all Id's.</param>
		/// <returns></returns>
		protected FilterDefinition<T> EntityListOfId<T>(List<T> entities) where T : MongoEntity
		{
			var listOfIds = entities.Select(entity => entity.Id).ToList();
			var filter    = Builders<T>.Filter.In(entity => entity.Id, listOfIds);
			return filter;

		}

		protected FilterDefinition<T> EntityListOfId<T>(List<string> ids) where T : MongoEntity
		{
			var filter    = Builders<T>.Filter.In(entity => entity.Id, ids);
			return filter;
		}


		/// <summary>
		/// <para>Returns the User name from the Id of the user supplied</para>
		/// </summary>
		/// <param name="userId">Id</param>
		/// <returns>Null or User.Name</returns>
		protected virtual string IsValidUserId(string userId)
		{
			if (userId == null)
				return null;

			var user = InternalGetById<User>(userId);
			if (user == null)
				throw new DatabaseAccessDeniedException("User does not exist.");
			if (user.Disabled)
				throw new DatabaseAccessDeniedException("User access denied.");

			return user.Name;
		}

		/// <summary>
		/// <para>Updates the database version returned by the DatabaseVersion property.</para>
		/// <para>This method supports upsert.</para>
		/// </summary>
		/// <param name="newVersion"></param>
		protected void UpdateDatabaseVersion(Version newVersion)
		{
			var collection = Database.GetCollection<DatabaseVersion>("Version");
			var v          = DatabaseVersion;

			v.Id      = v.Id.Equals(default) ? ObjectId.GenerateNewId(DateTime.UtcNow) : v.Id;
			v.Version = newVersion;

			var replaceOptions = new ReplaceOptions {IsUpsert = true};
			var result         = collection.ReplaceOneAsync(x => true, v, replaceOptions).Result;
			if (result.IsAcknowledged)
			{
				LogManager.Info("Updated database version to {0}.".F(v.Version));
			}

		}
		#endregion
		
		/// <summary>
		/// <para>Performs a batch insert, this function should be able to be used when data does not exist in db.</para>
		/// </summary>
		/// <typeparam name="TType"></typeparam>
		/// <param name="batchInsert">The enumeration of objects to be inserted.</param>
		internal void InsertBatch<TType>(IEnumerable<TType> batchInsert)
		{
			var type        = IsValidMongoEntityType<TType>();
			var insertArray = batchInsert as TType[] ?? batchInsert.ToArray();
			foreach (var dbEntity in insertArray.Cast<ProuEntity>())
			{
				dbEntity.DateLastModified = DateTime.UtcNow;
				if (string.IsNullOrEmpty(dbEntity.Id)) dbEntity.Id = Guid.NewGuid().ToString();
			}
			
			var collection = Database.GetCollection<TType>(Collections[type]);
			collection.BulkWriteAsync(insertArray.Select(x => new InsertOneModel<TType>(x))).Wait();
		}

		/// <summary>
		/// <para>Deletes document(s) from a collection.</para>
		/// </summary>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <param name="id">The Id of the entity being deleted.</param>
		/// <param name="userId">Id of the user performing the delete.</param>
		internal void InternalDelete<TType>(string id, string userId = null) where TType : MongoEntity
		{
			var userName = "ProfileUnity-Internal";
			if (userId != null) userName = IsValidUserId(userId);

			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(GetCollectionName(type));
			var entity     = InternalGetById<TType>(id);
			if (entity == null)
			{
				LogManager.Info("Deleting {0} by Id: {1} ... NOT FOUND", type.Name, id);
				return;
			}

			var result = collection.DeleteOneAsync(e => e.Id == id).Result;
			LogManager.Info("Deleting {0} by Id: {1} ... DELETED", type.Name, id);
			if (entity is ProuEntity prouEntity) OnDelete?.Invoke(this, new DatabaseDeleteArgs<ProuEntity>(prouEntity, userName));
		}




		/// <summary>
		/// <para>Retrieves all rows of the table specified with no filtering on the content of the user.</para>
		/// </summary>
		/// <param name="totalCount">Counter of documents that not limited by limit value.</param>
		/// <param name="queryFilter">Pagination criteria.</param>
		/// <param name="filter">Mongo filter definition.</param>
		/// <param name="fieldSearch">Retrieves records only that are match field search.</param>
		/// <typeparam name="TType">A class that derives from MongoEntity.</typeparam>
		/// <returns>List of entities.</returns>
		internal IList<TType> InternalGetAll<TType>(out long totalCount, IQueryFilter queryFilter, FilterDefinition<TType> filter = null,
		                                            IList<IMongoFieldSearch> fieldSearch = null)
		{
			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(GetCollectionName(type));
			BsonDocument fieldFilter = null;
			if (fieldSearch != null)
				fieldFilter = GetFieldSearchFilter(fieldSearch);
			if (queryFilter == null)
			{
				IList<TType> list;
				if (filter != null)
				{
					var cursor1 = collection.Find(filter);
					list        = cursor1.ToListAsync().Result;
				}
				else if (fieldFilter != null)
				{
					var cursor1 = collection.Find(fieldFilter);
					list        = cursor1.ToListAsync().Result;
				}
				else
					list = collection.FindAll();

				totalCount = list.Count;
				return list;
			}

			var builder = new FilterDefinitionBuilder<TType>();
			var filters = new List<FilterDefinition<TType>>();
			if (string.IsNullOrEmpty(queryFilter.SearchTerm) == false)
			{
				filters.Add(builder.Text(queryFilter.SearchTerm, new TextSearchOptions {CaseSensitive = false}));
			}
			else if (filter is not null)
			{
				filters.Add(filter);
			}

			if (fieldFilter != null)
				filters.Add(fieldFilter);

			FilterDefinition<TType> finalFilter;
			if (filters.Count == 0)
				finalFilter = builder.Empty;
			else if (filters.Count == 1)
				finalFilter = filters[0];
			else
				finalFilter = builder.And(filters);

			IFindFluent<TType, TType> query;
			if (string.IsNullOrEmpty(queryFilter.SortBy) == false)
			{
				var sortBuilder = new SortDefinitionBuilder<TType>();
				SortDefinition<TType> sort;
				if (!queryFilter.SortOrder.StartsWith("a", true, CultureInfo.InvariantCulture))
				{
					sort = sortBuilder.Descending(queryFilter.SortBy);
				}
				else
				{
					sort = sortBuilder.Ascending(queryFilter.SortBy);
				}
				
				var findOptions = new FindOptions()
				{
					Collation = GetNormalizedCollation() // Use language-based collation for case-insensitive & normalized sorting
				};
				var cursor1 = collection.Find(finalFilter, findOptions);
				query = cursor1.Sort(sort);
			}
			else
				query = collection.Find(finalFilter, null);

			totalCount = query.CountDocumentsAsync().Result;
			if (queryFilter.CurrentPage > 0 && queryFilter.ItemsPerPage > 0)
			{
				var cursor1 = query
				                                    .Skip(queryFilter.ItemsPerPage * (queryFilter.CurrentPage - 1))
				                                    .Limit(queryFilter.ItemsPerPage);
				return cursor1.ToListAsync().Result;
			}
			else
			{
				return query.ToListAsync().Result;
			}
	    }

		/// <summary>
		/// <para>Renames the old field name to a new field name for a particular collection.</para>
		/// </summary>
		/// <param name="oldFieldName">The current field name.</param>
		/// <param name="newFieldName">The new field name.</param>
		internal void InternalRename<TType>(string oldFieldName, string newFieldName)
		{
			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(GetCollectionName(type));

			var filter = Builders<TType>.Filter.Exists(oldFieldName);

			var update = Builders<TType>.Update.Rename(oldFieldName, newFieldName);

			var result = collection.UpdateMany(filter, update);

			Console.WriteLine($"Matched {result.MatchedCount} document(s), Modified {result.ModifiedCount} document(s).");
		}

		/// <summary>
		/// <para>Retrieves an entity by field.</para>
		/// </summary>
		/// <typeparam name="TType"></typeparam>
		/// <param name="filter">Mongo field definification.</param>
		/// <returns></returns>
		internal TType InternalGetByField<TType>(FilterDefinition<TType> filter)
		{
			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(GetCollectionName(type));
			var collectionFilter = filter ?? Builders<TType>.Filter.Empty;
			return collection.Find(collectionFilter).FirstOrDefaultAsync().Result;
		}

		/// <summary>
		/// <para>Performs a save update.</para>
		/// </summary>
		/// <typeparam name="TType"></typeparam>
		/// <param name="entity">The entity to save.</param>
		/// <param name="userId">Id.</param>
		/// <returns></returns>
		internal TType InternalSave<TType>(TType entity, string userId = null) where TType : MongoEntity
		{
			var now      = DateTime.UtcNow;
			var userName = "ProfileUnity-Internal";
			if (userId != null) userName = IsValidUserId(userId);

			ProuEntity found = null;

			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(GetCollectionName(type));

			var adding = entity.Id == null || !entity.Id.IsValidObjectId();
			if (adding)
			{
				entity.Id = ObjectId.GenerateNewId(now).ToString();
			}

			var prouEntity = entity as ProuEntity;

			Action func = null;
			if (prouEntity != null)
			{
				var dbEntity = IsValidProuEntityType<TType>(entity);
				prouEntity.LastModifiedBy = userName;
				if (adding)
					func = () => OnAdd?.Invoke(this, new DatabaseAddArgs<ProuEntity>(prouEntity, userName));
				else
				{
					found = InternalGetById<TType>(dbEntity.Id) as ProuEntity;
					func  = () => OnUpdate?.Invoke(this, new DatabaseUpdateArgs<ProuEntity>(prouEntity, found, userName));
				}

				prouEntity.CreatedBy = found?.CreatedBy ?? prouEntity.LastModifiedBy;
				LogManager.Info("{0} {1} {2} ", adding ? "Adding New" : "Updating", entity.GetType().Name, entity);
				dbEntity.DateLastModified = now;
			}

			var filter   = Builders<TType>.Filter.Eq(x => x.Id, entity.Id);
			var options  = new ReplaceOptions {IsUpsert = true};
			var acknowledged = collection.ReplaceOneAsync(filter, entity, options).Result.IsAcknowledged;
			LogManager.Debug("Save {0}: {1} ", acknowledged ? "acknowledged" : "failed", entity);
			if (!acknowledged)
			{
				return entity;
			}

			func?.Invoke();
			return entity;
		}




		/// <summary>
		/// <para>Does a keyword/regex search through a datastore.</para>
		/// </summary>
		/// <param name="totalCount">Total number of records.</param>
		/// <param name="queryFilter">Keyword/regex search values.</param>
		/// <param name="fieldSearch">Retrieves records only that are match field search.</param>
		/// <returns>Data collection.</returns>
		internal IList<TType> InternalSearch<TType>(out long totalCount, IQueryFilter queryFilter = null, IList<IMongoFieldSearch> fieldSearch = null)
		{
			totalCount = 0;
			IsValidMongoEntityType<TType>();
			var builder    = new StringBuilder();
			var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);

			// There are no search fields for this type so return empty
			var fields = typeof(TType).GetSearchFields("");

			// queryFilter cannot be null because SearchTerm needs to be checked for a valid value
			if (queryFilter == null || queryFilter.SearchTerm.IsEmpty() || fields.Length < 1) return new List<TType>();

			var fieldCounter = 0;
			foreach (var field in fields)
			{
				var prop = typeof(TType).GetProperty(field);
				if (prop != null && prop.PropertyType.IsEnum)
				{
					var enumValues = Enum.GetValues(prop.PropertyType).Cast<Enum>()
					                   .Where(ev => ev.GetName().IndexOf(queryFilter.SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0 ||
					                                ev.ToString().IndexOf(queryFilter.SearchTerm, StringComparison.OrdinalIgnoreCase) >= 0)
					                   .Select(ev => Convert.ToInt32(ev)).Distinct().ToList();
					if (enumValues.Count > 0)
					{
						if (builder.Length > 0)
							builder.Append(",");
						var filterString = string.Join(",", enumValues);
						builder.Append("{{'{0}':{{$in:[{1}]}}}}".F(field, filterString));
						fieldCounter++;
					}
				}
				else
				{
					if (builder.Length > 0)
						builder.Append(",");
					builder.Append("{{'{0}':/.*{1}.*/i}}".F(field, Regex.Escape(queryFilter.SearchTerm).Replace("/", "\\/")));
					fieldCounter++;
				}
			}

			if (fieldCounter == 0) return new List<TType>();

			var query = (fieldCounter > 1 ? "{{$or:[{0}]}}".F(builder) : builder.ToString());

			if (fieldSearch != null)
			{
				var fieldFilter = GetFieldSearchFilter(fieldSearch);
				var otherFilter = fieldFilter.ToJson();

				query = "{{$and:[{0},{1}]}}".F(otherFilter, query);
			}

			FilterDefinition<TType> searchFilter = new JsonFilterDefinition<TType>(query);

			IFindFluent<TType, TType> findFluent;
			if (string.IsNullOrEmpty(queryFilter.SortBy) == false)
			{
				var sortBuilder = new SortDefinitionBuilder<TType>();
				SortDefinition<TType> sort;
				if (!queryFilter.SortOrder.StartsWith("a", true, CultureInfo.InvariantCulture))
				{
					sort = sortBuilder.Descending(queryFilter.SortBy);
				}
				else
				{
					sort = sortBuilder.Ascending(queryFilter.SortBy);
				}
				
				var findOptions = new FindOptions()
				{
					Collation = GetNormalizedCollation() // Use language-based collation for case-insensitive & normalized sorting
				};
				var cursor1 = collection.Find(searchFilter, findOptions);
				findFluent = cursor1.Sort(sort);
			}
			else
				findFluent = collection.Find(searchFilter);

			totalCount = findFluent.CountDocumentsAsync().Result;
			if (queryFilter.CurrentPage > 0 && queryFilter.ItemsPerPage > 0)
			{
				var cursor1 = findFluent.Skip(queryFilter.ItemsPerPage * (queryFilter.CurrentPage - 1))
				                                   .Limit(queryFilter.ItemsPerPage);
				return cursor1.ToListAsync().Result;
			}
			else
			{
				return findFluent.ToListAsync().Result;
			}
		}

		#region Private Methods

		private MongoClient GetOrCreateMongoClient(MongoClientSettings settings)
		{
			// Reuse existing client if settings haven't changed
			if (_mongoClient == null || !AreSettingsEqual(settings, _currentClientSettings))
			{
				lock (_clientLock)
				{
					// Double-check pattern to avoid race conditions
					if (_mongoClient == null || !AreSettingsEqual(settings, _currentClientSettings))
					{
						// Dispose old client
						_mongoClient?.Dispose();
						
						// Create new client with updated settings
						LogManager.Info($"Creating MongoClient with ConnectTimeout: {settings.ConnectTimeout.TotalSeconds}s, ServerSelectionTimeout: {settings.ServerSelectionTimeout.TotalSeconds}s");
						LogManager.Info($"MongoClient servers: {string.Join(", ", settings.Servers.Select(s => $"{s.Host}:{s.Port}"))}");
						if (settings.ReplicaSetName != null)
						{
							LogManager.Info($"MongoClient replica set: {settings.ReplicaSetName}");
						}
						
						_mongoClient = new MongoClient(settings);
						_currentClientSettings = settings;
						
						LogManager.Info("Created new MongoClient instance");
						
						// Wait for replica set discovery on new client for replica sets
						if (settings.ReplicaSetName != null)
						{
							WaitForReplicaSetDiscovery(_mongoClient, settings.ReplicaSetName);
						}
					}
				}
			}
			
			return _mongoClient;
		}
		
		private void WaitForReplicaSetDiscovery(MongoClient client, string replicaSetName)
		{
			// This method waits for replica set discovery to complete before returning
			// This prevents the common startup issue: "No primary node in R2 could be determined"
			LogManager.Info($"Waiting for replica set '{replicaSetName}' discovery to complete...");
			
			for (int attempt = 1; attempt <= 10; attempt++)
			{
				try
				{
					var cluster = client.Cluster.Description;
					var clusterType = cluster.Type;
					var servers = cluster.Servers;
					
					LogManager.Debug($"Replica set discovery attempt {attempt}/10: Type={clusterType}, State={cluster.State}, Servers={servers.Count}");
					
					if (clusterType == ClusterType.ReplicaSet)
					{
						// Check if we have any connected servers
						var hasConnectedServers = servers.Any(s => s.State == ServerState.Connected);
						
						if (hasConnectedServers)
						{
							var primaryServer = servers.FirstOrDefault(s => s.State == ServerState.Connected);
							LogManager.Info($"Replica set '{replicaSetName}' discovered successfully. " +
										   $"Type={clusterType}, Connected servers: {servers.Count(s => s.State == ServerState.Connected)}, " +
										   $"Primary: {primaryServer?.EndPoint}");
							return;
						}
					}
					
					// Wait before next attempt (except on last attempt)
					if (attempt < 10)
					{
						LogManager.Debug($"Replica set not yet discovered (Type={clusterType}, Servers={servers.Count}), waiting 2000ms before retry...");
						Thread.Sleep(2000);
						
						// Additional ping attempts to help with discovery
						if (attempt % 3 == 0)
						{
							try
							{
								LogManager.Debug("Attempting to trigger server discovery by pinging admin database...");
								var adminDb = client.GetDatabase("admin");
								var pingCommand = new BsonDocument("ping", 1);
								adminDb.RunCommandAsync<BsonDocument>(pingCommand).GetAwaiter().GetResult();
							}
							catch (Exception pingEx)
							{
								LogManager.Debug($"Ping during discovery wait failed (this may be normal during startup): {pingEx.Message}");
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogManager.Warn($"Error checking replica set discovery status (attempt {attempt}/10): {ex.Message}");
					
					// If this is not the last attempt, wait and retry
					if (attempt < 10)
					{
						Thread.Sleep(2000);
					}
				}
			}
			
			// If we've exhausted all attempts, log a warning but continue
			// The driver will handle retries during normal operations
			LogManager.Warn($"Replica set discovery did not complete within 20000ms. " +
						   $"This may indicate network issues or slow server startup. " +
						   $"Normal operations will continue with automatic retry logic.");
		}
		
		// Helper method to compare MongoClientSettings
		private bool AreSettingsEqual(MongoClientSettings a, MongoClientSettings b)
		{
			if (a == null || b == null) return false;
			
			// Compare key settings that affect connections
			return a.UseTls == b.UseTls &&
				   a.Servers.SequenceEqual(b.Servers) &&
				   a.ReplicaSetName == b.ReplicaSetName &&
				   a.Credential?.Username == b.Credential?.Username &&
				   a.ReadPreference == b.ReadPreference &&
				   AreSslSettingsEqual(a.SslSettings, b.SslSettings) &&
				   a.MaxConnectionPoolSize == b.MaxConnectionPoolSize;
		}
		
		private bool AreSslSettingsEqual(SslSettings a, SslSettings b)
		{
			if (a == null && b == null) return true;
			if (a == null || b == null) return false;
			
			return a.EnabledSslProtocols == b.EnabledSslProtocols &&
				   a.CheckCertificateRevocation == b.CheckCertificateRevocation &&
				   AreClientCertificatesEqual(a.ClientCertificates, b.ClientCertificates);
		}
		
		private bool AreClientCertificatesEqual(IEnumerable<X509Certificate> a, IEnumerable<X509Certificate> b)
		{
			if (a == null && b == null) return true;
			if (a == null || b == null) return false;
			
			var certsA = a.ToList();
			var certsB = b.ToList();
			
			if (certsA.Count != certsB.Count) return false;
			
			var hashesA = certsA.Select(c => c.GetCertHashString()).OrderBy(t => t);
			var hashesB = certsB.Select(c => c.GetCertHashString()).OrderBy(t => t);
			
			return hashesA.SequenceEqual(hashesB);
		}

		private void DisposeMongoClient()
		{
			lock (_clientLock)
			{
				_mongoClient?.Dispose();
				_mongoClient = null;
				_currentClientSettings = null;
			}
		}
		
		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					DisposeMongoClient();
				}
				_disposed = true;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private MongoClientSettings GetMongoClientSettings()
		{
			var url = GetMongoUrl();
			var settings = MongoClientSettings.FromUrl(url);
			
			// Set connection pooling options that override URL settings for better performance
			ConfigureConnectionPool(settings);
			ConfigureTimeouts(settings);
			
			if (settings.UseTls)
			{
				ConfigureTlsSettings(settings);
			}
			return settings;
		}
		
		private void ConfigureConnectionPool(MongoClientSettings settings)
		{
			// These override any settings from the URL to ensure consistent performance
			// These prevent slowness when sockets are abruptly cut during reconnects
			settings.MaxConnectionPoolSize = 100;
			settings.MinConnectionPoolSize = 10;
			settings.MaxConnectionIdleTime = TimeSpan.FromMinutes(10);
			settings.MaxConnectionLifeTime = TimeSpan.FromMinutes(30);
			
			// Wait queue settings
			settings.MaxConnecting = 500;
		}
		
		private void ConfigureTimeouts(MongoClientSettings settings)
		{
			// MongoDB topology discovery can take 10-30 seconds, especially with replica sets.
			// Ensure these timeouts accommodate the discovery process with reasonable buffer.
			
			// Server selection timeout - how long to wait to select a server for an operation
			// This should be the minimum timeout to allow for replica set discovery
			settings.ServerSelectionTimeout = SERVER_SELECTION_TIMEOUT;
			
			// Connection timeout - how long to wait for a TCP connection to a server
			// This should be at least as long as server selection timeout to avoid premature connection failures
			// Only override if the connection string doesn't already specify a timeout
			if (settings.ConnectTimeout == TimeSpan.FromSeconds(30)) // Default value, likely not explicitly set
			{
				settings.ConnectTimeout = SERVER_SELECTION_TIMEOUT.Add(CONNECT_TIMEOUT_BUFFER);
			}
			
			// Socket timeout - how long to wait for socket operations (read/write) to complete
			settings.SocketTimeout = TimeSpan.FromMinutes(2);
			
			// Wait queue timeout - how long to wait for a connection from the pool
			settings.WaitQueueTimeout = TimeSpan.FromSeconds(120);
			
			// Heartbeat interval - how often to check server health (used during topology discovery)
			// More frequent heartbeats can help with faster failover detection
			settings.HeartbeatInterval = TimeSpan.FromSeconds(10);
		}

		private void ConfigureTlsSettings(MongoClientSettings clientSettings)
		{
			clientSettings.SslSettings = new SslSettings()
			{
				EnabledSslProtocols          = SslProtocols.Tls12,
				CheckCertificateRevocation   = false,
			};
			// All matching certificates are returned so driver can use trusted ones and filter untrusted ones
			var certificates = GetMongoClientCertificates();
			if (certificates != null && certificates.Any())
			{
				LogManager.Info($"DATABASE: Using {certificates.Count} certificate(s) for TLS authentication");
				foreach (var cert in certificates)
				{
					LogManager.Info($"DATABASE: Certificate thumbprint: {cert.Thumbprint}");
				}
				
				clientSettings.SslSettings.ClientCertificates = certificates;
				
				// Client certificate selection callback to ensure correct certificate is used
				clientSettings.SslSettings.ClientCertificateSelectionCallback = SelectClientCertificate;
			}

			// With tlsInsecure in the connection string the driver accepts any server certificate.
			if (!clientSettings.AllowInsecureTls)
			{
				clientSettings.SslSettings.ServerCertificateValidationCallback = ValidateServerCertificate;
			}
		}

		private List<X509Certificate2> GetMongoClientCertificates()
		{
			// Return all matching certificates so driver can filter based on trust chain
			// This allows driver to attempt connection with trusted certificates and fail gracefully with untrusted ones
			try
			{
				var certInfo = GetMongoConfigFile();
				var storeCollection = CertificateManager.GetCertificates("localmachine", "root");

				// First check Mongo.Config.CertificateSelector (priority for Mongo.Config certificates)
				if (certInfo?.Net?.Tls?.CertificateSelector != null)
				{
					var thumbprint = ExtractThumbprint(certInfo.Net.Tls.CertificateSelector);
					LogManager.Info($"Using TLS certificate selector: {thumbprint}");
					
					return storeCollection.FindAll(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
				}
				
				// Then check the SSL certificate selector
				if (certInfo?.Net?.Ssl?.CertificateSelector != null)
				{
					var thumbprint = ExtractThumbprint(certInfo.Net.Ssl.CertificateSelector);
					LogManager.Info($"Using SSL certificate selector: {thumbprint}");

					return storeCollection.FindAll(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
				}

				// Fallback: Return all ProfileUnity-Mongo certificates for driver to filter
				LogManager.Info($"Using default ProfileUnity-Mongo certificates");
				return storeCollection.FindAll(c => c.Subject.Contains("ProfileUnity-Mongo"));
			}
			catch (Exception ex)
			{
				LogManager.Error(ex, "Failed to get MongoDB client certificates");
				return new List<X509Certificate2>();
			}
		}

		private string ExtractThumbprint(string certificateSelector)
		{
			// Extract thumbprint from selector format: "thumbprint=ABC123..."
			var equalsIndex = certificateSelector.IndexOf('=');
			if (equalsIndex >= 0)
			{
				return certificateSelector.Substring(equalsIndex + 1);
			}
			return certificateSelector;
		}
		
		// Client certificate selection callback - ensures the correct certificate is sent to MongoDB server
		private X509Certificate SelectClientCertificate(object sender, string targetHost, 
			X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			// If we have local certificates provided, return the first one (they should already be filtered by thumbprint)
			if (localCertificates != null && localCertificates.Count > 0)
			{
				return localCertificates[0];
			}

			// Fallback: if no certificates provided, return null and let the driver handle it
			return null;
		}
		
		// Server certificate validation callback
		private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Check if there are SSL policy errors
			if (sslPolicyErrors == SslPolicyErrors.None)
			{
				return true;
			}

			// If SSL policy errors exist, log them and refuse the certificate
			LogManager.Warn($"Server certificate validation error: {sslPolicyErrors}");

			// An untrusted, expired or mismatched certificate is refused; the database's own
			// self-signed certificate is trusted through the machine's Root store
			return false;
		}

		private MongoUrl GetMongoUrl()
		{
			// Set default timeouts if not already specified in connection string
			var connectionString = Settings.GetConnectionString();
			var url              = new MongoUrlBuilder(connectionString);
			
			// Set sensible timeout and read preference defaults when the connection string does not specify them
			if (!connectionString.ContainsIc("connectTimeoutMS=") && !connectionString.ContainsIc("connectTimeout="))
			{
				url.ConnectTimeout = SERVER_SELECTION_TIMEOUT.Add(CONNECT_TIMEOUT_BUFFER);
			}
			if (!connectionString.ContainsIc("readPreference="))
			{
				url.ReadPreference = ReadPreference.Nearest;
			}
			
			return url.ToMongoUrl();
		}


		private void InitializePopulationByVersion(DatabaseVersion databaseVersion)
		{
			if ((databaseVersion?.Version == null) || (databaseVersion.Version < new Version(1, 0)))
			{
				LogManager.Info("Running first-time database install scripts for database: {0}".F(DatabaseName));
				PopulateNewDatabaseValues();
			}

			RunStartupScripts();
		}

		/// <summary>
		/// Get the document by its Id.
		/// </summary>
		/// <param name="id">The Id.</param>
		/// <returns>Document or NULL.</returns>
		private TType InternalGetById<TType>(string id) where TType : MongoEntity
		{
			var type       = IsValidMongoEntityType<TType>();
			var collection = Database.GetCollection<TType>(Collections[typeof(TType)]);
			return collection.Find(e => e.Id == id).FirstOrDefaultAsync().Result;
		}

		private Type IsValidMongoEntityType<TType>()
		{
			if (!typeof(TType).IsSubclassOf(typeof(MongoEntity))) throw new DatabaseTypeNotAvailableException(typeof(TType));
			return typeof(TType);
		}
		private ProuEntity IsValidProuEntityType<TType>(object entity)
		{
			IsValidMongoEntityType<TType>();
			if (!(entity is ProuEntity)) throw new DatabaseTypeNotAvailableException(entity.GetType());
			return (ProuEntity)entity;
		}

		/// <summary>
		/// <para>Helper method that raises StateChange.</para>
		/// </summary>
		private void OnDatabaseStateChange()
		{
			var handler = StateChange;
			handler?.Invoke(this, State);
		}

		/// <summary>
		/// Validates the Database version and updates the document if version is out of date.
		/// </summary>
		public void ValidateDatabaseVersion()
		{
			InitializePopulationByVersion(DatabaseVersion);
		}
		
		private bool IsSslAuthenticationFailure(Exception ex)
		{
			if (ex is Win32Exception win32Ex && win32Ex.ErrorCode == unchecked((int)0x8009030D)) // SEC_E_UNKNOWN_CREDENTIALS
			{
				return true;
			}
			
			if (ex is AuthenticationException authEx)
			{
				if (authEx.Message.Contains("Authentication failed"))
				{
					if (authEx.InnerException is Win32Exception innerWin32Ex && innerWin32Ex.ErrorCode == unchecked((int)0x8009030D))
					{
						return true;
					}
				}
			}
			
			if (ex is MongoConnectionException mongoEx)
			{
				return mongoEx.InnerException != null && IsSslAuthenticationFailure(mongoEx.InnerException);
			}
			
			if (ex is AggregateException aggEx)
			{
				return aggEx.InnerExceptions.Any(IsSslAuthenticationFailure);
			}
			
			return false;
		}
		private bool IsHmacSynchronizationError(Exception ex)
		{
			// Check for the specific error patterns
			if (ex is MongoCommandException cmdEx)
			{
				return cmdEx.Message.Contains("No keys found for HMAC", StringComparison.OrdinalIgnoreCase) ||
					   (cmdEx.Message.Contains("HMAC", StringComparison.OrdinalIgnoreCase) && 
						cmdEx.Message.Contains("valid for time", StringComparison.OrdinalIgnoreCase));
			}
			
			if (ex is MongoConnectionException connEx)
			{
				return connEx.InnerException != null && IsHmacSynchronizationError(connEx.InnerException);
			}
			
			if (ex is AggregateException aggEx)
			{
				return aggEx.InnerExceptions.Any(IsHmacSynchronizationError);
			}
			
			// Check the message itself
			return ex.Message != null && 
				   (ex.Message.Contains("No keys found for HMAC", StringComparison.OrdinalIgnoreCase) ||
					(ex.Message.Contains("HMAC", StringComparison.OrdinalIgnoreCase) && 
					 ex.Message.Contains("valid for time", StringComparison.OrdinalIgnoreCase)));
		}
		
		private void RefreshMongoConnectionWithFreshCertificates()
		{
			try
			{
				LogManager.Info("Refreshing MongoDB connection with fresh certificates");
				
				// Dispose current client to force recreation
				DisposeMongoClient();
				
				// Force certificate refresh by getting fresh settings
				var freshSettings = GetMongoClientSettings();
				var freshClient = GetOrCreateMongoClient(freshSettings);
				Database = freshClient.GetDatabase(DatabaseName);
				LogManager.Info("Successfully refreshed MongoDB connection");
			}
			catch (Exception ex)
			{
				LogManager.Error(ex, "Failed to refresh MongoDB connection");
				throw;
			}
		}
		private void ActivateWebServicesIfDown(Action action)
		{
			if (State != ManagerState.STARTED)
			{
				throw new DatabaseNotStartedException();
			}

			try
			{
				action.Invoke();
			}
			catch (AggregateException ex)
			{
				var inner = ex.Flatten();
				foreach (var exp in inner.InnerExceptions)
				{
					LogManager.Error(exp, $"An exception occurred during activation; Message: {exp.Message}");
				}

				// Check for HMAC synchronization error first (higher priority)
				if (inner.InnerExceptions.Any(IsHmacSynchronizationError))
				{
					LogManager.Info("Detected HMAC synchronization error in AggregateException, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							action.Invoke();
							return;
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				// Check for SSL authentication failure
				if (inner.InnerExceptions.Any(IsSslAuthenticationFailure))
				{
					LogManager.Info("Detected SSL authentication failure in AggregateException, attempting to refresh certificate cache");
					try
					{
						RefreshMongoConnectionWithFreshCertificates();
						action.Invoke();
						return;
					}
					catch (Exception refreshEx)
					{
						LogManager.Error(refreshEx, "Failed to refresh certificates, falling back to normal error handling");
					}
				}
				
				// Original logic for other connection issues
				if (ex.InnerException is MongoConnectionException || ex.InnerExceptions.Any(x => x is TimeoutException))
					ThreadUtility.Start(WaitForServiceToComeUp);

				throw;
			}
			catch (MongoConnectionException ex)
			{
				// HMAC sync errors can also occur without being in AggregateException, so check here too
				if (IsHmacSynchronizationError(ex))
				{
					LogManager.Info("Detected HMAC synchronization error, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							action.Invoke();
							return;
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				// Check for SSL authentication failure before anything else
				if (IsSslAuthenticationFailure(ex))
				{
					LogManager.Info("Detected SSL authentication failure, attempting to refresh certificate cache");
					try
					{
						RefreshMongoConnectionWithFreshCertificates();
						action.Invoke();
						return;
					}
					catch (Exception refreshEx)
					{
						LogManager.Error(refreshEx, "Failed to refresh certificates, falling back to normal error handling");
					}
				}
				
				ThreadUtility.Start(WaitForServiceToComeUp);
				throw;
			}
			catch (MongoCommandException ex)
			{
				// HMAC sync errors can also occur in MongoCommandException
				if (IsHmacSynchronizationError(ex))
				{
					LogManager.Info("Detected HMAC synchronization error in MongoCommandException, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							action.Invoke();
							return;
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				ThreadUtility.Start(WaitForServiceToComeUp);
				throw;
			}
		}

		private void WaitForServiceToComeUp()
		{
			var lockTaken = false;
			try
			{
				Monitor.TryEnter(_waitLock, ref lockTaken);
				if (!lockTaken)
					return;

				if (State != ManagerState.STARTED)
					return;

				Restart();
			}
			finally
			{
				if (lockTaken)
					Monitor.Exit(_waitLock);
			}
		}

		private TResult ActivateWebServicesIfDown<TResult>(Func<TResult> action)
		{
			if (State != ManagerState.STARTED)
			{
				LogManager.Debug("ActivateWebServicesIfDown: MdbManager Start");
				Start();
			}

			try
			{
				return action.Invoke();
			}
			catch (AggregateException ex)
			{
				var inner = ex.Flatten();
				foreach (var exp in inner.InnerExceptions)
				{
					LogManager.Error(exp, $"An exception occurred during activation; Message: {exp.Message}");
				}

				// Check for HMAC synchronization error first (higher priority)
				if (inner.InnerExceptions.Any(IsHmacSynchronizationError))
				{
					LogManager.Info("Detected HMAC synchronization error in AggregateException, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							return action.Invoke();
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				// Check for SSL authentication failure
				if (inner.InnerExceptions.Any(IsSslAuthenticationFailure))
				{
					LogManager.Info("Detected SSL authentication failure in AggregateException, attempting to refresh certificate cache");
					try
					{
						RefreshMongoConnectionWithFreshCertificates();
						return action.Invoke();
					}
					catch (Exception refreshEx)
					{
						LogManager.Error(refreshEx, "Failed to refresh certificates, falling back to normal error handling");
					}
				}
				
				// Restart the service if it is a connection issue.
				if (ex.InnerException is MongoConnectionException || ex.InnerExceptions.Any(x => x is TimeoutException))
					ThreadUtility.Start(WaitForServiceToComeUp);

				throw;
			}
			catch (MongoConnectionException ex)
			{
				// HMAC sync errors can also occur without being in AggregateException, so check here too
				if (IsHmacSynchronizationError(ex))
				{
					LogManager.Info("Detected HMAC synchronization error, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							return action.Invoke();
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				// Check for SSL authentication failure before anything else
				if (IsSslAuthenticationFailure(ex))
				{
					LogManager.Info("Detected SSL authentication failure, attempting to refresh certificate cache");
					try
					{
						RefreshMongoConnectionWithFreshCertificates();
						return action.Invoke();
					}
					catch (Exception refreshEx)
					{
						LogManager.Error(refreshEx, "Failed to refresh certificates, falling back to normal error handling");
					}
				}
				
				// Restart the service for connection issues
				ThreadUtility.Start(WaitForServiceToComeUp);

				throw;
			}
			catch (MongoQueryException)
			{
				// Restart the service for query issues
				ThreadUtility.Start(WaitForServiceToComeUp);
				throw;
			}
			catch (MongoCommandException ex)
			{
				// HMAC sync errors can also occur in MongoCommandException
				if (IsHmacSynchronizationError(ex))
				{
					LogManager.Info("Detected HMAC synchronization error in MongoCommandException, retrying after delay to allow encryption keys to synchronize");
					for (int i = 1; i <= 3; i++)
					{
						try
						{
							LogManager.Debug($"HMAC retry attempt {i}/3 after 2000ms delay");
							Thread.Sleep(2000);
							return action.Invoke();
						}
						catch (Exception retryEx)
						{
							if (i == 3 || !IsHmacSynchronizationError(retryEx))
							{
								LogManager.Error(retryEx, $"HMAC retry {i} failed, {(i == 3 ? "max retries reached" : "different error occurred")}");
								throw;
							}
							LogManager.Warn($"HMAC retry {i} failed with HMAC error, will retry again");
						}
					}
				}
				
				ThreadUtility.Start(WaitForServiceToComeUp);
				throw;
			}
		}

		private void CreateIndexes()
		{
			foreach (var collectionName in Collections.Values)
			{
				var collection = Database.GetCollection<BsonDocument>(collectionName);
				var items      = collection.Indexes.ListAsync().Result.ToListAsync().Result;
				if (items is not null && !items.Any())
				{
					collection.Indexes.DropAllAsync().Wait();

					var textModel = new CreateIndexModel<BsonDocument>(Builders<BsonDocument>.IndexKeys.Text("$**"));
					collection.Indexes.CreateOneAsync(textModel).Wait();
				}
			}

			CreateCustomIndexes();
		}

		private async void CreateCustomIndexes(CancellationToken cancellationToken = default)
		{
			const int maxRetries = 5;
			var attempt = 1;
			
			while (attempt <= maxRetries)
			{
				try
				{
					LogManager.Info($"--- Creating Custom Index (Attempt {attempt}/{maxRetries}) ---");

					LogManager.Info("Retrieving current indexes for 'Configuration'");
					var coll = Database.GetCollection<Configuration>("Configurations");

					LogManager.Info("Creating index on Comments field Ascending");
					var ascendingModel = new CreateIndexModel<Configuration>(Builders<Configuration>.IndexKeys.Ascending(_ => _.Comments));
					await coll.Indexes.CreateOneAsync(ascendingModel, cancellationToken: cancellationToken).ConfigureAwait(false);

					LogManager.Info("Creating index on Name field Ascending");
					var ascendingModel2 = new CreateIndexModel<Configuration>(Builders<Configuration>.IndexKeys.Ascending(_ => _.Name));
					await coll.Indexes.CreateOneAsync(ascendingModel2, cancellationToken: cancellationToken).ConfigureAwait(false);

					LogManager.Info("Creating index on Notes field Ascending");
					var ascendingModel3 = new CreateIndexModel<Configuration>(Builders<Configuration>.IndexKeys.Ascending(_ => _.Notes));
					await coll.Indexes.CreateOneAsync(ascendingModel3, cancellationToken: cancellationToken).ConfigureAwait(false);

					LogManager.Info("Successfully created all custom indexes");
					break; // Success, exit retry loop
				}
				catch (Exception ex)
				{
					var isRetryableException = IsRetryableMongoException(ex);
					
					if (attempt == maxRetries || !isRetryableException)
					{
						LogManager.Error($"An exception occurred trying to create custom indexes after {attempt} attempt(s). Message: {ex.Message}");
						LogManager.Error(ex);
						break; // Max retries reached or non-retryable exception
					}
					
					var delay = 5000 * (int)Math.Pow(2, attempt - 1);
					LogManager.Warn($"Failed to create custom indexes (attempt {attempt}/{maxRetries}). Retrying after {delay}ms. Error: {ex.Message}");
					
					try
					{
						await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
					}
					catch (OperationCanceledException)
					{
						LogManager.Info("Custom index creation cancelled");
						break;
					}
				}
				
				attempt++;
			}
		}
		
		private bool IsRetryableMongoException(Exception ex)
		{
			// Check for common transient errors that should be retried
			if (ex is TimeoutException || ex.InnerException is TimeoutException)
				return true;
			
			// Check for MongoDB connection/network errors
			if (ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
				ex.Message.Contains("selecting a server", StringComparison.OrdinalIgnoreCase) ||
				ex.Message.Contains("EndOfStreamException", StringComparison.OrdinalIgnoreCase) ||
				ex.Message.Contains("forcibly closed by the remote host", StringComparison.OrdinalIgnoreCase) ||
				ex.Message.Contains("MongoConnectionException", StringComparison.OrdinalIgnoreCase))
				return true;
			
			// Check inner exceptions recursively
			var innerEx = ex.InnerException;
			while (innerEx != null)
			{
				if (innerEx is TimeoutException ||
					innerEx.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
					innerEx.Message.Contains("selecting a server", StringComparison.OrdinalIgnoreCase) ||
					innerEx.Message.Contains("EndOfStreamException", StringComparison.OrdinalIgnoreCase) ||
					innerEx.Message.Contains("forcibly closed by the remote host", StringComparison.OrdinalIgnoreCase) ||
					innerEx.Message.Contains("MongoConnectionException", StringComparison.OrdinalIgnoreCase))
					return true;
				innerEx = innerEx.InnerException;
			}
			
			return false;
		}

		private string GetCollectionName(Type type)
		{
			if (Collections.ContainsKey(type))
				return Collections[type];

			if (type.BaseType != null)
			{
				if (Collections.ContainsKey(type.BaseType))
					return Collections[type.BaseType];
			}

			return null;
		}

		private BsonDocument GetFieldSearchFilter(IList<IMongoFieldSearch> fieldSearch)
		{
			var fieldFilter = new BsonDocument();
			foreach (var mongoField in fieldSearch)
			{
				if (mongoField is IValueFieldSearch vfs)
				{
					var searchArray = new BsonArray();
					foreach (var value in vfs.Values)
					{
						switch (value)
						{
							case "$true":
								searchArray.Add(new BsonDocument {{vfs.FieldName, BsonBoolean.True}});
								break;
							case "$false":
								searchArray.Add(new BsonDocument {{vfs.FieldName, BsonBoolean.False}});
								break;
							case "$null":
								searchArray.Add(new BsonDocument {{vfs.FieldName, BsonNull.Value}});
								break;
							default:
								searchArray.Add(new BsonDocument {{vfs.FieldName, value}});
								break;
						}
					}

					fieldFilter.AddRange(new BsonDocument {{"$or", searchArray}});
				}
				else if (mongoField is IEnumFieldSearch efs)
				{
					fieldFilter.AddRange(new BsonDocument {{efs.FieldName, new BsonDocument {{"$in", new BsonArray(efs.EnumValues)}}}});
				}
				else if (mongoField is IRegexFieldSearch rfs)
				{
					fieldFilter.AddRange(new BsonDocument
					{
						{rfs.FieldName, new BsonDocument {{"$regex", rfs.RegexPattern}, {"$options", rfs.RegexOptions ?? ""}}}
					});
				}
				else if (mongoField is IDateRangeFieldSearch drfs)
				{
					fieldFilter.AddRange(new BsonDocument
					{
						{drfs.FieldName, new BsonDocument {{"$gte", drfs.BeginDate}, {"$lt", drfs.EndDate}}}
					});
				}
			}

			return fieldFilter;
		}

		private Collation GetNormalizedCollation()
		{
			var language = "en";
			try
			{
				if (WebProuSettings != null)
				{
					var configuredLanguage = WebProuSettings.Language;
					if (!string.IsNullOrEmpty(configuredLanguage) && Supported.Languages.Contains(configuredLanguage.ToLower()))
					{
						language = configuredLanguage.ToLower();
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Debug("Could not retrieve language from settings, using default 'en': " + ex.Message);
			}

			// Case-insensitive comparison with numeric ordering
			return new Collation(language, caseLevel: false, strength: CollationStrength.Secondary, numericOrdering: true);
		}

		#endregion


		#region Nested Types

		// ReSharper disable once InconsistentNaming - needs to be lowercase to match MongoDB query
		private class MongoDbLocalHost
		{
			public string host { get; }
		}

		#endregion
		
			private static void RegisterConventions()
			{
				var conventions = new ConventionPack
				                  {
					                  new IgnoreExtraElementsConvention(true),
					                  new IgnoreIfNullConvention(true)
				                  };

				ConventionRegistry.Register("Conventions", conventions, t => true);
			}
			
		private static readonly Regex _cfgRegex = new Regex("--config\\s+(?:\"(?<cfg>[^\"]*)\"|(?<cfg>\\S+))", RegexOptions.IgnoreCase);
	}
}
