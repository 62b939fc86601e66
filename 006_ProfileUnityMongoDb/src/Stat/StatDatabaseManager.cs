/*
 * Serves a MongoDB statistics database with the fixed name ProfileUnityDotNetStats, where
 * SystemCollector documents live in the Systems collection. User checks go to the main
 * ProfileUnity database manager. New-database population and startup scripts do nothing here, and
 * MongoEntity ids are mapped to ObjectId storage during construction.
 */
using System;
using System.Collections.Generic;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Entities.Collectors;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.Database;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Services;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Mongo.Db.Exceptions;
using MongoDB.Bson.Serialization.Serializers;

namespace ProfileUnity.Mongo.Db.Stat
{
	public sealed class StatDatabaseManager : MongoDatabaseManager, IStatDatabaseManager
	{
		private readonly IProuDatabaseManager _prouDatabaseManager;

		public StatDatabaseManager(ILogManager logManager, ICommandFactory commandFactory, IDatabaseProuSettings databaseProuSettings, IProuDatabaseManager prouDatabaseManager, ICertificateManager certificateManager, IWindowsServiceManager windowsServiceManager, IWebProuSettings webProuSettings = null) 
			: base(logManager, commandFactory, databaseProuSettings, certificateManager, windowsServiceManager, webProuSettings)
		{
			_prouDatabaseManager = prouDatabaseManager;
			DatabaseName = "ProfileUnityDotNetStats";
			MapClasses();

			Collections = new Dictionary<Type, string> { { typeof(SystemCollector), "Systems" } };
		}
		/// <summary>
		/// Maps a user id to that user's name by looking it up in the main database; a null id
		/// gives null, while an unknown or disabled user raises DatabaseAccessDeniedException.
		/// </summary>
		protected override string IsValidUserId(string userId)
		{
			if (userId == null)
				return null;
			if (_prouDatabaseManager.GetById<User>(userId) is {} user)
			{
				if (user.Disabled)
					throw new DatabaseAccessDeniedException("User access denied.");
				return user.Name;
			}
			throw new DatabaseAccessDeniedException("User does not exist.");
		}
		protected override void PopulateNewDatabaseValues() { }
		protected override void RunStartupScripts() { }
		private void MapClasses()
		{
			AddMapClass<MongoEntity>(cm =>
			{
				cm.AutoMap();
				// Id strings are stored as BSON ObjectId values, so any Id written must parse as a
				// 24-hex-digit ObjectId.
				cm.GetMemberMap(c => c.Id).SetSerializer(new StringSerializer(MongoDB.Bson.BsonType.ObjectId));
			});
		}
	}
}
