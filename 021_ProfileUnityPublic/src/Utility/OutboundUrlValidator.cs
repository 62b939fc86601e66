/*
 * Checks IdP metadata URLs in two stages. TryValidateHttpsUrl does the offline checks: length,
 * absolute https form, no credentials, a host and port, localhost names and IP literals.
 * ResolveAllowedAddressesAsync then resolves a host name through DNS and rejects it if any address
 * is blocked. Both stages share IsBlockedAddress, which sorts IPv4 by leading octets and IPv6 by
 * special prefixes, and recurses into IPv4 addresses embedded in IPv6. A plain host name passes
 * the first stage unchecked until it is resolved.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Validates user-supplied IdP metadata URLs and denies obvious SSRF targets before any outbound HTTP.
    /// </summary>
    public static class OutboundUrlValidator
    {
        public const int MaxUrlLength = 2048;
        public const string UploadHint = "Download the IdP metadata file and upload it instead.";
        /// <summary>
        /// Both rejection reasons end with UploadHint, so every refusal points the user to
        /// uploading the file.
        /// </summary>
        public const string BlockedAddressReason =
            "Metadata URL must not point to a private, loopback, or link-local address. " + UploadHint;
        public const string UnresolvedHostReason =
            "Metadata URL host is not allowed or could not be resolved. " + UploadHint;

        /// <summary>True when the address is private, loopback, link-local, multicast, or otherwise non-public.</summary>
        public static bool IsBlockedAddress(IPAddress ip)
        {
            // A null address counts as blocked, so a missing value can never pass as public.
            if (ip == null)
                return true;

            // IPv4-mapped IPv6
            if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6)
                return IsBlockedAddress(ip.MapToIPv4());

            if (ip.AddressFamily == AddressFamily.InterNetwork)
            {
                byte[] b = ip.GetAddressBytes();
                // 0.0.0.0/8
                if (b[0] == 0)
                    return true;
                // 10.0.0.0/8
                if (b[0] == 10)
                    return true;
                // 100.64.0.0/10 shared address space (RFC 6598; AWS Lambda/Fargate metadata)
                if (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
                    return true;
                // 127.0.0.0/8
                if (b[0] == 127)
                    return true;
                // 169.254.0.0/16 link-local / metadata
                if (b[0] == 169 && b[1] == 254)
                    return true;
                // 172.16.0.0/12
                if (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                    return true;
                // 192.168.0.0/16
                if (b[0] == 192 && b[1] == 168)
                    return true;
                // 224.0.0.0/4 multicast, 240.0.0.0/4 reserved
                if (b[0] >= 224)
                    return true;
                return false;
            }

            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                if (ip.Equals(IPAddress.IPv6Loopback))
                    return true;
                if (ip.Equals(IPAddress.IPv6Any))
                    return true;
                if (ip.IsIPv6LinkLocal)
                    return true;
                if (ip.IsIPv6SiteLocal)
                    return true;
                if (ip.IsIPv6Multicast)
                    return true;
                // This test blocks any address whose first ten bytes are zero, whatever bytes 10
                // and 11 hold. That covers ::, ::1 and both IPv4 forms.
                byte[] raw = ip.GetAddressBytes();
                // IPv4-mapped (::ffff:a.b.c.d), plus the deprecated compatible form (::a.b.c.d)
                if (raw.AsSpan(0, 10).IndexOfAnyExcept((byte)0) < 0)
                    return true;
                // IPv4-embedded transition prefixes: 6to4 (2002::/16) and NAT64 (64:ff9b::/96)
                if (raw[0] == 0x20 && raw[1] == 0x02)
                    return IsBlockedAddress(new IPAddress(raw.AsSpan(2, 4)));
                if (raw[0] == 0x00 && raw[1] == 0x64 && raw[2] == 0xff && raw[3] == 0x9b)
                    return IsBlockedAddress(new IPAddress(raw.AsSpan(12, 4)));
                // Teredo (2001:0000::/32)
                if (raw[0] == 0x20 && raw[1] == 0x01 && raw[2] == 0x00 && raw[3] == 0x00)
                    return true;
                // fc00::/7 unique local
                if ((raw[0] & 0xfe) == 0xfc)
                    return true;
                return false;
            }

            // Any address family other than IPv4 or IPv6 is blocked.
            return true;
        }

        /// <summary>
        /// After a failing return past the parse step, uri still holds the parsed value, so callers
        /// should use only reason on false.
        /// </summary>
        public static bool TryValidateHttpsUrl(string url, [NotNullWhen(true)] out Uri uri, [NotNullWhen(false)] out string reason)
        {
            uri = null;
            reason = null;

            if (string.IsNullOrWhiteSpace(url))
            {
                reason = "Metadata URL is required.";
                return false;
            }

            if (url.Length > MaxUrlLength)
            {
                reason = $"Metadata URL exceeds {MaxUrlLength} character limit.";
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri == null)
            {
                reason = "Metadata URL must be a valid absolute URL.";
                return false;
            }

            if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                reason = "Metadata URL must use https.";
                return false;
            }

            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                reason = "Metadata URL must not contain username or password.";
                return false;
            }

            if (string.IsNullOrEmpty(uri.Host))
            {
                reason = "Metadata URL must specify a host.";
                return false;
            }

            // When no port is written, https defaults to 443, so this rejects only an explicit
            // port of 0.
            if (uri.Port == 0)
            {
                reason = "Metadata URL port is not valid.";
                return false;
            }

            // IdnHost gives the ASCII (punycode) form. Trimming the trailing dot makes
            // "localhost." match, and lowercasing makes the comparisons below case-insensitive.
            string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();

            if (host == "localhost" || host.EndsWith(".localhost"))
            {
                reason = BlockedAddressReason;
                return false;
            }

            UriHostNameType hostType = uri.HostNameType;
            if (hostType == UriHostNameType.IPv4 || hostType == UriHostNameType.IPv6)
            {
                // The address text from the URL may carry brackets or a zone id, which
                // IPAddress.TryParse would not accept as written.
                string ipText = host;
                if (hostType == UriHostNameType.IPv6)
                {
                    // Strip any brackets around the IPv6 literal
                    ipText = ipText.TrimStart('[').TrimEnd(']');
                    // Strip any zone-id before parsing
                    int zoneIndex = ipText.IndexOf('%');
                    if (zoneIndex >= 0)
                        ipText = ipText.Substring(0, zoneIndex);
                }
                // If a literal fails to parse, it is rejected rather than passed.
                if (!IPAddress.TryParse(ipText, out IPAddress blockedCheckIp)
                    || IsBlockedAddress(blockedCheckIp))
                {
                    reason = BlockedAddressReason;
                    return false;
                }
            }
            else if (IPAddress.TryParse(host, out IPAddress literalIp))
            {
                // Defense in depth: a normalized literal that still parses as an IP is blocked
                if (IsBlockedAddress(literalIp))
                {
                    reason = BlockedAddressReason;
                    return false;
                }
            }

            return true;
        }

        /// <summary>Resolve host and reject if any resolved address is blocked.</summary>
        public static async Task<IPAddress[]> ResolveAllowedAddressesAsync(string host, CancellationToken ct)
        {
            // A cancellation from ct is also caught below and surfaces as
            // InvalidOperationException, not OperationCanceledException.
            IPAddress[] addresses;
            try
            {
                addresses = await Dns.GetHostAddressesAsync(host, ct);
            }
            catch (Exception ex)
            {
                // Do not include exception detail in the message (may contain resolver internals)
                throw new InvalidOperationException(UnresolvedHostReason, ex);
            }

            // An empty answer is treated the same as a failed lookup.
            if (addresses == null || addresses.Length == 0)
                throw new InvalidOperationException(UnresolvedHostReason);

            foreach (IPAddress ip in addresses)
            {
                if (IsBlockedAddress(ip))
                    throw new InvalidOperationException(UnresolvedHostReason);
            }

            // All resolved addresses are returned, so the caller can connect to these exact
            // checked addresses instead of resolving again.
            return addresses;
        }
    }
}
