/*
 * Holds a shared, fixed list of four two-letter language codes.
 */
namespace ProfileUnity.Localization
{
    public class Supported
    {
        public Supported()
        {
        }
        /// <summary>
        /// Static, so every instance and caller sees the same array.
        /// </summary>
        public static string[] Languages = { "en", "de", "fr", "ja" };
    }
}
