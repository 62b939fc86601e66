using System.Text;
using System.Text.Json;

namespace ProfileUnity.Public.Utility
{
	// Builders for mongosh snippets that (re)create a user with the four admin roles,
	// optionally dropping a second user first.
	public static class MongoUserScript
	{
		private const string Roles = "[{role:'dbAdminAnyDatabase',db:'admin'},{role:'userAdminAnyDatabase',db:'admin'},{role:'readWriteAnyDatabase',db:'admin'},{role:'clusterAdmin',db:'admin'}]";

		public static string Replace(string username, string password, string alsoDrop = null) {
			string userLiteral = Literal(username);
			// Drops run before createUser so that the create does not fail on an existing user.
			var script = new StringBuilder(DropIfExists(userLiteral));
			if (!string.IsNullOrEmpty(alsoDrop)) {
				script.Append(DropIfExists(Literal(alsoDrop)));
			}
			return script.Append("db.createUser({user:").Append(userLiteral).Append(",pwd:").Append(Literal(password))
				.Append(",roles:").Append(Roles).Append("})").ToString();
		}

		// JSON string escaping yields a valid JS string literal.
		public static string Literal(string value) {
			// A null value becomes "". JSON escaping turns quotes and control characters into
			// escapes that JavaScript reads back unchanged.
			return JsonSerializer.Serialize(value ?? string.Empty);
		}

		private static string DropIfExists(string userLiteral) {
			// The doubled braces emit literal braces. The trailing space separates this statement
			// from the next one.
			return $"if (db.getUser({userLiteral})) {{ db.dropUser({userLiteral}) }} ";
		}
	}
}
