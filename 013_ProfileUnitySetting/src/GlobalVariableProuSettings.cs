/*
 * Holds a name-to-value map of global variables as one global setting. Save raises SaveRequested
 * with the key names, then Saved.
 */
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace ProfileUnity.Setting
{
    public class GlobalVariableProuSettings : IGlobalVariableProuSettings
    {
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        private Dictionary<string, string> _variables;

        [GlobalSetting]
        public Dictionary<string, string> Variables
        {
            // The getter creates an empty dictionary on first read, and again after null is
            // assigned, so callers can add entries without a null check; a dictionary created here
            // uses the default case-sensitive comparer.
            get => _variables ??= new Dictionary<string, string>();
            set => _variables = value;
        }

        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs
            {
                DatabaseKeyName = keyName,
                CustomKeyName = customKeyName
            });

            Saved?.Invoke(this, null);
        }
    }
}
