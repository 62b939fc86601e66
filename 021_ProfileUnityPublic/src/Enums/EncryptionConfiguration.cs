/*
 * Encryption states as distinct bit values, where None and Encrypted alias NotConfigured and
 * Updated.
 */
namespace ProfileUnity.Public.Enums
{
    public enum EncryptionConfiguration : int
    {
        Configured = 1,
        NotConfigured = 2,
        Updated = 4,
        None = NotConfigured, Encrypted = Updated
    }
}
