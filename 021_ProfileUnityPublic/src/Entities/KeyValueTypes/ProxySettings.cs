/*
 * Proxy connection settings whose password is stored encrypted. OnUpdate AES-encrypts a non-empty
 * password and OnRetrieve decrypts it. Mask returns a mapped model with the password removed.
 */
using System;
using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Entity.Managers;

namespace ProfileUnity.Public.Entities.KeyValueTypes
{
    public class ProxySettings : IValue
    {
        public string Address { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public int Port { get; set; }
        public ProxyType Type { get; set; }
        public bool UseAuthentication { get; set; }
        public string Username { get; set; }

        public IValue Mask()
        {
            var model = this.MapTo<ProxySettings>();

            // Dropped entirely, not partly shown as in the Azure secrets.
            model.Password = null;

            return model;
        }

        public void OnRetrieve()
        {
            // Null or empty passwords normalise to null instead of being decrypted.
            Password = Password.IsNotEmpty() ? Password.AesDecrypt() : null;
        }

        public void OnUpdate()
        {
            Password = Password.IsNotEmpty() ? Password.AesEncrypt() : null;
        }
    }
}
