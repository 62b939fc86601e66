/*
 * Static, stateless helpers for cluster checks. They decide whether a host string is local or
 * private, compare a claimed hostname with a resolved one, and reduce an address to its IPv4 form.
 * They also compute an HMAC-SHA256 of a settings payload keyed by the cluster key, and build log
 * fingerprints that expose a hash prefix and a length rather than the value itself.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace ProfileUnity.Public.Utility;

/// <summary>
/// Pure network and cryptographic helpers for cluster authentication (no heavy dependencies).
/// </summary>
public static class ClusterSecurityUtility
{
    /// <summary>
    /// True if the host is empty, localhost, or an IP literal that is a loopback or RFC1918 / ULA private address.
    /// </summary>
    public static bool IsLoopbackOrPrivateHost(string host)
    {
        // An empty or whitespace host is treated as local and returns true.
        if (string.IsNullOrWhiteSpace(host))
        {
            return true;
        }

        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the name "localhost" is recognised; no other name is resolved, so any other
        // non-literal host returns false.
        if (!IPAddress.TryParse(host, out var literal))
        {
            return false;
        }

        if (IPAddress.IsLoopback(literal))
        {
            return true;
        }

        if (literal.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = literal.GetAddressBytes();
            if (bytes[0] == 10)
            {
                return true;
            }

            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
            {
                return true;
            }

            if (bytes[0] == 192 && bytes[1] == 168)
            {
                return true;
            }
        }

        if (literal.AddressFamily == AddressFamily.InterNetworkV6 && literal.IsIPv4MappedToIPv6)
        {
            return IsLoopbackOrPrivateHost(literal.MapToIPv4().ToString());
        }

        if (literal.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (literal.Equals(IPAddress.IPv6Loopback))
            {
                return true;
            }

            // Unique local addresses (fc00::/7) have a first byte of 0xFC or 0xFD. Other IPv6
            // addresses, including link-local fe80::, return false.
            var bytes = literal.GetAddressBytes();
            if (bytes.Length >= 1)
            {
                if (bytes[0] == 0xFC || bytes[0] == 0xFD)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Matches equal names, or where one is a dot-separated prefix of the other: "srv" matches
    /// "srv.corp.local", but "xsrv.corp.local" does not match "srv".
    /// </summary>
    public static bool HostnamesMatch(string claimedHost, string resolvedHost)
    {
        // Unlike IsLoopbackOrPrivateHost, a blank value on either side means no match.
        if (string.IsNullOrWhiteSpace(claimedHost) || string.IsNullOrWhiteSpace(resolvedHost))
        {
            return false;
        }

        // Both sides lose their trailing dots and surrounding spaces, so "srv.corp.local."
        // compares equal to "srv.corp.local".
        var a = NormalizeHostname(claimedHost);
        var b = NormalizeHostname(resolvedHost);
        if (a.Equals(b, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This covers a short claimed name against a resolved FQDN: a="srv" matches
        // b="srv.corp.local" because b starts with "srv.".
        if (b.StartsWith(a + ".", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // This is the reverse case, where the claimed name is the FQDN and the resolved name is
        // the short form.
        if (a.StartsWith(b + ".", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static string NormalizeHostname(string host)
    {
        if (host == null)
        {
            return string.Empty;
        }

        // Null becomes an empty string, so callers can compare the result without a null check.
        return host.TrimEnd('.').Trim();
    }

    /// <summary>
    /// Returns the IPv4 form of a plain or IPv4-mapped address. A native IPv6 address or null gives
    /// null.
    /// </summary>
    public static IPAddress? GetIPv4Address(IPAddress? ip)
    {
        if (ip == null)
        {
            return null;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            return ip;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv4MappedToIPv6)
        {
            return ip.MapToIPv4();
        }

        return null;
    }

    public static byte[] ComputeLocalSettingsHmacBytes(string localSettingsPayload, string clusterKey)
    {
        // A null payload and a null key are treated as empty strings, so each produces the same
        // HMAC as "".
        if (localSettingsPayload == null)
        {
            localSettingsPayload = string.Empty;
        }

        if (clusterKey == null)
        {
            clusterKey = string.Empty;
        }

        // Both the key and the payload are UTF-8 encoded, and the 32-byte SHA-256 MAC is returned.
        // The using statement disposes the HMAC instance.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(clusterKey));
        var data = Encoding.UTF8.GetBytes(localSettingsPayload);
        return h.ComputeHash(data);
    }

    public static string ComputeLocalSettingsHmac(string localSettingsPayload, string clusterKey)
    {
        // The 32-byte MAC encodes to a 44-character Base64 string.
        return Convert.ToBase64String(ComputeLocalSettingsHmacBytes(localSettingsPayload, clusterKey));
    }

    public static string GetDebugFingerprint(string payload)
    {
        if (string.IsNullOrEmpty(payload))
        {
            return "(empty)";
        }

        // The fingerprint is the first 16 characters of the Base64 SHA-256 of the payload, which
        // is enough to compare values in logs.
        var h = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
        return h.Length < 16 ? h : h.Substring(0, 16);
    }

    /// <summary>
    /// For logs only. Do not pass the result of this call to any secret store or cluster handshake (no secret value).
    /// </summary>
    public static string GetDebugClusterKeyDescription(string clusterKey)
    {
        // Null, empty and non-empty keys are reported differently. For a real key, only its length
        // and its hash fingerprint appear in the result.
        if (clusterKey == null)
        {
            return "Key=(null)";
        }

        if (clusterKey.Length == 0)
        {
            return "Key=(empty string)";
        }

        var fp = GetDebugFingerprint(clusterKey);
        return $"Key length={clusterKey.Length}, keyFingerprint={fp}";
    }
}
