using System.Collections.Generic;

namespace ProfileUnity.Public.Interfaces.FileSystem.Registry
{
    /// <summary>
    /// Result of ParseRegistryFile; the key list keeps the parsed entries of one .reg file.
    /// </summary>
    public interface IRegistryFile
    {
        /// <summary>
        /// This .reg file path and filename
        /// </summary>
        string File { get; set; }

        /// <summary>
        /// Represents the file object format of .reg
        /// </summary>
        IList<IRegistryKey> RegistryKeys { get; set; }
    }
}
