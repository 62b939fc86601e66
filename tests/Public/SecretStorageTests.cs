using GARRETEC.Public.Extensions;
using ProfileUnity.Public.Entities.KeyValueTypes;
using ProfileUnity.Public.Utility;

namespace ProfileUnity.Tests.Public
{
    public class SecretStorageTests
    {
        [Fact]
        public void ProxyPasswordIsStoredEncryptedAndReadBack()
        {
            var settings = new ProxySettings { Password = "pr0xy-secret" };

            settings.OnUpdate();
            var stored = settings.Password;
            settings.OnRetrieve();

            Assert.NotEqual("pr0xy-secret", stored);
            Assert.Equal("pr0xy-secret", settings.Password);
            // Upgrade scripts tell a plain stored value from an encrypted one by the decrypt failing.
            Assert.ThrowsAny<Exception>(() => "pr0xy-secret".AesDecrypt());
        }

        [Fact]
        public void LocalUserPasswordMatchesOnlyItsOwnHash()
        {
            var hash = HashUtility.CreateHash("Admin#2024");

            Assert.True(HashUtility.ValidatePassword("Admin#2024", hash));
            Assert.False(HashUtility.ValidatePassword("admin#2024", hash));
            Assert.False(HashUtility.ValidatePassword("Admin#2024", "not-a-hash"));
            Assert.False(HashUtility.CheckComplexity("admin2024"));
        }
    }
}
