using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FileSystem.Registry
{
    /// <summary>
    /// Represents a registry key
    /// </summary>
    public interface IRegistryKey
    {
        /// <summary>
        /// Registry Key Path
        /// </summary>
        string RegistryKeyPath { get; set; }

        /// <summary>
        /// True if the entire key has to be deleted otherwise false
        /// </summary>
        bool Remove { get; set; }

        /// <summary>
        /// A comma-delimited list of registry values to remove but retain the key
        /// </summary>
        IList<string> RemoveValues { get; set; }

        /// <summary>
        /// The registry "DWORD" value type is a key with a hex(base 16) value.
        /// </summary>
        IDictionary<string, string> Dwords { get; set; }

        /// <summary>
        /// The registry "QWORD" value type is a key with a hex(base 16) value.
        /// </summary>
        IDictionary<string, string> Qwords { get; set; }

        /// <summary>
        /// The registry "REG_SZ"value type is the standard key type. Basically normal text.
        /// </summary>
        IDictionary<string, string> Strings { get; set; }

        /// <summary>
        /// The registry "REG_EXPAND_SZ" value type expands environment variables.Note that you must add these variables as %. 
        /// Here's an example:us%USERNAME%, which shows up as usAdministrator in the registry.
        /// </summary>
        IDictionary<string, string> ExpandableStrings { get; set; }

        /// <summary>
        /// The registry "REG_MULTI_SZ" is a field which is a list of values. Separate each list item with "\0" (no quotes).
        /// You can also use this field to concatenate the values of multiple values like you do in batch files.
        /// </summary>
        IDictionary<string, string> MultiStrings { get; set; }

        /// <summary>
        /// The registry "REG_BINARY" value type is a key with a hex(base 16) value.
        /// If there are multiple binary values in the registry hive file, you must separate each with a comma followed by a space "," otherwise the settings will not apply.
        /// </summary>
        IDictionary<string, string> Binaries { get; set; }
    }
}
