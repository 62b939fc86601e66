using MongoDB.Bson;
using MongoDB.Driver;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Mongo.Db.Prou
{
    /// <summary>
    /// Upgrade script for MongoDB data model version 15.1 (v6.9.1 FP1)
    ///
    /// This script is <b>industrial-grade</b>, meaning it can be run again and again, because it only runs on the subset
    /// of DB values that need to be updated (configurations that still use a plain string type for the "Revisions" field).
    /// It is exposed as a static method for easier testing.
    /// </summary>
    internal class Script1510 : MongoDbUpgradeScript
    {
        /// <summary>
        /// Data model 15.1: gzip each stored configuration revision in place.
        /// </summary>
        public override Version Version => new Version(15, 1);

        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            var configContainer = mongoDatabaseManager.Database.GetCollection<BsonDocument>("Configurations");
            // Matches only documents that have the field; the shape check happens per document.
            var filter = Builders<BsonDocument>.Filter.Exists("Revisions", true);
            // Documents are streamed in batches rather than loaded all at once.
            var docCursor = configContainer.Find(filter).ToCursor();
            while (docCursor.MoveNext())
            {
                foreach (var doc in docCursor.Current)
                {
                    if (CompressRevisionsInDocument(doc))
                    {
                        // perform update
                        filter = Builders<BsonDocument>.Filter.Eq("_id", doc["_id"]);
                        // Only the "Revisions" field is rewritten, leaving the rest of the
                        // document untouched.
                        var updatedDoc = Builders<BsonDocument>.Update.Set("Revisions", doc["Revisions"]);
                        configContainer.UpdateOne(filter, updatedDoc);
                    }
                }
            }
            return Version;
        }

        /// <summary>
        /// Compress (if not already compressed) all the configuration revisions in the supplied document (config). Returns
        /// true if any were compressed, false otherwise.
        /// </summary>
        internal static bool CompressRevisionsInDocument(BsonDocument doc)
        {
            // no revisions? no compress
            if (!doc.Contains("Revisions")) return false;

            // An array means the old shape; any other type counts as already migrated.
            var revisions = doc["Revisions"];
            // if revisions is already an object type (BsonDocument or whatever), it was already updated, so return false
            if (revisions.BsonType != BsonType.Array) return false;

            var revisionsArray = revisions.AsBsonArray;
            bool compressedAny = false;
            foreach (var el in revisionsArray)
            {
                // each el should be a BsonDocument that has 4 keys: 'Id', 'Description', 'ConfigurationJson', 'DateCreated'
                if (el.BsonType != BsonType.Document) continue;
                var revision = el.AsBsonDocument;
                if (!revision.Contains("ConfigurationJson")) continue;
                var configJson = revision["ConfigurationJson"];
                if (configJson.BsonType != BsonType.String) continue;
                // must match logic in Configuration.SetConfigurationJson and Revision object in Configuration.cs of the
                // ProfileUnity.Public package, except this doesn't impose a maximum length to the resulting zipped string
                var unzipped = configJson.AsString;
                // The "gz:" prefix marks an already-compressed value, which makes re-running a
                // no-op for it.
                if (unzipped.IsEmpty() || unzipped.StartsWith("gz:")) continue;
                try
                {
                    var zipped = StringExtensions.GzipForStorage(unzipped);
                    // An unchanged result means compression did not apply, so nothing is marked as
                    // modified.
                    if (zipped != unzipped)
                    {
                        revision["ConfigurationJson"] = zipped;
                        compressedAny = true;
                    }
                }
                catch { }
            }
            return compressedAny;
        }
    }
}
