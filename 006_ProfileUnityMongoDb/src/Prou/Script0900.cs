using ProfileUnity.Public.Entities;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace ProfileUnity.Mongo.Db.Prou
{
    // In the newly released Patch 9.0 we fixed a CPM error that caused it to produce
    // "License Limit Exceeded!" error for the 10,001-th licensed user and upwards
    //
    // The fix introduced a side-effect that caused CPM iterate all the users currently on the CPM license users list
    // (including those the admin deleted manually, marked with IsDeleted = true), to check if the license id of the user
    // upon login is on the CPM license users list.
    //
    // If the license id of the user is not on the list, it retrieves the user's license id from AD and add him to the CPM license users list.
    //
    // For the environments that manually deleted a lot of users from the existing CPM license users list, the reactivated
    // users will be treated as new users and added to the list. This will cause the list to get longer and longer.

    // This upgrade script fixes it by marked all the deleted CPMU license users as not deleated. This will ensure the license
    // users list become smaller again.
    // And also remove all the duplicating LicenseUser entries leaving only one SID for each, to make sure the
    // license count is accurate
    //
    internal class Script0900 : MongoDbUpgradeScript
    {
        [Serializable]
        public class LicenseUserProxy2
        {
            public string Id { get; set; }
            public ExpandoObject doc { get; set; }
            public DateTime timestamp { get; set; }
        }

        /// <summary>
        /// Restores every license user first and then removes duplicate SIDs, so the duplicate
        /// check sees all records, including those that were marked deleted.
        /// </summary>
        public override Version Run(MongoDatabaseManager mongoDatabaseManager)
        {
            long totalCount;
            var licenseUsers =
                mongoDatabaseManager.InternalGetAll<LicenseUser>(out totalCount);
            // An empty collection needs no work; the count test and the list test both return
            // early when nothing was read.
            if (totalCount == 0)
                return Version;
            if (licenseUsers != null && licenseUsers.Count == 0)
                return Version;
            foreach (var licenseUser in licenseUsers)
            {
                // Every record is restored, including ones an admin deleted, so the stored list
                // can be compared against sign-ins again.
                licenseUser.IsDeleted = false;
            }
            mongoDatabaseManager.BulkUpdate(licenseUsers);


            // Also remove all the duplicating LicenseUser entries leaving only one SID for each, to make sure the
            // license count is accurate
            //
            string[] stringArray = new string[]
            {
                "{$group:{_id: '$UserSid', doc: { $addToSet: '$_id'  }, count: { $sum: 1 }}}",
                "{$match:{count: { $gt: 1.0 }}}"
            };

            // Groups the license users by UserSid, collecting their ids into "doc" and keeping
            // only groups of two or more. For example, three records sharing one SID give a group
            // whose "doc" holds three ids.
            var dynamicsList = mongoDatabaseManager.InternalAggregateQuery<LicenseUser, ExpandoObject>(stringArray);
            List<string> stringIdList = new List<string>();
            foreach (dynamic group in dynamicsList)
            {
                IDictionary<string, object> dictionary = (IDictionary<string, object>)group;
                // We only match against matching SIDs
                dictionary.TryGetValue("doc", out object listObj);

                // The first id in each group is kept and the rest are queued for deletion, so
                // three copies of a SID leave one. $addToSet gives no order, so which copy
                // survives is not fixed.
                foreach (object duplicateId in ((IList<object>)listObj).Skip<object>(1))
                {
                    // Skipping the first one so we leave one copy of the SID for billing
                    stringIdList.Add(duplicateId.ToString());
                }
            }
            // The bulk delete runs only when at least one duplicate was found.
            if (stringIdList.Any<string>() == true)
            {
                mongoDatabaseManager.BulkDeleteAsync<LicenseUser>(
                    stringIdList);
            }
            return Version;
        }

        public override Version Version
        {
            get { return new Version(9, 0); }
        }
    }
}
