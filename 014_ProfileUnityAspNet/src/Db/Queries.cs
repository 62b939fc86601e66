/*
 * Holds MongoDB aggregation pipelines as arrays of JSON stage strings, applied in array order.
 * Each property is expression-bodied, so every read builds a fresh array that a caller may change
 * without affecting other callers.
 */
namespace ProfileUnity.AspNet.Db;

internal static class Queries
{
    public static class Licensing
    {
        /// <summary>
        /// Keeps non-deleted entries and collapses them to one per UserSid; with no $sort stage,
        /// "last" follows input order.
        /// </summary>
        public static string[] Users =>
         [
            "{$match:{IsDeleted:false}}",
            "{$group:{_id: '$UserSid', timestamp: { '$last': '$LastLoginDate' }, doc: { '$last': '$$ROOT' }}}",
            "{$unwind:'$doc'}"
         ];
    }
    
    public static class Inventory
    {
        /// <summary>
        /// The first group drops repeats of an app, installer and hash for the same domain, user
        /// and computer, so Installs in the second group counts distinct combinations; one user's
        /// app seen twice on one computer counts once.
        /// </summary>
        public static string[] UiaOverview => [
            @"{$unwind:'$FlexApps'}",
            @"{$group:{_id:{ApplicationName:'$FlexApps.ApplicationName',InstallerName:'$FlexApps.InstallerName',Domain:'$Domain',Username:'$Username',ComputerName:'$ComputerName',Hash:'$FlexApps.Hash'}}}",
            @"{$group:{_id:{ApplicationName:'$_id.ApplicationName',InstallerName:'$_id.InstallerName',Hash:'$_id.Hash'}, Installs:{$sum:1}}}",
            @"{$project:{_id:0,ApplicationName:'$_id.ApplicationName',InstallerName:'$_id.InstallerName',Hash:'$_id.Hash',Installs:'$Installs'}}"
        ];

        /// <summary>
        /// Counts how often each FlexAppPackageId appears across all FlexAppDias package lists.
        /// </summary>
        public static string[] DiaOverview => [
            @"{$unwind:'$FlexAppDias'}",
            @"{$project:{_id:'$_id', FlexAppPackages:'$FlexAppDias.FlexAppPackages'}}",
            @"{$unwind:'$FlexAppPackages'}",
            @"{$project:{_id:0, FlexAppPackageId:'$FlexAppPackages.FlexAppPackageId'}}",
            @"{$group:{_id:{FlexAppPackageId:'$FlexAppPackageId'}, UseCount:{$sum:1}}}",
            "{$project:{_id:0, FlexAppPackageId:'$_id.FlexAppPackageId', UseCount:'$UseCount'}}"
        ];

        public static string[] RedirectionOverview => [
            "{$unwind:'$Redirections'}",
            "{$project:{_id:0,Timestamp:'$Timestamp',ComputerName:'$ComputerName',Domain:'$Domain',Username:'$Username',ShellFolder:'$Redirections.ShellFolder',CurrentLocation:'$Redirections.CurrentLocation',TargetLocation:'$Redirections.TargetLocation',State:'$Redirections.State'}}"
        ];

        /// <summary>
        /// Collects distinct users and devices per ThinApp and hash, then counts each set by
        /// unwinding and regrouping; for example, 3 users on 2 devices yields Users 3 and Devices
        /// 2.
        /// </summary>
        public static string[] ThinAppOverview => [
            "{$unwind:'$ThinApps'}",
            "{$group:{_id:{ThinApp:'$ThinApps.ThinApp',Hash:'$ThinApps.Hash',ComputerName:'$ComputerName',Username:'$Username'}}}",
            "{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash'},Users:{$addToSet:'$_id.Username'},Devices:{$addToSet:'$_id.ComputerName'}}}",
            "{$unwind:'$Users'}",
            "{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Devices:'$Devices'}, Users:{$sum:1}}}",
            "{$unwind:'$_id.Devices'}",
            "{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Users:'$Users'}, Devices:{$sum:1}}}",
            "{$project:{_id:0,ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Users:'$_id.Users',Devices:'$Devices'}}"
        ];
    }
}
