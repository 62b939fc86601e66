using System;
using System.Text.RegularExpressions;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
    public class MongodbConnectionString
    {
        public MongodbConnectionString(string connectionString)
        {
            var match = _mongodbCsParse.Match(connectionString);
            if (!match.Success)
            {
                throw new FormatException("Mongodb connection string is not in proper format.");
            }

            Username = Uri.UnescapeDataString(match.Groups["username"].Value);
            Password = Uri.UnescapeDataString(match.Groups["password"].Value);
            Host = match.Groups["host"].Value;
            // An omitted port falls back to 27017, while a digit run too large for an int makes
            // Int32.Parse throw OverflowException.
            Port = match.Groups["port"].Success && match.Groups["port"].Value.IsNotEmpty() ? Int32.Parse(match.Groups["port"].Value) : 27017;
            Database = match.Groups["database"].Value;
        }

        private static readonly Regex _mongodbCsParse = new Regex(@"mongodb://((?<username>.*):(?<password>.*)@){0,1}(?<host>[\w.\-_~]*):{0,1}(?<port>\d*)/{0,1}(?<database>\w*)");

        public string Username { get; set; }
        public string Password { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string Database { get; set; }
    }
}
