using System;

namespace ProfileUnity.AspNet.Exceptions
{
    public class CertificateImportException : Exception
    {
        public CertificateImportException() { }
    }
}
