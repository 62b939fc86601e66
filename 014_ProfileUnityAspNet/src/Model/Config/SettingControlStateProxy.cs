using ProfileUnity.Public.Entities.Modules;

namespace ProfileUnity.AspNet.Model.Config
{
    /// <summary>
    /// Generic configuration setting created when viewing a tile since we can't intelligently know which
    /// type of configuration setting is being handled.
    /// </summary>
    internal class SettingControlStateProxy
    {
        /// <summary>
        /// The wrapped state is kept read-only, so every property reflects the live object rather
        /// than a copy taken at construction.
        /// </summary>
        private readonly SettingControlState _settingControlState;

        /// <summary>
        /// Constructor
        /// </summary>
        public SettingControlStateProxy(SettingControlState settingControlState)
        {
            _settingControlState = settingControlState;
        }

        /// <summary>
        /// The null-conditional reads let a proxy built around a null state yield null for both
        /// values instead of throwing.
        /// </summary>
        public string Id => _settingControlState?.Id;
        public object UserInputValue => _settingControlState?.UserInputValue;
    }
}
