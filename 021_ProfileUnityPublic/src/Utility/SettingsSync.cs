/*
 * Exposes one static lock object for code that must serialize settings access.
 */
namespace ProfileUnity.Public.Utility
{
    public static class SettingsSync
    {
        public static readonly object SettingsLock = new object();
    }
}
