/*
 * Mutable event data naming a database key by enum value and custom name.
 */
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Public.EventArgs
{
    public class DatabaseKeyValueEventArgs : System.EventArgs
    {
        public DatabaseKeyName DatabaseKeyName { get; set; }
        public string CustomKeyName { get; set; }
    }
}
