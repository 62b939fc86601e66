using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ProfileUnity.Public.Utility
{
    /// <summary>
    /// Windows domain controller discovery via the Netapi32.dll DsGetDcName interface
    /// </summary>
    public static class DomainControllerResolver
    {
        /// <summary>
        /// The Win32 success code returned by DsGetDcName.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// DS_GET_DC_NAME Flags
        /// </summary>
        [Flags]
        private enum DSGETDCNAME_FLAGS : uint
        {
            /// <summary>
            /// If this flag is set, DsGetDcName forces currently cached domain controller
            /// data that does not meet the requirements of this call to be re-evaluated.
            /// Forcing a rediscovery can create network traffic and requires the client
            /// to wait for the discovery to occur.
            /// </summary>
            DS_FORCE_REDISCOVERY = 0x00000001,

            /// <summary>
            /// This call should return only a directory server.
            /// </summary>
            DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010,

            /// <summary>
            /// This call should prefer a directory server, but may return a down-level server
            /// if no directory server is available.
            /// </summary>
            DS_DIRECTORY_SERVICE_PREFERRED = 0x00000020,

            /// <summary>
            /// This call should return only a domain controller that is a GC server.
            /// </summary>
            DS_GC_SERVER_REQUIRED = 0x00000040,

            /// <summary>
            /// This call should return only a domain controller that is the primary domain controller emulator
            /// (PDC) for the domain that the DomainControllerName or DomainName parameter specifies.
            /// If the DomainControllerName parameter is NULL (that is, it is not specified) the primary domain controller
            /// for the domain the DomainName parameter specifies is returned.
            /// </summary>
            DS_PDC_REQUIRED = 0x00000080,

            /// <summary>
            /// If this flag is set, DsGetDcName will not attempt to rediscover the specified domain controller.
            /// This function returns the cached domain controller information, even if the domain controller has been down.
            /// This flag is appropriate when domain controller discovery is not needed or time is a critical issue in a
            /// specific application.
            /// </summary>
            DS_BACKGROUND_ONLY = 0x00000100,

            /// <summary>
            /// This call should return only a domain controller that supports IP (User Datagram Protocol (UDP)/IP or TCP/IP).
            /// </summary>
            DS_IP_REQUIRED = 0x00000200,

            /// <summary>
            /// This call should return only a domain controller that runs the Kerberos Key Distribution Center service.
            /// </summary>
            DS_KDC_REQUIRED = 0x00000400,

            /// <summary>
            /// This call should return only a domain controller that supports the domain time service.
            /// </summary>
            DS_TIMESERV_REQUIRED = 0x00000800,

            /// <summary>
            /// This call should return only a writable domain controller.
            /// </summary>
            DS_WRITABLE_REQUIRED = 0x00001000,

            /// <summary>
            /// This call should prefer a domain controller that is a reliable time server.
            /// </summary>
            DS_GOOD_TIMESERV_PREFERRED = 0x00002000,

            /// <summary>
            /// Applications specify this flag to exclude returning the name of the domain controller where the call is running.
            /// This flag returns the name of another domain controller within the same domain if available.If not available,
            /// the returned name is the name of the calling DC.
            /// </summary>
            DS_AVOID_SELF = 0x00004000,

            /// <summary>
            /// This call should return only a domain controller that supports LDAP.Currently, all domain controllers support
            /// LDAP, so applications do not need to set this flag.Setting this flag can result in a failure when Active Directory
            /// Domain Services (AD DS) is not installed, typically in a mutlitnode DC scenario.
            /// </summary>
            DS_ONLY_LDAP_NEEDED = 0x00008000,

            /// <summary>
            /// The DomainName parameter is a NetBIOS domain name. This means no dotted component exists in the name.
            /// </summary>
            DS_IS_FLAT_NAME = 0x00010000,

            /// <summary>
            /// The DomainName parameter is not a NetBIOS name, but it could be a DNS name.
            /// </summary>
            DS_IS_DNS_NAME = 0x00020000,

            /// <summary>
            /// Return the DomainControllerName in DNS format.
            /// </summary>
            DS_RETURN_DNS_NAME = 0x40000000,

            /// <summary>
            /// Return the DomainControllerName in flat (NetBIOS) format.
            /// </summary>
            DS_RETURN_FLAT_NAME = 0x80000000,
        }

        /// <summary>
        /// DS_GET_DC_NAME domain controller information structure
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DomainControllerInfo
        {
            /// <summary>
            /// Field order and types must match the native DOMAIN_CONTROLLER_INFO layout exactly,
            /// since PtrToStructure maps the buffer field by field.
            /// </summary>
            public string DomainControllerName;
            public string DomainControllerAddress;
            public int DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public int Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        /// <summary>
        /// Resolves a DC for the domain; on success the output buffer belongs to Netapi32 and must
        /// be released with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int DsGetDcName(
            [In] string computerName,
            [In] string domainName,
            [In] IntPtr domainGuid,
            [In] string siteName,
            [In] DSGETDCNAME_FLAGS flags, out IntPtr domainControllerInfo);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree([In] IntPtr buffer);

        /// <summary>
        /// Validates and sanitizes a domain name to prevent injection attacks
        /// </summary>
        /// <param name="domain">The domain name to validate</param>
        /// <returns>The validated domain name</returns>
        /// <exception cref="ArgumentException">Thrown when domain format is invalid</exception>
        private static string SanitizeDomain(string domain)
        {
            // Accepts only DNS-shaped names. Surrounding whitespace is trimmed, and anything else
            // out of shape throws ArgumentException rather than reaching the native call.
            if (string.IsNullOrEmpty(domain))
                throw new ArgumentException("Domain cannot be null or empty", nameof(domain));

            var sanitized = domain.Trim();

            // Basic domain format validation - only allow alphanumeric, dots, and hyphens
            if (!Regex.IsMatch(sanitized, @"^[a-zA-Z0-9.-]+$"))
            {
                throw new ArgumentException("Invalid domain format. Domain can only contain alphanumeric characters, dots, and hyphens.", nameof(domain));
            }

            // Ensure it doesn't start or end with problematic characters
            if (sanitized.StartsWith(".") || sanitized.EndsWith(".") || sanitized.StartsWith("-") || sanitized.EndsWith("-"))
            {
                throw new ArgumentException("Invalid domain format. Domain cannot start or end with dots or hyphens.", nameof(domain));
            }

            // Check for consecutive dots which are invalid in DNS names
            if (sanitized.Contains(".."))
            {
                throw new ArgumentException("Invalid domain format. Domain cannot contain consecutive dots.", nameof(domain));
            }

            // Enforce DNS limits per RFC 1035:
            // - Maximum total length 253 characters (254 allowed on trailing dot, but not supported here)
            // - Each DNS label cannot exceed 63 characters
            if (sanitized.Length > 253)
            {
                throw new ArgumentException("Invalid domain format. Domain exceeds maximum length (253 characters).", nameof(domain));
            }

            // Split leaves no empty labels here because leading, trailing and consecutive dots
            // were rejected above; the length check is a second guard.
            var labels = sanitized.Split('.');
            foreach (var label in labels)
            {
                // Additional per-label constraints:
                // - Each label: 1-63 characters
                // - No leading or trailing hyphens
                // - Allowed characters: a-z, A-Z, 0-9, hyphen (case-insensitive)
                // - No consecutive hyphens (e.g., "--")
                if (label.Length < 1 || label.Length > 63)
                {
                    throw new ArgumentException("Invalid domain format. Each DNS label must be between 1 and 63 characters.", nameof(domain));
                }
                if (label.StartsWith("-") || label.EndsWith("-"))
                {
                    throw new ArgumentException("Invalid domain format. DNS labels cannot start or end with a hyphen.", nameof(domain));
                }
                if (!Regex.IsMatch(label, @"^[a-zA-Z0-9-]+$"))
                {
                    throw new ArgumentException("Invalid domain format. DNS labels can only contain alphanumeric characters and hyphens.", nameof(domain));
                }
                if (label.Contains("--"))
                {
                    throw new ArgumentException("Invalid domain format. DNS labels cannot contain consecutive hyphens.", nameof(domain));
                }
            }

            return sanitized;
        }

        /// <summary>
        /// DS_IS_DNS_NAME lookups require a fully qualified DNS-style name. A
        /// single-token NetBIOS name (e.g. "CORP") passed with this flag gets
        /// rejected by AD with NERR_DCNotFound / ERROR_INVALID_DOMAINNAME.
        /// </summary>
        internal static bool IsDnsStyleDomainName(string domain)
        {
            // A name counts as DNS-style only if it contains a dot, so "corp.local" passes and
            // "CORP" does not.
            return !string.IsNullOrWhiteSpace(domain) && domain.Contains(".");
        }
        /// <summary>
        /// Every exception, including validation errors, turns into false; a true result always
        /// comes with a non-blank name.
        /// </summary>
        public static bool TryGetDomainControllerDnsName(string domain, out string dcName)
        {
            dcName = null;
            try
            {
                dcName = GetDomainControllerDnsName(domain);
            }
            catch (Exception)
            {
                return false;
            }
            return !string.IsNullOrWhiteSpace(dcName);
        }
        public static string GetDomainControllerDnsName(string domain)
        {
            var sanitizedDomain = SanitizeDomain(domain);
            if (!IsDnsStyleDomainName(sanitizedDomain))
                throw new ArgumentException("Requires a DNS-style domain name; a single-label NetBIOS name cannot be resolved via DS_IS_DNS_NAME.", nameof(domain));

            IntPtr dcInfo;
            // DS_DIRECTORY_SERVICE_REQUIRED restricts the result to directory-service DCs, and
            // DS_RETURN_DNS_NAME asks for the DC name in DNS form.
            int returnCode = DsGetDcName(null, sanitizedDomain, IntPtr.Zero, null, DSGETDCNAME_FLAGS.DS_DIRECTORY_SERVICE_REQUIRED | DSGETDCNAME_FLAGS.DS_IS_DNS_NAME | DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME, out dcInfo);
            try
            {
                if (returnCode != ERROR_SUCCESS)
                    throw new Win32Exception(returnCode);

                // PtrToStructure fills a class instance in place, which is why the target is
                // created first.
                var domainControllerInfo = new DomainControllerInfo();
                Marshal.PtrToStructure(dcInfo, domainControllerInfo);
                var dcName = domainControllerInfo.DomainControllerName;

                if (string.IsNullOrWhiteSpace(dcName))
                    throw new InvalidOperationException("Domain controller name returned by DsGetDcName is null or empty");

                // The DC name comes back as a UNC-style "\\dc01.corp.local", so the two leading
                // backslashes are removed to give "dc01.corp.local".
                if (dcName.StartsWith("\\\\"))
                    dcName = dcName.Substring(2);

                if (!Regex.IsMatch(dcName, @"^[a-zA-Z0-9.-]+$"))
                    throw new InvalidOperationException($"Invalid domain controller name format returned: {dcName}");

                return dcName;
            }
            finally
            {
                // The buffer is freed even when the call failed or validation threw, but only if a
                // pointer came back.
                if (dcInfo != IntPtr.Zero)
                    NetApiBufferFree(dcInfo);
            }
        }

        /// <summary>
        /// Resolves the NetBIOS (flat) domain name for a given DNS domain name
        /// by issuing a DS_IS_DNS_NAME / DS_RETURN_FLAT_NAME call. Unlike
        /// GetDomainControllerDnsName this does not massage the returned DC name
        /// string (no UNC " \\" trimming), because DomainName in the returned
        /// DOMAIN_CONTROLLER_INFO is the AD domain's NetBIOS name directly, not
        /// an SMB path.
        /// </summary>
        public static string GetNetbiosNameForDomain(string dnsDomainName)
        {
            // Unlike the DNS lookup, this path does not require a dotted name, so a single label
            // passes validation.
            var sanitized = SanitizeDomain(dnsDomainName);

            IntPtr dcInfo;
            int returnCode = DsGetDcName(null, sanitized, IntPtr.Zero,
                null,
                DSGETDCNAME_FLAGS.DS_IS_DNS_NAME | DSGETDCNAME_FLAGS.DS_RETURN_FLAT_NAME, out dcInfo);
            try
            {
                if (returnCode != ERROR_SUCCESS)
                    throw new Win32Exception(returnCode);

                var domainControllerInfo = new DomainControllerInfo();
                Marshal.PtrToStructure(dcInfo, domainControllerInfo);
                var netbios = domainControllerInfo.DomainName;

                if (string.IsNullOrWhiteSpace(netbios))
                    throw new InvalidOperationException("NetBIOS domain name returned by DsGetDcName is null or empty");

                return netbios;
            }
            finally
            {
                if (dcInfo != IntPtr.Zero)
                    NetApiBufferFree(dcInfo);
            }
        }

    }
}
