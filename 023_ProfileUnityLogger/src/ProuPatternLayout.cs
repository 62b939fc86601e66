/*
 * Builds the banner text that starts and ends each log file written with this layout, which the
 * rolling file appender in LogManager uses. log4net reads Header when it opens a file and Footer
 * when it closes one, so both strings are rebuilt on each read with the current time and machine
 * details. Header lines go through SafeGet, so one failing lookup costs only its own line; an
 * outer catch in each banner method falls back to a single line.
 */
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Utility;
using System;
using System.Linq;
using System.Security.Principal;

namespace ProfileUnity.Logger
{
    /// <summary>
    /// Class that inherits PatternLayout and introduces Header and Footer properties
    /// </summary>
    internal class ProuPatternLayout : log4net.Layout.PatternLayout
    {
        #region Private Methods

        /// <summary>
        /// Used at the end of the log to add some information
        /// </summary>
        private string FooterInfo()
        {
            try
            {
                var footerHeader = "ProfileUnity STOPPING";
                // Titles longer than 54 characters are cut so that, with the two added spaces, at
                // least three '=' remain on each side of the 62-character rule.
                footerHeader = " {0} ".F(footerHeader.Length > 54 ? footerHeader[..54] : footerHeader);
                // Half the missing width goes on the left, rounded down: " ProfileUnity STOPPING "
                // is 23 characters, (62 - 23) / 2 = 19 '=' go left, and PadRight then adds the
                // other 20.
                footerHeader = footerHeader.PadLeft(footerHeader.Length + (62 - footerHeader.Length) / 2, '=');
                footerHeader = footerHeader.PadRight(62, '=');

                // The date line here is not wrapped in SafeGet, so if it throws, the whole footer
                // is replaced by the single line in the catch.
                return ""
                + footerHeader + Environment.NewLine
                + "DateTime: {0}".F(DateTime.Now.ToPreferredLabel()) + Environment.NewLine
                + footerHeader + Environment.NewLine
                + Environment.NewLine;
            }
            catch (Exception e)
            {
                return "ProfileUnity STOPPING (header error: " + e.Message + ")" + Environment.NewLine;
            }
        }

        /// <summary>
        /// Helper method to safely print one header label/value pair.
        /// Never throws - returns an error indicator instead.
        /// </summary>
        private static string SafeGet(string label, Func<string> getter)
        {
            // A getter that throws yields "label: [error: message]" instead, so the lines after it
            // in the header are still written.
            try { return "{0}: {1}".F(label, getter()) + Environment.NewLine; }
            catch (Exception e) { return "{0}: [error: {1}]".F(label, e.Message) + Environment.NewLine; }
        }

        /// <summary>
        /// Used at the top of the log to add some information
        /// </summary>
        private string HeaderInfo()
        {
            try
            {
                var headerHeader = "ProfileUnity STARTING";
                headerHeader = " {0} ".F(headerHeader.Length > 54 ? headerHeader[..54] : headerHeader);
                headerHeader = headerHeader.PadLeft(headerHeader.Length + (62 - headerHeader.Length) / 2, '=');
                headerHeader = headerHeader.PadRight(62, '=');

                return ""
                + headerHeader + Environment.NewLine
                + SafeGet("Version", () => "{0} {1}".F(EnvironmentUtility.AssemblyTitle, EnvironmentUtility.ProductVersion))
                + SafeGet("FQDN", () => "{0} [{1}]".F(EnvironmentUtility.Fqdn, EnvironmentUtility.IpAddresses.FirstOrDefault()))
                + SafeGet("OS", () => "{0} {1}".F(EnvironmentUtility.OsName, EnvironmentUtility.OsVersion))
                + SafeGet("Is 64 Bit OS", () => EnvironmentUtility.Is64BitOs.ToString())
                + SafeGet("Logical Processor Count", () => Environment.ProcessorCount.ToString())
                + SafeGet("Installed RAM", () => EnvironmentUtility.GetSystemMemoryInstalled())
                + SafeGet("Domain Name", () => EnvironmentUtility.DomainName)
                + SafeGet("Domain Controller IP", () => EnvironmentUtility.DomainControllerIpAddress)
                + SafeGet("User", () => "{0}\\{1}".F(EnvironmentUtility.UserDomainName, EnvironmentUtility.UserName))
                + SafeGet("Service Running under", () =>
                {
                    // The using declaration disposes the identity when the lambda returns.
                    using var windowsIdentity = WindowsIdentity.GetCurrent();
                    // User can be null, in which case "unknown" is shown and the Local System test
                    // below is false.
                    var userSid = windowsIdentity.User?.ToString() ?? "unknown";
                    return $"{windowsIdentity.Name} - {userSid} - Is Local System service account: {userSid == "S-1-5-18"}";
                })
                + SafeGet("DateTime", () => DateTime.Now.ToPreferredLabel())
                + headerHeader + Environment.NewLine;
            }
            catch (Exception e)
            {
                // Reached only if code outside the SafeGet calls throws, such as the banner
                // padding.
                return "ProfileUnity STARTING (header error: " + e.Message + ")" + Environment.NewLine;
            }
        }
        #endregion Private Methods

        #region Overrides
        /// <summary>
        /// Overrides the footer to add in our information.
        /// </summary>
        public override string Footer => FooterInfo();

        /// <summary>
        /// Overrides the header to add in our information.
        /// </summary>
        public override string Header => HeaderInfo();
        #endregion Overrides
    }
}
