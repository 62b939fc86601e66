/*
 * SAML identity-provider and certificate settings. Only the local PFX certificate password is
 * treated as secret. OnUpdate AES-encrypts it when non-empty and OnRetrieve decrypts it, with
 * empty values becoming null. Mask returns a mapped model whose password is null, and every other
 * field is passed through.
 */
using ProfileUnity.Public.Enums;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;

namespace ProfileUnity.Public.Entities.KeyValueTypes
{
    public class SamlSettings : IValue
    {
        public string IdpLogoutUrl { get; set; }
        public string IdpName { get; set; }
        public string IdpSignOnUrl { get; set; }
        public string IdentifierEntityId { get; set; }
        public string LocalCertificateThumbprint { get; set; }
        public string LocalPfxCertificateFile { get; set; }
        public string LocalPfxCertificatePassword { get; set; }
        public bool MustMatchActiveDirectory { get; set; }
        public string PartnerCertificateFile { get; set; }
        public string PartnerCertificateThumbprint { get; set; }
        /// <summary>
        /// Starts as true, so a new instance adds users unless this is turned off.
        /// </summary>
        public bool AutoAddUser { get; set; } = true;

        public  IValue Mask()
        {
            var model = this.MapTo<SamlSettings>();

            // Certificate thumbprints and file paths stay visible; only the password is cleared.
            model.LocalPfxCertificatePassword = null;

            return model;
        }

        public  void OnRetrieve()
        {
            LocalPfxCertificatePassword = LocalPfxCertificatePassword.IsNotEmpty() ? LocalPfxCertificatePassword.AesDecrypt() : null;
        }

        public  void OnUpdate()
        {
            // Runs on whatever value is in the property, with no check that it is already
            // encrypted.
            LocalPfxCertificatePassword = LocalPfxCertificatePassword.IsNotEmpty() ? LocalPfxCertificatePassword.AesEncrypt() : null;
        }
    }
}
