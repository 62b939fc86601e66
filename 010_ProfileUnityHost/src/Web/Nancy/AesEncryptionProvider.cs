/*
 * Encrypts strings with AES under one key taken from the injected key generator, and decrypts them
 * back. Encrypt draws a fresh random IV on each call and puts it in front of the ciphertext before
 * Base64 encoding. Decrypt splits that IV off the front and uses it with the same key, so text
 * round-trips only through an instance holding the same key bytes.
 */
using System;
using System.Security.Cryptography;
using System.Text;

using Nancy.Cryptography;

namespace ProfileUnity.Host.Web.Nancy
{
    public class AesEncryptionProvider : IEncryptionProvider
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public AesEncryptionProvider(IKeyGenerator keyGenerator)
        {
            // 32 bytes gives a 256-bit AES key, which stays fixed for the life of this instance.
            this.key = keyGenerator.GetBytes(32);
            this.iv = keyGenerator.GetBytes(16);
        }

        public string Encrypt(string data)
        {
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                aes.Key = this.key;
                aes.GenerateIV();
                byte[] messageIv = aes.IV;

                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(data);
                    byte[] encrypted = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
                    // The layout is IV then ciphertext: a 5-byte string pads to one 16-byte block,
                    // giving 32 bytes and a 44-character Base64 result.
                    byte[] output = new byte[messageIv.Length + encrypted.Length];
                    Buffer.BlockCopy(messageIv, 0, output, 0, messageIv.Length);
                    Buffer.BlockCopy(encrypted, 0, output, messageIv.Length, encrypted.Length);
                    return Convert.ToBase64String(output);
                }
            }
        }

        public string Decrypt(string data)
        {
            try
            {
                using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
                {
                    byte[] input = Convert.FromBase64String(data);
                    // BlockSize is 128 bits, so the IV prefix is 16 bytes; input no longer than
                    // that holds no ciphertext.
                    int ivLength = aes.BlockSize / 8;
                    if (input.Length <= ivLength)
                    {
                        return string.Empty;
                    }

                    byte[] messageIv = new byte[ivLength];
                    Buffer.BlockCopy(input, 0, messageIv, 0, ivLength);

                    using (ICryptoTransform decryptor = aes.CreateDecryptor(this.key, messageIv))
                    {
                        byte[] decrypted = decryptor.TransformFinalBlock(input, ivLength, input.Length - ivLength);
                        return Encoding.UTF8.GetString(decrypted);
                    }
                }
            }
            catch (FormatException)
            {
                // Malformed Base64, or a wrong key or padding, yields an empty string instead of
                // an exception.
                return string.Empty;   
            }
            catch (CryptographicException)
            {
                return string.Empty;
            }
        }
    }
}
