using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;
using System.Linq;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Utility
{
	/// <summary>
	/// Provides static utility functions related to converting/creating usable LDAP components.
	/// </summary>
	public static class LdapUtility
	{
		/// <summary>
		/// These are the characters that get a backslash before them. Every other character passes
		/// through unchanged.
		/// </summary>
		private static readonly Dictionary<char, string> _repl = new() { { '\\', @"\\" }, { ',', @"\," }, { '#', @"\#" }, { '+', @"\+" }, { '<', @"\<" }, { '>', @"\>" }, { ';', @"\;" }, { '\"', "\\\"" }, { '=', @"\=" } };

		// Matches DC=Corp or DC= Corp within a DN or ADsPath.
		private static readonly Regex _dcComponent = new(@"DC\s*=\s*([^,/]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Properly escape an LDAP DN per RFC 1779.
		/// </summary>
		/// <param name="dn">DN to escape.</param>
		/// <returns>Escaped distinguished name.</returns>
		public static string EscapeDistinquishedName(this string dn)
		{
			var retval = new StringBuilder();

			foreach (var c in dn)
			{
				// Each character is looked up on its own, so an existing backslash is doubled too.
				// For example "a,b=c" becomes "a\,b\=c".
				retval.Append(_repl.ContainsKey(c) ? _repl[c] : c.ToString(CultureInfo.InvariantCulture));
			}

			return retval.ToString();
		}

		/// <summary>
		/// Obtains the common name (CN) from a string beginning with "CN=".
		/// </summary>
		/// <param name="stringToParse">The string to parse.</param>
		/// <returns>The common name.</returns>
		public static string ParseLdapCommonName(string stringToParse)
		{
			// Splitting on both '/' and ',' lets ADsPath prefixes be handled as well as plain DNs.
			// The match is case-sensitive. If no part starts with "CN=", First throws
			// InvalidOperationException.
			return stringToParse.Split('/', ',').First(x => x.StartsWith("CN=")).Substring(3);
		}

		/// <summary>
		/// Gets the domain from an ADsPath.
		/// </summary>
		/// <param name="adsPath">The ADsPath in string representation.</param>
		/// <returns>Domain string in dotted notation, i.e. "bedrock.corp.example.com".</returns>
		public static string DomainFromAdsPath(string adsPath)
		{
			if (adsPath.IsEmpty()) return null;
			var dcCollection = _dcComponent.Matches(adsPath);
			if (dcCollection.Count == 0) return null;
			// Each DC value is trimmed and joined in path order. For example "CN=x,DC=corp, DC=
			// example,DC=com" gives "corp.example.com".
			return string.Join(".", dcCollection.Cast<Match>().Select(m => m.Groups[1].Value.Trim()));
		}

		/// <summary>
		/// Create an implicit UPN (i.e. has no @ or \) given NetBIOS style name and DNS domain.
		/// </summary>
		/// <param name="username">"Kerberos" style name.</param>
		/// <param name="domain">DNS style domain.</param>
		/// <returns>"UPN" style username.</returns>
		public static string ToImplicitUpn(string username, string domain)
		{
			// Names that are empty, already qualified, or paired with a non-DNS domain come back
			// unchanged.
			if (username.IsEmpty() || username.Contains("@") || username.Contains(@"\") || !DomainControllerResolver.IsDnsStyleDomainName(domain)) return username;
			return username + "@" + domain;
		}

		/// <summary>
		/// Parses a domain name from strings such as "DOMAIN\USER" or "USER@Domain.com" or just "USER".
		/// </summary>
		/// <param name="stringToParse">The String.</param>
		/// <param name="username">The username.</param>
		/// <param name="domain">The domain, which may be "".</param>
		/// <returns><b>True</b> if the string was in "DOMAIN\USER" format.</returns>
		/// <exception cref="ArgumentNullException">stringToParse is null or blank.</exception>
		public static bool ParseDomainAndUser(string stringToParse, out string username, out string domain)
		{
			// Domain must be assigned before the throw below, because an out parameter has to be
			// set on every path.
			domain = "";

			if (stringToParse.IsEmpty())
			{
				username = null;
				domain = null;
				throw new ArgumentNullException(nameof(stringToParse), "User cannot be null or blank.");
			}

			username = stringToParse.Trim();
			bool found = false;

			// The NT form is tried first. A string with no domain part still counts as found, and
			// domain stays "".
			if (RegexUtility.NtUsernameFormat.IsMatch(username))
			{
				var matches = RegexUtility.NtUsernameFormat.Matches(username);
				var domainPortion = matches[0].Groups["domain"].Value;
				if (domainPortion.IsNotEmpty())
				{
					domain = domainPortion;
				}

				username = matches[0].Groups["user"].Value;
				found = true;
			}

			if (!found)
			{
				// The email form fills the domain but still returns false. A string matching
				// neither form is returned trimmed, with domain "".
				if (RegexUtility.EmailUsernameFormat.IsMatch(username))
				{
					var matches = RegexUtility.EmailUsernameFormat.Matches(username);

					domain = matches[0].Groups["domain"].Value;
					username = matches[0].Groups["user"].Value;
				}
			}

			return found;
		}

		/// <summary>
		/// Parses the SID into the LDAP filter bytes format. (along with escape character \).
		/// Escaped bytes must start with escape character (\5C in hex) otherwise error will 
		/// be thrown by Active Directory.
		/// </summary>
		/// <param name="sid">SID.</param>
		/// <returns>LDAP filter bytes.</returns>
		/// <exception cref="ArgumentNullException">sid is null.</exception>
		public static string ToLdapFilterBytes(SecurityIdentifier sid)
		{
			if (sid == null) throw new ArgumentNullException(nameof(sid));
			byte[] buffer = new byte[sid.BinaryLength];
			sid.GetBinaryForm(buffer, 0);
			var sb = new StringBuilder(buffer.Length * 3);
			// Each byte becomes a backslash and two lowercase hex digits. For example 0x01 0x05
			// gives "\01\05", so the output is three times the SID's binary length.
			foreach (var b in buffer) sb.Append('\\').Append(b.ToString("x2", CultureInfo.InvariantCulture));
			return sb.ToString();
		}
	}
}
