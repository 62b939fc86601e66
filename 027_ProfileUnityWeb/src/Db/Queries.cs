/*
 * Holds MongoDB aggregation pipelines as arrays of shell-style stage strings, grouped by area.
 * Each property builds a new array on every read, so callers may modify theirs.
 */
using MongoDB.Bson;

namespace ProfileUnity.Web.Db
{
	internal static class Queries
	{
		public static class Licensing
		{
			/// <summary>
			/// Returns one result per UserSid among non-deleted records; $last keeps whichever
			/// document arrives last, because no $sort stage fixes the order.
			/// </summary>
			public static string[] Users => new[]
			{
				"{$match:{IsDeleted:false}}",
				"{$group:{_id: '$UserSid', timestamp: { '$last': '$LastLoginDate' }, doc: { '$last': '$$ROOT' }}}",
				"{$unwind:'$doc'}",
			};
		}

		public static class Inventory
		{
			
			/// <summary>
			/// The first $group keeps one row per app, installer, hash, domain, user and computer,
			/// and the second counts those rows as Installs, so two users on one computer give 2.
			/// </summary>
			public static string[] UiaOverview => new[]
			{
				"{$unwind:'$FlexApps'}",
				"{$group:{_id:{ApplicationName:'$FlexApps.ApplicationName',InstallerName:'$FlexApps.InstallerName',Domain:'$Domain',Username:'$Username',ComputerName:'$ComputerName',Hash:'$FlexApps.Hash'}}}",
				"{$group:{_id:{ApplicationName:'$_id.ApplicationName',InstallerName:'$_id.InstallerName',Hash:'$_id.Hash'}, Installs:{$sum:1}}}",
				"{$project:{_id:0,ApplicationName:'$_id.ApplicationName',InstallerName:'$_id.InstallerName',Hash:'$_id.Hash',Installs:'$Installs'}}",
			};

			/// <summary>
			/// Counts each package reference without removing duplicates, so one record that lists
			/// package P in two DIA entries yields UseCount 2.
			/// </summary>
			public static string[] DiaOverview => new[]
			{
				"{$unwind:'$FlexAppDias'}",
				"{$project:{_id:'$_id', FlexAppPackages:'$FlexAppDias.FlexAppPackages'}}",
				"{$unwind:'$FlexAppPackages'}",
				"{$project:{_id:0, FlexAppPackageId:'$FlexAppPackages.FlexAppPackageId'}}",
				"{$group:{_id:{FlexAppPackageId:'$FlexAppPackageId'}, UseCount:{$sum:1}}}",
				"{$project:{_id:0, FlexAppPackageId:'$_id.FlexAppPackageId', UseCount:'$UseCount'}}",
			};

			public static string[] RedirectionOverview => new[]
			{
				"{$unwind:'$Redirections'}",
				"{$project:{_id:0,Timestamp:'$Timestamp',ComputerName:'$ComputerName',Domain:'$Domain',Username:'$Username',ShellFolder:'$Redirections.ShellFolder',CurrentLocation:'$Redirections.CurrentLocation',TargetLocation:'$Redirections.TargetLocation',State:'$Redirections.State'}}",
			};

			/// <summary>
			/// Collects sets of users and devices per ThinApp and hash, then unwinds and counts
			/// each set in turn: u1 on d1 and d2 plus u2 on d1 gives Users 2 and Devices 2.
			/// </summary>
			public static string[] ThinAppOverview => new[]
			{
				"{$unwind:'$ThinApps'}", 
				"{$group:{_id:{ThinApp:'$ThinApps.ThinApp',Hash:'$ThinApps.Hash',ComputerName:'$ComputerName',Username:'$Username'}}}",
				"{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash'},Users:{$addToSet:'$_id.Username'},Devices:{$addToSet:'$_id.ComputerName'}}}", 
				"{$unwind:'$Users'}", 
				"{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Devices:'$Devices'}, Users:{$sum:1}}}", 
				"{$unwind:'$_id.Devices'}", 
				"{$group:{_id:{ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Users:'$Users'}, Devices:{$sum:1}}}", 
				"{$project:{_id:0,ThinApp:'$_id.ThinApp',Hash:'$_id.Hash',Users:'$_id.Users',Devices:'$Devices'}}", 
			};

		}
	}
}
