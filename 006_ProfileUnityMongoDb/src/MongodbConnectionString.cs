using System.Text.RegularExpressions;

using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Mongo.Db
{
	public class MongodbConnectionString
	{
		private static readonly Regex _mongodbCsParse = new Regex(@"mongodb://((?<username>.*):(?<password>.*)@){0,1}(?<host>[\w.\-_~]*):{0,1}(?<port>\d*)/{0,1}(?<database>\w*)");

		public string Username { get; set; }

		public string Password { get; set; }

		public string Host { get; set; }

		public int Port { get; set; }

		public string Database { get; set; }

		public MongodbConnectionString(string connectionString)
		{
			Match match = _mongodbCsParse.Match(connectionString);

			if (!match.Success)
			{
				throw new System.FormatException("Mongodb connection string is not in proper format.");
			}

			// Credentials are URL-decoded because reserved characters in them must be
			// percent-encoded in the URI; an absent group yields an empty string.
			Username = System.Uri.UnescapeDataString(match.Groups["username"].Value);
			Password = System.Uri.UnescapeDataString(match.Groups["password"].Value);
			Host = match.Groups["host"].Value;
			// An empty or missing port falls back to 27017, the MongoDB default.
			Port = match.Groups["port"].Success && match.Groups["port"].Value.IsNotEmpty() ? int.Parse(match.Groups["port"].Value) : 27017;
			Database = match.Groups["database"].Value;
		}
	}
}
