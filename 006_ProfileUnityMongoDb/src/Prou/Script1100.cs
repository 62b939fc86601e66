/*
 * Version 11.0 upgrade that makes sure every non-empty property value of each stored cloud
 * credential is AES-encrypted. A value that decrypts without throwing counts as already encrypted;
 * a value that throws is replaced by its encrypted form. All credentials are then written back in
 * one bulk update.
 */
using ProfileUnity.Public.Entities;
using GARRETEC.Public.Extensions;
using System;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    internal class Script1100 : MongoDbUpgradeScript
    {
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            long totalCount;
            var items = mongoDatabaseManager.InternalGetAll<CloudCredential>(out totalCount);
            if (totalCount == 0)
                return Version;
            if (items != null && items.Count == 0)
                return Version;
            foreach (var item in items)
            {
                // The keys are copied into a list before the loop assigns values, so the loop does
                // not enumerate the dictionary's own key collection while writing to it.
                foreach (var key in item.Properties.Keys.ToList())
                {
                    // Null or empty values are skipped and stay as they are.
                    if (!string.IsNullOrEmpty(item.Properties[key]))
                    {
                        try
                        {
                            // If the value decrypts it is already encrypted and is left alone;
                            // if decrypting throws, the plain value gets encrypted.
                            item.Properties[key].AesDecrypt();
                        }
                        catch (Exception) { item.Properties[key] = item.Properties[key].AesEncrypt(); }
                    }
                }
            }
            // Every credential is written back, including those whose values did not change.
            mongoDatabaseManager.BulkUpdate(items);
            return Version;
        }

        public override Version Version
        {
            get { return new Version(11, 0); }
        }
    }
}
