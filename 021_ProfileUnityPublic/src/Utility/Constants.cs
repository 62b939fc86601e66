using System.Linq;
using System.Reflection;
using ProfileUnity.Public.Attributes;
// ReSharper disable FieldNamesShouldNotContainUnderscores
#pragma warning disable IDE1006 // Naming Styles

namespace ProfileUnity.Public.Utility;

public static class Constants
{
	/// <summary>
	/// Contains all Mongo formatted values
	/// </summary>
	public static class MongoValueTypes
	{
		/// <summary>
		/// Sentinel strings for literal false, null and true values stored in Mongo.
		/// </summary>
		public const string FALSE = "$false";
		public const string NULL = "$null";
		public const string TRUE = "$true";
	}

	/// <summary>
	/// Constants related to the Registry Keys stored inside of the MongoDB
	/// </summary>
	public static class Keys
	{
		/// <summary>
		/// Name of the Global Registry Key
		/// </summary>
		[ReservedKey]
		public const string GLOBAL_SETTINGS = "global-settings";

		/// <summary>
		/// Name of the Local Registry Key
		/// </summary>
		[ReservedKey]
		public const string LOCAL_SETTINGS = "local-settings";
		/// <summary>
		/// These keys are not marked ReservedKey, so they are left out of ReservedKeys.
		/// </summary>
		public const string PROXY_SETTINGS = "proxy-settings";
		public const string SAML_SETTINGS = "saml-settings";
		public const string AZURE_AD_SETTINGS = "azure-ad-settings";

		/// <summary>
		/// All Reserved Keys are collected on first request and cached for subsequent requests
		/// </summary>
		private static string[] _cachedReservedKeys;

		/// <summary>
		/// Gets all Reserved Keys such as GLOBAL_SETTINGS and LOCAL_SETTINGS
		/// </summary>
		public static string[] ReservedKeys
		{
			get
			{
				// The field is read once into a local, so a concurrent reset cannot return null.
				// Two threads racing here only repeat the same reflection.
				var reservedKeys = _cachedReservedKeys;
				if (reservedKeys == null)
				{
					// Collects the value of every public static string field marked ReservedKey.
					// New reserved keys only need the attribute added.
					reservedKeys = typeof(Keys)
						.GetFields(BindingFlags.Public | BindingFlags.Static)
						.Where(f => f.FieldType == typeof(string) && f.GetCustomAttributes<ReservedKeyAttribute>().Any())
						.Select(f => (string)f.GetValue(null))
						.ToArray();

					_cachedReservedKeys = reservedKeys;
				}

				return reservedKeys;
			}
		}
	}

	/// <summary>
	/// Default timeouts in seconds: 10 for the database and 60 for the message queue.
	/// </summary>
	public const int DEFAULT_DB_TIMEOUT_IN_S = 10;
	public const int DEFAULT_MQ_TIMEOUT_IN_S = 60;

	public const string BASE_BACKUP_DIR       = "backups\\";
	public const string BASE_RESTORE_DIR      = "restores\\";
	public const string INTERNAL_SYSTEM       = "ProfileUnity-Internal";
	public const string LICENSE_FILENAME      = "profileunity.lic";
	/// <summary>
	/// Format patterns for derived names. Example: NAME_COPY_FORMAT with "Cfg" and " 2" gives "Cfg
	/// - Copy 2".
	/// </summary>
	public const string NAME_COPY_FORMAT      = "{0} - Copy{1}";
	public const string NAME_DEFAULT_FORMAT   = "{0} - {1}";
	public const string NAME_IMPORT_FORMAT    = "{0} - Imported{1}";
	public const string NAME_RESTORE_FORMAT   = "{0} - Restored - {1}{2}";

	/// <summary>
	/// Name of the ProfileUnity Admin Console Web Service Certificate
	/// </summary>
	public const string SELF_GEN_CERTIFICATE_NAME = "ProfileUnity Self-Generated Webservice Certificate";

	/// <summary>
	/// Name of the ProfileUnity Mongo Service Certificate
	/// </summary>
	public const string SELF_GEN_MONGO_CERTIFICATE_NAME = "ProfileUnity Self-Generated Mongo Certificate";

	/// <summary>
	/// Name of the Licensing Mongo Certificate
	/// </summary>
	public const string SELF_GEN_LICENSING_CERTIFICATE_NAME = "ProfileUnity Self-Generated Licensing Certificate";
	public const string PROU_LICENSE_SERVICE_NAME = "ProfileUnity.LicenseServer";
}
