/*
 * Get builds a new LegacyScriptHelper on every read, so separate chains never share one instance.
 */
namespace ProfileUnity.Legacy.Script
{
    internal static class ScriptHelper
    {
        public static IScriptHelper Get => new LegacyScriptHelper();
    }
}
