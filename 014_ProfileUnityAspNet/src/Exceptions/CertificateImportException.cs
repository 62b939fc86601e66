/*
 * An exception that takes no arguments; its message is always the localized WmCannotBeNullOrBlank
 * text formatted with "Certificate file".
 */
using System;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.AspNet.Exceptions
{
    public class CertificateImportException : Exception
    {
        public CertificateImportException() : base(Res.WmCannotBeNullOrBlank.F("Certificate file")) { }
    }
}
