using System;
using System.Collections.Generic;

namespace ProfileUnity.AspNet.AspNetCustomization
{
    /// <summary>
    /// Pure (no DB / static state) policy for the server setting GET endpoint.
    /// Isolated here so the allowlist can be unit-tested without spinning up a
    /// database or touching process-global configuration state.
    /// </summary>
    /// <remarks>
    /// Only the values in the allowlist are readable without an admin session.
    /// </remarks>
    public static class SettingReadPolicy
    {
        /// <summary>
        /// Settings exposed pre-login. All other settings require admin.
        /// </summary>
        private static readonly HashSet<string> _readableWithoutAdmin = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "ActiveDirectory/DeploymentPath",
            "ProfileDisk/DeploymentPath",
            "ActiveDirectory/SearchableDomains"
        };

        /// <returns>true if a session-less caller can read this setting/property</returns>
        public static bool IsReadableWithoutAdmin(string setting, string property)
        {
            if (string.IsNullOrWhiteSpace(setting) || string.IsNullOrWhiteSpace(property))
                return false;

            return _readableWithoutAdmin.Contains($"{setting.Trim()}/{property.Trim()}");
        }
    }
}
