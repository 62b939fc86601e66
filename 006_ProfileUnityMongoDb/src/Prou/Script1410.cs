/*
 * Version 14.10 step on the "global-settings" record: the JSON is parsed with JObject and the
 * ActiveDirectory SizeLimit is checked. The whole JSON is re-serialized and saved only when that
 * value changes.
 */
using Newtonsoft.Json.Linq;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Enums;
using System;

namespace ProfileUnity.Mongo.Db.Prou
{
    // Replaces a zero or negative Active Directory SizeLimit in the global settings with 999

    internal class Script1410 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            var globalSettingsFilter = MongoDB.Driver.Builders<KeyValue>.Filter.Eq(kv => kv.Key,
                "global-settings");
            var keyVal =
                mongoDatabaseManager.InternalGetByField<KeyValue>(globalSettingsFilter);

            if (keyVal != null)
            {
                // Parsing sits outside the try, so malformed JSON throws out of Run, while errors
                // inside the try are swallowed.
                JObject jobj = JObject.Parse(keyVal.Value);
                try
                {
                    // A missing section or key, or a non-integer value, makes TryParse fail and
                    // nothing is written; for example 0 or -5 becomes 999, while 500 is kept.
                    if ((int.TryParse(jobj["ActiveDirectory"]?["SizeLimit"]?.ToString(), out var sizeLimit)) && sizeLimit <= 0)
                    {
                        sizeLimit = 999;
                        jobj["ActiveDirectory"]["SizeLimit"] = sizeLimit;
                        keyVal.Value = jobj.ToString();
                        mongoDatabaseManager.InternalSave(keyVal);
                    }
                }
                catch (Exception) { }
            }

            return Version;
        }

        public override Version Version
        {
            get { return new Version(14, 10); }
        }
    }
}
