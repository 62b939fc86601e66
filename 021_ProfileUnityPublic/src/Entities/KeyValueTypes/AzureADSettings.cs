/*
 * Holds the Azure AD app registrations and keeps their client secrets encrypted at rest. OnUpdate
 * encrypts each secret unless it already decrypts to a non-empty value. Mask decrypts the secrets
 * on the object MapTo returns and then cuts them down for display. TryDecryptClientSecret is the
 * shared helper that decrypts in place, leaving alone any value that cannot be decrypted.
 * OnRetrieve leaves the secrets encrypted.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;
using ProfileUnity.Public.Extensions;

namespace ProfileUnity.Public.Entities.KeyValueTypes
{
    public class AzureADSettings : IValue
    {
        public IList<AzureAppRegistration> AppRegistrations { get; set; }
        /// <summary>
        /// Masking works on a mapped copy and returns it, so the stored secrets on this instance
        /// are kept. With a secret longer than three characters, the first three are kept and
        /// asterisks added; a shorter one is kept whole plus the asterisks.
        /// </summary>
        public IValue Mask()
        {
            var model = this.MapTo<AzureADSettings>();

            if (model.AppRegistrations != null)
            {
                foreach (AzureAppRegistration appRegistration in model.AppRegistrations)
                {
                    if (!string.IsNullOrEmpty(appRegistration.ClientSecret))
                    {
                        // Decrypts every registration on model, not just this one, so the prefix
                        // below is taken from the plain text whenever decryption succeeds.
                        model.TryDecryptClientSecret();
                        if (appRegistration.ClientSecret.Length > 3)
                            appRegistration.ClientSecret = appRegistration.ClientSecret.Substring(0, 3);
			            appRegistration.ClientSecret += "******************";
                    }
                }
            }

            return model;
        }

        public void OnRetrieve()
        {
        }

        public void OnUpdate()
        {
            // A null list is left as is; an empty list makes the loop do nothing.
            if (AppRegistrations == null) return;
            foreach (AzureAppRegistration appRegistration in AppRegistrations)
            {
                // A secret that AES-decrypts to a non-empty value counts as already encrypted and
                // is kept unchanged.
                try
                {
                    var clientSecretDecrypted = appRegistration.ClientSecret.AesDecrypt();
                    if (string.IsNullOrEmpty(clientSecretDecrypted))
                        appRegistration.ClientSecret = appRegistration.ClientSecret.AesEncrypt();
                }
                catch
                {
                    try
                    {
                        // Second format: a value readable by Decrypt(true) with a non-empty result
                        // is also kept as it is, not re-encrypted with AES.
                        var clientSecretDecrypted = appRegistration.ClientSecret.Decrypt(true);
                        if (string.IsNullOrEmpty(clientSecretDecrypted))
                            appRegistration.ClientSecret = appRegistration.ClientSecret.AesEncrypt();
                    }
                    catch
                    {
                        // Neither decryption worked, so the value is taken as plain text and
                        // AES-encrypted.
                        appRegistration.ClientSecret = appRegistration.ClientSecret.AesEncrypt();
                    }
                }
            }
        }

        /// <summary>
        /// Runs on AppRegistrations without a null check, so callers check it first, as Mask does.
        /// </summary>
        private void TryDecryptClientSecret()
        {
            foreach (AzureAppRegistration appRegistration in AppRegistrations)
            {
                try
                {
                    if (appRegistration.ClientSecret.IsNotEmpty())
                        appRegistration.ClientSecret = appRegistration.ClientSecret.AesDecrypt();
                }
                catch (Exception ex)
                {
                    // Bad key, padding or Base64 leaves the secret unchanged; any other exception
                    // propagates.
                    if (ex is CryptographicException || ex is FormatException)
                        appRegistration.ClientSecret = appRegistration.ClientSecret;
                    else
                        throw;
                }
            }
        }
    }
}
