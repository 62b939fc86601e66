/*
 * Checks Local settings JSON against a fixed allow-list and can produce two texts from it.
 * ValidateAndSanitize builds a new object that holds only the MessageQueuing and Web sections and
 * their known string fields. It throws ArgumentException on any top-level key starting with '$',
 * on a section that is not an object, and on over-long or malformed values. NormalizeForHmac
 * instead reorders the keys of every object by ordinal comparison, so equal content gives
 * identical text. TryValidateAndSanitize wraps ValidateAndSanitize and turns any exception into a
 * false result plus its message. NormalizeForHmac applies no allow-list and no size limit.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ProfileUnity.Public.Utility
{
	/// <summary>
	/// Validates and sanitizes Local settings JSON to prevent unsafe polymorphic deserialization
	/// (e.g. Newtonsoft.Json TypeNameHandling gadgets) and hostile payloads.
	/// </summary>
	public static class LocalSettingsValidator
	{
		/// <summary>Maximum allowed length of the incoming Local settings JSON payload.</summary>
		public const int MaxPayloadBytes = 65536;

		/// <summary>Maximum allowed length for MessageQueuing.MachineName.</summary>
		private const int MaxMachineNameLength = 255;

		/// <summary>Maximum allowed length for MessageQueuing.ConnectionString.</summary>
		private const int MaxConnectionStringLength = 2048;

		/// <summary>Certificate hash length (SHA-1 hex string length).</summary>
		private const int MaxCertificateHashLength = 40;

		/// <summary>
		/// Deterministic JSON text for HMAC computation. We sort JSON objects by key at every
		/// nesting level before serializing so that the HMAC signature is independent of how
		/// the properties happen to be ordered in the incoming content.
		/// </summary>
		public static string NormalizeForHmac(string localSettingsJson)
		{
			// Null, empty and whitespace-only input all normalize to an empty object, whereas
			// ValidateAndSanitize throws on null and fails to parse whitespace.
			if (string.IsNullOrWhiteSpace(localSettingsJson)) {
				return "{}";
			}

			JObject jObj;
			try {
				// JObject.Parse rejects a top-level array or scalar as well as malformed text, so
				// all of them become the same ArgumentException, with the parse error kept as the
				// inner exception.
				jObj = JObject.Parse(localSettingsJson);
			} catch (Exception ex) {
				throw new ArgumentException("Local settings must be valid JSON object.", nameof(localSettingsJson), ex);
			}

			// JToken.ToString writes indented JSON, so the resulting text depends on that
			// formatting as well as on key order.
			return SortObjectKeys(jObj).ToString();
		}

		/// <summary>
		/// Rebuilds containers recursively: objects get their properties reinserted in ordinal name
		/// order, arrays keep their element order, and leaf values come back unchanged. For example
		/// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}, and ordinal order puts "B"
		/// before "a".
		/// </summary>
		private static JToken SortObjectKeys(JToken token)
		{
			if (token == null) {
				return null;
			}

			switch (token.Type) {
				case JTokenType.Object: {
					var obj = (JObject)token;
					var sorted = new JObject();
					foreach (var prop in obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)) {
						sorted[prop.Name] = SortObjectKeys(prop.Value);
					}
					return sorted;
				}
				case JTokenType.Array: {
					var arr = (JArray)token;
					var sorted = new JArray();
					foreach (var item in arr) {
						sorted.Add(SortObjectKeys(item));
					}
					return sorted;
				}
				default:
					return token;
			}
		}

		/// <summary>
		/// Rejects $-prefixed keys and only allows known property keys/value types for
		/// LocalSettings. Returns sanitized JSON text.
		/// </summary>
		public static string ValidateAndSanitize(string localSettingsJson)
		{
			if (localSettingsJson == null) {
				throw new ArgumentNullException(nameof(localSettingsJson));
			}

			// Only the truly empty string short-circuits; a whitespace-only string still reaches
			// JObject.Parse and fails there.
			if (localSettingsJson.Length == 0) {
				return "{}";
			}

			// The limit is checked on string Length, that is UTF-16 characters, before any parsing
			// is done.
			if (localSettingsJson.Length > MaxPayloadBytes) {
				throw new ArgumentException($"Local settings payload exceeds maximum size of {MaxPayloadBytes} bytes.");
			}

			JObject jObj;
			try {
				jObj = JObject.Parse(localSettingsJson);
			} catch (Exception ex) {
				throw new ArgumentException("Local settings must be valid JSON object.", nameof(localSettingsJson), ex);
			}

			// The output is built into a fresh object rather than edited in place, so anything not
			// copied below is absent from the result.
			var sanitized = new JObject();
			var properties = jObj.Properties();

			foreach (var prop in properties) {
				// A '$' key at this level aborts the whole call, while inside MessageQueuing and
				// Web such keys are only skipped. This check runs before the allow-list, so
				// top-level '$' keys are never silently ignored.
				string key = prop.Name;

				// Explicitly reject metadata keys that could drive polymorphic deserialization.
				if (string.Equals(key, "$type", StringComparison.OrdinalIgnoreCase)
				    || string.Equals(key, "$id", StringComparison.OrdinalIgnoreCase)
				    || key.StartsWith("$", StringComparison.OrdinalIgnoreCase)) {
					throw new ArgumentException($"Disallowed key in local settings: '{key}'.");
				}

				// Unknown top-level keys are dropped without error, e.g. {"Web":{},"Extra":1}
				// yields only Web.
				if (!IsAllowedTopLevelKey(key)) {
					continue;
				}

				if (string.Equals(key, "MessageQueuing", StringComparison.Ordinal)) {
					// A section that is present must be an object; JSON null or a string here
					// throws instead of being dropped.
					if (prop.Value == null || prop.Value.Type != JTokenType.Object) {
						throw new ArgumentException("MessageQueuing must be a JSON object.");
					}

					sanitized[key] = SanitizeMessageQueuing((JObject)prop.Value);
				} else if (string.Equals(key, "Web", StringComparison.Ordinal)) {
					if (prop.Value == null || prop.Value.Type != JTokenType.Object) {
						throw new ArgumentException("Web must be a JSON object.");
					}

					sanitized[key] = SanitizeWeb((JObject)prop.Value);
				}
			}

			// Input with no recognized sections returns an empty object.
			return sanitized.ToString();
		}

		/// <summary>
		/// Attempts validation/sanitization inside a try/catch and returns a flag indicating success.
		/// </summary>
		public static bool TryValidateAndSanitize(string localSettingsJson, out string sanitizedJson, out string errorMessage)
		{
			sanitizedJson = null;
			errorMessage = null;

			// Only the first failure is reported, since ValidateAndSanitize stops at its first
			// throw; sanitizedJson stays null on failure.
			try {
				sanitizedJson = ValidateAndSanitize(localSettingsJson);
				return true;
			} catch (Exception ex) {
				errorMessage = ex.Message;
				return false;
			}
		}

		private static readonly string[] AllowedTopLevelKeys = new[] { "MessageQueuing", "Web" };

		private static readonly string[] AllowedMessageQueuingKeys = new[] { "MachineName", "ConnectionString" };

		private static readonly string[] AllowedWebKeys = new[] { "CertificateHash", "UserCertificateHash" };

		/// <summary>
		/// Anchored at both ends, so the whole value must be exactly 40 hex digits, in either case.
		/// </summary>
		private static readonly Regex CertHashRegex = new Regex("^[A-Fa-f0-9]{40}$",
			RegexOptions.Compiled);

		/// <summary>
		/// The comparison is case-sensitive, so "web" or "messagequeuing" is treated as unknown and
		/// dropped.
		/// </summary>
		private static bool IsAllowedTopLevelKey(string key)
		{
			foreach (var allowed in AllowedTopLevelKeys) {
				if (string.Equals(key, allowed, StringComparison.Ordinal)) {
					return true;
				}
			}

			return false;
		}

		private static JObject SanitizeMessageQueuing(JObject obj)
		{
			var sanitized = new JObject();
			foreach (var prop in obj.Properties()) {
				if (string.Equals(prop.Name, "$type", StringComparison.OrdinalIgnoreCase)
				    || string.Equals(prop.Name, "$id", StringComparison.OrdinalIgnoreCase)
				    || prop.Name.StartsWith("$", StringComparison.OrdinalIgnoreCase)) {
					continue;
				}

				if (!IsAllowedKey(prop.Name, AllowedMessageQueuingKeys)) {
					continue;
				}

				var value = prop.Value;
				// Only strings and explicit nulls are copied; numbers, booleans, objects and
				// arrays under an allowed key are dropped without error.
				if (value != null && value.Type == JTokenType.String) {
					string strVal = value.ToString();
					if (string.Equals(prop.Name, "MachineName", StringComparison.Ordinal)) {
						// A 256-character MachineName throws, while exactly 255 characters is
						// kept.
						if (strVal.Length > MaxMachineNameLength) {
							throw new ArgumentException($"MessageQueuing.MachineName must not exceed {MaxMachineNameLength} characters.");
						}

						sanitized[prop.Name] = strVal;
					} else if (string.Equals(prop.Name, "ConnectionString", StringComparison.Ordinal)) {
						if (strVal.Length > MaxConnectionStringLength) {
							throw new ArgumentException($"MessageQueuing.ConnectionString must not exceed {MaxConnectionStringLength} characters.");
						}

						sanitized[prop.Name] = strVal;
					}
				} else if (value != null && value.Type == JTokenType.Null || value != null && value.Type == JTokenType.Undefined) {
					sanitized[prop.Name] = null;
				}
			}

			return sanitized;
		}

		private static JObject SanitizeWeb(JObject obj)
		{
			var sanitized = new JObject();
			foreach (var prop in obj.Properties()) {
				if (string.Equals(prop.Name, "$type", StringComparison.OrdinalIgnoreCase)
				    || string.Equals(prop.Name, "$id", StringComparison.OrdinalIgnoreCase)
				    || prop.Name.StartsWith("$", StringComparison.OrdinalIgnoreCase)) {
					continue;
				}

				if (!IsAllowedKey(prop.Name, AllowedWebKeys)) {
					continue;
				}

				var value = prop.Value;
				if (value != null && value.Type == JTokenType.String) {
					string strVal = value.ToString();

					if (strVal.Length > MaxCertificateHashLength) {
						throw new ArgumentException($"Web.{prop.Name} must not exceed {MaxCertificateHashLength} characters.");
					}

					// The length check above runs first, so a 41-character value reports the
					// length error. A 39-character value, or a 40-character value with a non-hex
					// digit, fails here. An empty string passes and is kept as "".
					if (!string.IsNullOrEmpty(strVal) && !CertHashRegex.IsMatch(strVal)) {
						throw new ArgumentException($"Web.{prop.Name} must be empty or exactly {MaxCertificateHashLength} hexadecimal characters.");
					}

					sanitized[prop.Name] = strVal;
				} else if (value != null && value.Type == JTokenType.Null || value != null && value.Type == JTokenType.Undefined) {
					sanitized[prop.Name] = null;
				}
			}

			return sanitized;
		}

		/// <summary>
		/// Case-sensitive membership test shared by both section sanitizers.
		/// </summary>
		private static bool IsAllowedKey(string key, string[] allowed)
		{
			foreach (var a in allowed) {
				if (string.Equals(key, a, StringComparison.Ordinal)) {
					return true;
				}
			}

			return false;
		}
	}
}
