/*
 * Turns four request facts into a pre-authentication decision, checked in order. Enforcement off
 * or an already authenticated caller skips. A missing certificate is denied, and outside gov mode
 * so is a missing service account. Otherwise the certificate goes on to validation and login.
 */
namespace ProfileUnity.AspNet.AspNetCustomization.MiddleWare
{
    public static class ClientCertificatePreAuthPolicy
    {
        public static ClientCertificatePreAuthDecision Evaluate(
            bool enforceClientCertificate,
            bool isAuthenticated,
            bool isGovMode,
            bool hasClientCertificate,
            bool hasServiceAccount)
        {
            if (!enforceClientCertificate || isAuthenticated)
            {
                return ClientCertificatePreAuthDecision.Skip;
            }

            if (!hasClientCertificate)
            {
                return ClientCertificatePreAuthDecision.DenyMissingCertificate;
            }

            if (!isGovMode && !hasServiceAccount)
            {
                return ClientCertificatePreAuthDecision.DenyMissingServiceAccount;
            }

            return ClientCertificatePreAuthDecision.ValidateAndLogin;
        }
    }
}
