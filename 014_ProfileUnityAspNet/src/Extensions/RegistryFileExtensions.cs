/*
 * Turns a parsed .reg file into an ordered list of Registry settings, one key at a time. The hive
 * comes from the first segment of each key path, and an unknown hive stops the whole import with
 * RegistryImportException. Sequence numbers run over the whole file, so entries keep the order
 * they were produced in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.AspNet.Exceptions;
using ProfileUnity.Public.Entities.Modules;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.FileSystem.Registry;

namespace ProfileUnity.AspNet.Extensions
{
    public static class RegistryFileExtensions
    {
        /// <summary>
        /// The registry settings a .reg file stands for, key by key: a removed key gives a
        /// Delete Key, a key without values an Add Key, a removed value a Delete Value and every
        /// other value an Add Value of its type. The default value ("@") has an empty name.
        /// </summary>
        public static IList<Registry> RegistryFileToRegistryEntries(this IRegistryFile registryFile)
        {
            var entries = new List<Registry>();
            foreach (var key in registryFile.RegistryKeys)
            {
                // Splits only at the first backslash, e.g. "X\Software\A" gives ["X",
                // "Software\A"]; a path with no backslash has one part and gives an empty key.
                var parts = key.RegistryKeyPath.Split('\\', 2);
                // The nullable cast lets FirstOrDefault return null instead of the enum's default
                // member, so an unmatched hive reaches the throw.
                var hive = Enum.GetValues<RegistryHiveType>().Cast<RegistryHiveType?>().FirstOrDefault(h => h.Value.GetName().EqualsIc(parts[0]))
                           ?? throw new RegistryImportException($"Unknown registry hive '{parts[0]}'.");
                var keyPath = parts.Length > 1 ? parts[1] : "";

                // Sequence is the list count before the add, so entries are numbered 0, 1, 2...
                // across all keys in the file.
                void Add(RegistryActionType action, RegistryDataType dataType, string value, string data) => entries.Add(new Registry
                {
                    Action = action, DataType = dataType, Hive = hive, Key = keyPath, Value = value == "@" ? "" : value, Data = data,
                    Sequence = entries.Count
                });

                if (key.Remove)
                {
                    // A removed key gives only the Delete Key entry; any values listed under it
                    // are ignored.
                    Add(RegistryActionType.DeleteKey, RegistryDataType.Sz, "", "");
                    continue;
                }

                var values = new[]
                {
                    (RegistryDataType.Sz, key.Strings), (RegistryDataType.ExpandSz, key.ExpandableStrings), (RegistryDataType.MultiSz, key.MultiStrings),
                    (RegistryDataType.Dword, key.Dwords), (RegistryDataType.Qword, key.Qwords), (RegistryDataType.Binary, key.Binaries)
                };
                // Value deletions come before the key's additions in the sequence.
                foreach (var name in key.RemoveValues)
                    Add(RegistryActionType.DeleteValue, RegistryDataType.Sz, name, "");
                // Additions are grouped by type in the fixed order of the array above, not in the
                // order they appear in the file.
                foreach (var (dataType, typedValues) in values)
                    foreach (var value in typedValues)
                        Add(RegistryActionType.Create, dataType, value.Key, value.Value);
                // Add Key is emitted only when the key has no values to add or remove.
                if (key.RemoveValues.Count == 0 && values.All(v => v.Item2.Count == 0))
                    Add(RegistryActionType.AddKey, RegistryDataType.Sz, "", "");
            }
            return entries;
        }
    }
}
