/*
 * Turns an X509 certificate into plain fields: subject, issuer, UTC validity dates and a
 * colon-separated SHA-256 fingerprint.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ProfileUnity.AspNet.Model.Server.Setting
{
    public class ServedCertificateProxy
    {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public string Sha256Fingerprint { get; set; }

        /// <summary>
        /// Both validity dates are converted to UTC so the values do not depend on the server's
        /// local time zone.
        /// </summary>
        public static ServedCertificateProxy From(X509Certificate2 certificate) => new ServedCertificateProxy
        {
            Subject = certificate.Subject,
            Issuer = certificate.Issuer,
            NotBefore = certificate.NotBefore.ToUniversalTime(),
            NotAfter = certificate.NotAfter.ToUniversalTime(),
            Sha256Fingerprint = FormatFingerprint(certificate.GetCertHashString(HashAlgorithmName.SHA256))
        };

        /// <summary>
        /// Splits the hex string into two-character pairs and joins them upper-cased, e.g. "a1b2c3"
        /// becomes "A1:B2:C3". Integer division drops a trailing odd character.
        /// </summary>
        internal static string FormatFingerprint(string hex)
        {
            var pairs = new string[hex.Length / 2];
            for (var i = 0; i < pairs.Length; i++)
                pairs[i] = hex.Substring(i * 2, 2);
            return string.Join(":", pairs).ToUpperInvariant();
        }
    }
}
