using System;
using ProfileUnity.Public;
using ProfileUnity.Public.Attributes;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.EventArgs;
using ProfileUnity.Public.Interfaces.Settings;
namespace ProfileUnity.Audit.Setting
{
    /// <summary>
    /// Enable starts true and DaysToKeep starts at 120 until a stored value replaces them.
    /// </summary>
    public class AuditProuSettings : IAuditProuSettings
    {
        private bool _enable = true;

        #region Global properties

        /// <summary>
        /// Enables auditing. This value is global in the database for all servers, since the audit database is common to all servers.
        /// </summary>
        [GlobalSetting]
        public bool Enable
        {
            get => _enable;
            set
            {
                // Unchanged values return early, so setting the current value is a no-op.
                if (_enable.Equals(value)) return;
                _enable = value;
            }
        }

        /// <summary>
        /// Days to keep audit events. This prevents unconstrained growth of the audit database. This value is global in the database to avoid varying configurations in different servers.
        /// </summary>
        [GlobalSetting]
        public uint DaysToKeep { get; set; } = 120u;

        #endregion

        #region Event declarations

        //Raised when saved
        public event EventHandler Saved;
        public event EventHandler<DatabaseKeyValueEventArgs> SaveRequested;

        #endregion

        /// <summary>
        /// Invokes a save event
        /// </summary>
        public void Save(DatabaseKeyName keyName, string customKeyName)
        {
            // Listeners run synchronously and in order, and they do the storing; Saved fires only
            // after all of them return. If a listener throws, Saved is not raised. With no
            // listeners, nothing is stored but Saved still fires.
            SaveRequested?.Invoke(this, new DatabaseKeyValueEventArgs { DatabaseKeyName = keyName, CustomKeyName = customKeyName });
            // Passes null rather than EventArgs.Empty, so handlers must not dereference the args.
            Saved?.Invoke(this, null);
        }
    }
}
