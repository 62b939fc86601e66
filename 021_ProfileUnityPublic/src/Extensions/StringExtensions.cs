using Newtonsoft.Json.Linq;
using ProfileUnity.Public.Interfaces.Serializer;
using ProfileUnity.Public.Utility;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Serialization;
using Encoding = System.Text.Encoding;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace ProfileUnity.Public.Extensions
{
    /// <summary>
    /// Text helpers. ParseJson, TryParseJson&lt;T&gt; and ParseYaml depend on static managers that
    /// must be set before use.
    /// </summary>
    public static class StringExtensions
    {
        // Constants and all.
        private static readonly Regex _urlParse = new Regex(@"((?:.*)://)((?:.*):)(.*)@(.*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches exactly 24 hex digits in either case. The pattern is anchored, so longer strings
        /// fail.
        /// </summary>
        private static readonly Regex _objectIdValidate = new Regex("^[0-9a-fA-F]{24}$", RegexOptions.Compiled);
        /// <summary>
        /// A boundary is only an ASCII lowercase letter followed by an uppercase one, so runs of
        /// capitals stay together.
        /// </summary>
        private static readonly Regex _splitCamelCase = new Regex("(?<=[a-z])([A-Z])", RegexOptions.Compiled);
        /// <summary>
        /// Both managers stay null until the Set methods run. Any parse through them before that
        /// throws NullReferenceException.
        /// </summary>
        private static IJsonSerializerManager _jsonSerializerManager = null;
        private static IYamlSerializerManager _yamlSerializerManager = null;

        public static string Base64Decode(this string base64EncodedData)
        {
            // Throws FormatException for invalid Base64. The bytes are read as UTF-8, so bytes in
            // another encoding come out garbled.
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        public static string Base64Encode(this string plainText)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

        public static string CapitalizeFirstCase(this string value)
        {
            // Null and whitespace-only input come back unchanged. Only the first character
            // changes, using the current culture, and the rest keeps its case.
            if (value.IsEmpty()) return value;
            return value.Substring(0, 1).ToUpper() + value.Substring(1);
        }

        /// <summary>
        /// Returns the first non null or empty from the list of strings passed in
        /// </summary>
        /// <param name="str"></param>
        /// <param name="strings"></param>
        /// <returns></returns>
        public static string Coalesce(this string str, params string[] strings)
        {
            // The receiver is checked first. Whitespace-only strings count as values, because only
            // null and "" are skipped. Returns null when all are null or empty.
            return new[] { str }.Concat(strings).FirstOrDefault(s => !string.IsNullOrEmpty(s));
        }

        /// <summary>
        /// string already has an instance Contains with these parameters, and instance methods win.
        /// So s.Contains(x, comp) never reaches this extension; only a static call does.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source.IndexOf(toCheck, comp) >= 0;
        }

        public static bool ContainsIc(this string source, string target)
        {
            // Ordinal ignore-case. Any null, even both, gives false, unlike EqualsIc where two
            // nulls are equal.
            if (source == null && target == null)
                return false;
            if (source == null)
                return false;
            if (target == null)
                return false;

            return source.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsIc(this string source, string target)
        {
            // Two nulls count as equal. The comparison is invariant-culture ignore-case, not
            // ordinal like ContainsIc.
            if (source == null && target == null)
                return true;
            if (source == null)
                return false;
            if (target == null)
                return false;

            return source.Equals(target, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Percent-escapes what a URI may not hold as it is (spaces, '%', non-ASCII); reserved
        /// characters such as ':', '/' and '@' stay as they are.
        /// </summary>
        public static string EscapeUriString(this string value)
        {
            return Uri.EscapeUriString(value);
        }

        public static string F(this string s, params object[] args)
        {
            // With no args the text is returned untouched, so literal braces survive. With args,
            // string.Format throws FormatException on unbalanced braces.
            if (args.Length >= 1)
                return string.Format(s, args);
            return s;
        }

        public static byte[] GetBytes(string str)
        {
            // These are raw UTF-16 code units, two bytes per char in machine byte order, not
            // UTF-8. "AB" gives 4 bytes.
            var bytes = new byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        /// <summary>
        /// If not an empty string, return this from environment variables.
        /// </summary>
        /// <param name="value">Key to return environment variable for.</param>
        /// <param name="def">Return the default value supplied when the environment variable is an empty string.</param>
        /// <returns></returns>
        public static string GetEnvironmentVariable(this string value, string def = null)
        {
            var str = Environment.GetEnvironmentVariable(value);
            // A whitespace-only value is treated like an unset one and also yields def.
            return str.IsEmpty() ? def : str;
        }

        public static string GetRabbitMachineName(this Uri theUri)
        {
            var hostName = theUri.Host;
            if (hostName.IsEmpty()) return hostName;

            // Keeps only the first host label, upper-cased with the current culture. Host
            // "host01.site.lan" gives "rabbit@HOST01".
            var parts = hostName.Split('.');
            parts = parts[0].Split('/');

            return "rabbit@{0}".F(parts[parts.Length - 1].ToUpper()); // Remove any paths as well. We always want the machine name.
        }

        /// <summary>
        /// Return the specified length from the end of the string.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="tailLength"></param>
        /// <returns></returns>
        public static string GetTail(this string source, int tailLength)
        {
            // A tail at least as long as the string returns it whole. ("abcdef", 2) gives "ef";
            // ("ab", 5) gives "ab".
            return tailLength < source.Length ? source.Substring(source.Length - tailLength) : source;
        }

        /// <summary>
        /// Returns the index of a substring match that is case insensitive.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static int IndexOfIc(this string source, string target)
        {
            if (source == null && target == null)
                return -1;
            if (source == null)
                return -1;
            if (target == null)
                return -1;

            // Invariant-culture ignore-case. A null on either side yields -1 rather than throwing.
            return source.IndexOf(target, StringComparison.InvariantCultureIgnoreCase);
        }

        public static IEnumerable<int> AllIndexesOf(this string str, string value)
        {
            // This is an iterator, so the check runs when enumeration starts, not at the call.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentException("the string to find may not be empty", nameof(value));
            // Stepping by value.Length finds non-overlapping matches: "aaaa" with "aa" yields 0
            // and 2, never 1. The empty-value guard keeps this loop from spinning on one index.
            for (var index = 0; ; index += value.Length)
            {
                // This IndexOf overload compares with the current culture, not ordinally.
                index = str.IndexOf(value, index);
                if (index == -1) break;
                yield return index;
            }
        }

        public static bool IsEmpty(this string s)
        {
            // Wherever IsEmpty is used, whitespace-only text counts as empty.
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsNotEmpty(this string s)
        {
            return !s.IsEmpty();
        }

        public static bool IsValidObjectId(this string value)
        {
            return value != null && _objectIdValidate.IsMatch(value);
        }

        /// <summary>
        /// Masks the URL supplied with either a HASH or username and password.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mask">Optional: The hash to replace the URL; otherwise, username:mask@host.</param>
        /// <returns></returns>
        public static string MaskUrl(this string value, string mask = "<masked>")
        {
            if (!_urlParse.Match(value).Success) return value;
            return _urlParse.Replace(value, "$1$2" + mask + "@$4");
        }

        /// <summary>
        /// Masks the username and hash of the URL supplied.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mask">Optional: The string used to overwrite the username and hash in the URL.</param>
        /// <returns></returns>
        public static string MaskUrlUsernamePassword(this string value, string mask = "********")
        {
            if (!_urlParse.Match(value).Success) return value;
            return _urlParse.Replace(value, $"$1{mask}:{mask}@$4");
        }

        /// <summary>
        /// Masks the username and hash of the URI supplied.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="mask">Optional: The string used to overwrite the username and hash in the URL.</param>
        /// <returns></returns>
        public static string MaskUri(this string value, string mask = "<masked_pwd>")
        {
            if (!GARRETEC.Public.Extensions.StringExtensions.UrlParse.Match(value).Success) return value;
            // Replace keeps groups 1 and 3 of the UrlParse pattern and writes a literal {0}. F
            // then fills that placeholder with mask, so braces elsewhere in value make
            // string.Format throw.
            return GARRETEC.Public.Extensions.StringExtensions.UrlParse.Replace(value, "$1{0}$3").F(mask);
        }

        /// <summary>
        /// Checks a string against a regex to see if it matches.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="regexPattern">A regular expression that finds a match in the current string.</param>
        public static bool Matches(this string value, Regex regexPattern)
        {
            return regexPattern.IsMatch(value);
        }

        /// <summary>
        /// A quick extension for reading a binary file into another C# type.
        /// </summary>
        /// <typeparam name="TType">Convert to this type.</typeparam>
        /// <param name="filename">Filename to parse from.</param>
        /// <returns></returns>
        public static TType ParseBinary<TType>(this string filename)
            where TType : class
        {
            // A missing file yields null rather than an exception.
            return File.Exists(filename) ? ParseBinaryFromBytes<TType>(File.ReadAllBytes(filename)) : default;
        }

        public static TType ParseBinaryFromBytes<TType>(byte[] bytes)
            where TType : class
        {
            // Null or empty bytes yield null.
            if (bytes == null || bytes.Length == 0) return default;
            var contents = Encoding.UTF8.GetString(bytes);

            // For string, the UTF-8 text is returned without JSON parsing. The object cast is
            // needed because string cannot convert to TType directly.
            if (typeof(TType) == typeof(string)) return (object)contents as TType;

            // Property names in the JSON must be camelCase, since System.Text.Json matches names
            // case-sensitively by default.
            return JsonSerializer.Deserialize<TType>(contents, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        }

        /// <summary>
        /// Using a string as the base, creates an object from the string passed in in JSON CAMEL CASE format.
        /// This specific method sets ContractResolver to CamelCasePropertyNamesContractResolver
        /// </summary>
        /// <typeparam name="TType">Object that is to be created from the located json string.</typeparam>
        /// <param name="value">(Required) Current instance.</param>
        /// <param name="strictMatch">Optional: If true, json will be case-sensitive and not camel-cased.</param>
        /// <returns>Successful - TType object; otherwise, null.</returns>
        public static TType ParseJson<TType>(this string value, bool strictMatch = false)
        {
            // Requires SetJsonSerializerManager to have run first.
            return _jsonSerializerManager.Deserialize<TType>(value, strictMatch);
        }

        public static object ParseJson(this string value, Type type, bool strictMatch = false)
        {
            return _jsonSerializerManager.Deserialize(value, type, strictMatch);
        }

        /// <summary>
        /// Parses an XML string into the specific type meant to carry this serialized type.
        /// </summary>
        /// <typeparam name="TType"></typeparam>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TType ParseXml<TType>(this string value)
        {
            // Null or whitespace-only input throws NullReferenceException here rather than an XML
            // error.
            if (value.IsEmpty()) throw new NullReferenceException("Cannot parse empty or null string.");
            var ser = new XmlSerializer(typeof(TType));
            using (TextReader reader = new StringReader(value))
            {
                return (TType)ser.Deserialize(reader);
            }
        }

        public static TType ParseYaml<TType>(this string value)
        {
            // Requires SetYamlSerializerManager to have run first.
            return _yamlSerializerManager.Deserialize<TType>(value);
        }

        /// <summary>
        /// Warning: Do not use this function to set the JSON serialization manager you wish to use within the library.
        /// <para/>This function is meant only for setting the system JSON serializer for when the input serializer is not supplied.
        /// </summary>
        /// <param name="jsonSerializerManager"></param>
        public static void SetJsonSerializerManager(IJsonSerializerManager jsonSerializerManager)
        {
            // Process-wide: this replaces the manager for every caller of ParseJson and
            // TryParseJson<T>.
            _jsonSerializerManager = jsonSerializerManager;
        }

        /// <summary>
        /// Warning: Do not use this function to set the YAML serialization manager you wish to use within the library.
        /// <para/>This function is meant only for setting the system YAML serializer for when the input serializer is not supplied.
        /// </summary>
        /// <param name="yamlSerializerManager"></param>
        public static void SetYamlSerializerManager(IYamlSerializerManager yamlSerializerManager)
        {
            _yamlSerializerManager = yamlSerializerManager;
        }

        /// <summary>
        /// Determines whether the string starts with the target, case insensitive.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        /// <returns></returns>
        public static bool StartsWithIc(this string source, string target)
        {
            if (source == null && target == null)
                return true;
            if (source == null)
                return false;
            if (target == null)
                return false;

            // Invariant-culture ignore-case. Two nulls count as a match; a single null does not.
            return source.StartsWith(target, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Convert a string to SecureString value.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static SecureString StringToSecureString(string value)
        {
            // Null input throws at value.Length. The SecureString is not made read-only, and the
            // caller owns and disposes it.
            var secureString = new SecureString();
            var length = value.Length;
            foreach (var c in value.ToCharArray(0, length))
                secureString.AppendChar(c);

            return secureString;
        }

        /// <summary>
        /// Converts a string to bool?; null when the string cannot be parsed as "true" or "false".
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool? ToBool(this string value)
        {
            // bool.TryParse accepts only "true" or "false" in any letter case. "1", "yes" and null
            // give null.
            if (bool.TryParse(value, out var result))
                return result;
            return null;
        }

        /// <summary>
        /// Converts this proposed string into a camelcased version of itself.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ToCamelCase(this string value)
        {
            // Uses the current thread culture, and ToTitleCase leaves all-capital words as they
            // are. "user profile" gives "userProfile". Null input throws.
            var info = Thread.CurrentThread.CurrentCulture.TextInfo;
            var sb = new StringBuilder();
            sb.Append(info.ToTitleCase(value).Replace(" ", ""));
            if (sb.Length > 0)
                sb[0] = info.ToLower(sb[0]);
            return sb.ToString();
        }

        /// <summary>
        /// From an object identifier hex value, convert it to a DateTime.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime ToDateTimeFromObjectId(this string value)
        {
            // Empty, whitespace-only or "0" yields the current UTC time instead of throwing.
            if (value.IsEmpty() || value == "0") return DateTime.UtcNow;
            var epoch = EnvironmentUtility.EpochConstant;
            var epochStrLength = 8;
            // The first 8 hex digits are a count of seconds. Strings shorter than 8 characters
            // throw here.
            var hexUnixTime = value.Substring(0, epochStrLength);
            var unixTime = long.Parse(hexUnixTime, NumberStyles.HexNumber);
            // Seconds times 10,000,000 gives ticks added to EpochConstant. Prefix "5f000000" is
            // 1,593,835,520 s, which is 15,938,355,200,000,000 ticks. The result's Kind is
            // Unspecified.
            var createdDate = new DateTime(epoch + (unixTime * 10000000));
            return createdDate;
        }

        public static bool ToDateTimeGrCompare(this string value, DateTime toCompare)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // DateTime.Parse uses the current culture and throws FormatException on unparsable
            // text. Equal times return false.
            var parsedValue = DateTime.Parse(value);
            return parsedValue > toCompare;
        }

        /// <summary>
        /// By default, likewise returns GUIDs are not formatted properly; therefore must be re-reversed.
        /// So a normal GUID that was 00000000-0000-0000-0000-000000000000 was becomming 000000000000000000000000000000 or such.
        /// Now it will return fine.
        /// <para/>Returns '101faaca-a2ad-50dc-9332-f4a9cea261b4' that was previously returned '101faaac-2aaa-dc50-9332-f4a9cea261b4'
        /// </summary>
        /// <param name="nativeGuid"></param>
        /// <returns></returns>
        public static Guid ToEndianGuid(this string nativeGuid)
        {
            // ToByteArray stores the first three fields little-endian, and reparsing its hex puts
            // those bytes in reading order. 00112233-4455-6677-8899-aabbccddeeff becomes
            // 33221100-5544-7766-8899-aabbccddeeff. The last eight bytes never move.
            var theGuid = new Guid(nativeGuid);
            var arr = theGuid.ToByteArray();
            return new Guid(ToHexString(arr));
        }

        public static TEnum ToEnumOrDefault<TEnum>(this string value, TEnum defaultValue = default)
            where TEnum : struct
        {
            // Falls back to defaultValue whenever the TryParse helper reports failure.
            return defaultValue.TryParse(value, true, out TEnum returnValue) ? returnValue : defaultValue;
        }

        private static string ToHexString(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                // Writes two lowercase hex digits per byte, so the output is always twice the byte
                // count.
                hex.AppendFormat("{0:x2}", b);
            }
            return hex.ToString();
        }

        public static int ToInt32(this string value)
        {
            // int.TryParse here uses the current culture.
            if (int.TryParse(value, out int returnValue))
            {
                return returnValue;
            }
            // Unparsable or null text throws InvalidCastException, not FormatException.
            // ToNullableInt is the non-throwing form.
            throw new InvalidCastException("Cannot convert string to Int32: {0}".F(value));
        }

        /// <summary>
        /// To the Json from mongo.
        /// </summary>
        /// <param name="value">The Json remaining to be disected from the mongo DB.</param>
        /// <returns>A properly JSON formatted mongo object.</returns>
        public static string ToJsonFromMongo(this string value)
        {
            // Each pass strips a shell wrapper and keeps the inner text. ISODate("x") becomes "x"
            // with its quotes, and NumberLong(42) becomes 42.
            value = Regex.Replace(value, @"(ISODate\()(.*?)(\))", "$2");
            // The brace form must run before the plain Timestamp( pattern. That pattern's \d* also
            // matches zero digits and would otherwise erase the values.
            value = Regex.Replace(value, @"(Timestamp\({ ?t\: ?)(\d*)(.*?\))", "$2");
            value = Regex.Replace(value, @"(Timestamp\()(\d*)(.*?\))", "$2");
            value = Regex.Replace(value, @"(NumberLong\()(.*?)(\))", "$2");
            value = Regex.Replace(value, @"(ObjectId\()(.*?)(\))", "$2");
            // Long("5") and Long('5') lose their quotes too, leaving a bare number.
            value = Regex.Replace(value, @"(Long\(""){1}(.*?)(""\))", "$2");
            value = Regex.Replace(value, @"(Long\('){1}(.*?)('\))", "$2");
            // Convert Binary and Binary.createFromBase64
            value = Regex.Replace(value, "(Binary\\.createFromBase64\\(\"){1}(.*?)(\",.*?\\))", "'$2'");
            // The Base64 payload is kept in single quotes and the subtype argument is dropped.
            value = Regex.Replace(value, @"(Binary\.createFromBase64\(')(.*?)(',.*?\))", "'$2'");
            // BinData takes a single-digit subtype. The rest, quotes included, is kept.
            value = Regex.Replace(value, @"(BinData\()\d{1},(.*?)\)", "$2");

            return value;
        }

        [Obsolete("It's not recommended to use this since this is not FIPS compliant.")]
        public static string ToMd5(this string value)
        {
            // Create a new instance of the MD5CryptoServiceProvider object.
            using (var md5Hasher = new MD5CryptoServiceProvider())
            {
                // Convert the input string to a byte array and compute the hash.
                var bytes = md5Hasher.ComputeHash(Encoding.UTF8.GetBytes(value));
                // Uppercase hex of the MD5 of the UTF-8 bytes, always 32 characters.
                var sb = new StringBuilder();
                for (var i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                return sb.ToString().ToUpper();
            }
        }

        public static int? ToNullableInt(this string value)
        {
            // Current-culture parse. Null or non-numeric text gives null instead of throwing.
            if (int.TryParse(value, out int returnValue))
            {
                return returnValue;
            }

            return null;
        }

        public static string ToPascalCase(this string value)
        {
            var info = Thread.CurrentThread.CurrentCulture.TextInfo;
            var sb = new StringBuilder();
            // Splits on single spaces only, so repeated spaces leave empty entries, which are
            // skipped. "hello  WORLD" gives "HelloWorld", with the rest of each word lowercased in
            // the current culture.
            foreach (var word in value.Split(' '))
            {
                if (word.Length == 0) continue;
                sb.Append(info.ToUpper(word[0]));
                sb.Append(word.Substring(1).ToLower());
            }
            return sb.ToString();
        }

        public static SecureString ToSecureString(this string value)
        {
            // Null input throws inside StringToSecureString.
            return StringToSecureString(value);
        }

        public static string ToSha1Sum(this string value)
        {
            // Create a new instance of the SHA1CryptoServiceProvider object.
            using (var sha1Hasher = new SHA1CryptoServiceProvider())
            {
                // Convert the input string to a byte array and compute the hash.
                var bytes = sha1Hasher.ComputeHash(Encoding.UTF8.GetBytes(value));
                // Uppercase hex of the SHA-1 of the UTF-8 bytes, always 40 characters.
                var sb = new StringBuilder();
                for (var i = 0; i < bytes.Length; i++)
                {
                    sb.Append(bytes[i].ToString("x2"));
                }

                return sb.ToString().ToUpper();
            }
        }

        /// <summary>
        /// Given a CamelCase string, add a space between each workd boundary.
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string ToSplitCamelCase(this string input)
        {
            // "userProfileName" becomes "user Profile Name" and "UserID" becomes "User ID". Null
            // input throws.
            return _splitCamelCase.Replace(input, " $1").Trim();
        }

        /// <summary>
        /// Write the string to a memory string referenced as a stream.
        /// </summary>
        /// <param name="input">String to be written to the memory stream.</param>
        /// <returns>An initialized memory stream prefilled with the string.</returns>
        public static MemoryStream ToStream(this string input)
        {
            // The stream starts at position 0 and has a fixed size. The caller disposes it.
            return new MemoryStream(Encoding.UTF8.GetBytes(input));
        }

        public static string ToTitleCase(this string value)
        {
            if (value == null) return null;
            // Lowercasing first matters because ToTitleCase leaves all-capital words alone. "HELLO
            // WORLD" gives "Hello World".
            return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(value.ToLower());
        }

        /// <summary>
        /// From string, create System.URI with HTTP defaulted i no scheme supplied.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Uri ToUri(this string value)
        {
            var schemePrefix = "";
            if (!value.Contains("://")) schemePrefix = "http://";

            var uribuilder = new UriBuilder(schemePrefix + value);
            return uribuilder.Uri;
        }

        /// <summary>
        /// Parses a server name from a string formatted URI/URL.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string ParseServerNameFromUri(this string value)
        {
            // Drops everything up to and including the first ':'. With no ':' the whole string is
            // kept.
            var ret = value.Substring(value.IndexOf(':') + 1);

            // With multi itim server names, this causes a problem since
            // they use : in their network path names.
            var index = ret.IndexOf(':');
            if (index != -1)
            {
                ret = ret.Substring(0, index);
            }
            else
            {
                // Without another ':', the name ends at the first '/' or '\'. So "srv1\share"
                // gives "srv1".
                index = ret.IndexOfAny(new[] { '/', @"\"[0] });
                if (index != -1)
                {
                    ret = ret.Substring(0, index);
                }
            }
            // Leading and trailing slashes are removed first, then backslashes.
            return ret.Trim('/').Trim(@"\"[0]);
        }

        /// <summary>
        /// Truncates the value to the length specified; any overrun, replaced with '...' to indicate more.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="maxChars"></param>
        /// <returns></returns>
        public static string Truncate(this string value, int maxChars)
        {
            // The result is exactly maxChars long when maxChars is 3 or more: ("abcdefgh", 6)
            // gives "abc...". A maxChars below 3 still yields "...".
            return value.Length > maxChars ? value.Substring(0, Math.Max(0, maxChars - 3)) + "..." : value;
        }

        /// <summary>
        /// Shortened version of the JSON parse which returns false when it encounters an issue.
        /// </summary>
        /// <typeparam name="TType">Object that is to be created from the located json string.</typeparam>
        /// <param name="value">(Required) Current instance.</param>
        /// <param name="result">(Out) Returns TType if success; otherwise, null if deserialization fails.</param>
        /// <param name="strictMatch">Optional: If true, json will be case-sensitive and not camel-cased.</param>
        /// <returns>Whether or not it successfully parsed the string to type.</returns>
        public static bool TryParseJson<TType>(this string value, out TType result, bool strictMatch = false)
        {
            // Every exception, including the NullReferenceException when no manager is set,
            // becomes false.
            try
            {
                result = _jsonSerializerManager.Deserialize<TType>(value, strictMatch);
                return true;
            }
            catch
            {
                result = default(TType);
                return false;
            }
        }

        /// <summary>
        /// Shortened version of the JSON parse which returns false when it encounters an issue.
        /// </summary>
        /// <param name="value">(Required) Current instance.</param>
        /// <param name="result">(Out) Returns a JObject if success; otherwise, null if deserialization fails.</param>
        /// <returns>Whether or not it successfully parsed the string to type.</returns>
        public static bool TryParseJson(this string value, out object result)
        {
            try
            {
                // JObject.Parse accepts only a JSON object, so an array or a scalar returns false.
                result = JObject.Parse(value);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Decodes every percent-escape, so "p%40ss" gives "p@ss".
        /// </summary>
        public static string UnescapeUriString(this string value)
        {
            return Uri.UnescapeDataString(value);
        }

        /// <summary>
        /// Get return a username without an '@'
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string UsernameWithoutDomain(this string value)
        {
            if (value == null)
                return null;
            // The Contains check is ordinal. "user@corp" gives "user" and "@corp" gives an empty
            // string.
            if (!value.Contains("@"))
                return value;
            return value.Substring(0, value.IndexOfIc("@"));
        }

        /// <summary>
        /// string has an instance Replace(string, string, StringComparison) that replaces every
        /// match and takes priority. This extension runs only when findFirst_NotAll is passed or it
        /// is called statically, and by default it replaces just the first match.
        /// </summary>
        public static string Replace(this string str, string oldValue, string newValue, StringComparison comparisonType, bool findFirst_NotAll = true)
        {
            // Check inputs.
            if (str == null)
            {
                // Same as original .NET C# string.Replace behavior.
                throw new ArgumentNullException("str");
            }
            if (str.Length == 0)
            {
                // Same as original .NET C# string.Replace behavior.
                return str;
            }
            if (oldValue == null)
            {
                // Same as original .NET C# string.Replace behavior.
                throw new ArgumentNullException("oldValue");
            }
            // An empty oldValue would never advance currentPos and would loop forever, hence the
            // throw.
            if (oldValue.Length == 0)
            {
                // Same as original .NET C# string.Replace behavior.
                throw new ArgumentException("String cannot be of zero length.");
            }

            // Prepare string builder for storing the processed string.
            StringBuilder resultStrBuilder = new StringBuilder(str.Length);



            // Analyze the replacement: replace or remove.
            bool isReplacementNullOrEmpty = string.IsNullOrEmpty(newValue);



            // Replace all values.
            const int valueNotFound = -1;
            int foundAt;
            int currentPos = 0;

            // ("aXbXc", "x", "-", OrdinalIgnoreCase, false) gives "a-b-c"; with true it gives
            // "a-bXc". A null or empty newValue deletes the matches.
            while ((foundAt = str.IndexOf(oldValue, currentPos, comparisonType)) != valueNotFound)
            {
                // Append all characters until the found replacement.
                int charsUntilReplacement = foundAt - currentPos;
                bool isNothingToAppend = charsUntilReplacement == 0;
                if (!isNothingToAppend)
                {
                    resultStrBuilder.Append(str, currentPos, charsUntilReplacement);
                }

                // Process the replacement.
                if (!isReplacementNullOrEmpty)
                {
                    resultStrBuilder.Append(newValue);
                }

                // Prepare start position for next iteration.
                currentPos = foundAt + oldValue.Length;

                // Nothing left to append when the end of the string was reached.
                if (currentPos == str.Length)
                {
                    // Nothing remains after the match, so the tail append is skipped.
                    return resultStrBuilder.ToString();
                }
                // Stops after the first replacement. The rest of the string is appended below
                // unchanged.
                if (findFirst_NotAll)
                    break;
            }



            // Append the last part (that does not contain any instances of the pattern to replace).
            int charsUntilStrEnd = str.Length - currentPos;
            resultStrBuilder.Append(str, currentPos, charsUntilStrEnd);



            return resultStrBuilder.ToString();
        }

        public static string GzipForStorage(this string json)
        {
            // Null and whitespace-only input are returned as they are, without the prefix.
            if (json.IsEmpty()) return json;

            byte[] bytes = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // The GZip stream must be disposed before ms.ToArray, since disposing writes the
                // final block and trailer. Reading earlier gives truncated data.
                using (var gzipStream = new GZipStream(ms, CompressionMode.Compress))
                {
                    gzipStream.Write(bytes, 0, bytes.Length);
                }

                string compressed = Convert.ToBase64String(ms.ToArray());
                // DecompressFromStorage relies on the "gz:" prefix, so uncompressed text stored
                // alongside must never start with "gz:". Base64 contains no quotes or backslashes,
                // so the value fits in a JSON string unescaped.
                string compressedWithPrefix = "gz:" + compressed;
                return compressedWithPrefix; // still a valid JSON string
            }
        }

        public static string DecompressFromStorage(this string stored)
        {
            // Anything without the prefix passes through unchanged.
            if (stored.IsEmpty() || !stored.StartsWith("gz:"))
                return stored; // Legacy uncompressed json

            // Substring(3) skips "gz:". Bad Base64 throws FormatException, and corrupt data throws
            // InvalidDataException.
            using (var ms = new MemoryStream(Convert.FromBase64String(stored.Substring(3))))
            using (var gzipStream = new GZipStream(ms, CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzipStream.CopyTo(output);
                byte[] decompressed = output.ToArray();
                return Encoding.UTF8.GetString(decompressed);
            }
        }
    }
}
