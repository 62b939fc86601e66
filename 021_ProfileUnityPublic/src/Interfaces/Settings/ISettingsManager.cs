/*
 * Exposes current settings, writes them and raises Written; TProuSettings is covariant, so
 * managers of derived settings fit a base type.
 */
using System;

namespace ProfileUnity.Public.Interfaces.Settings
{
    public interface ISettingsManager<out TProuSettings> where TProuSettings : IProuSettings
    {
        TProuSettings Settings { get; }
        void WriteSettings();
        // ReSharper disable once EventNeverSubscribedTo.Global
        event EventHandler Written;
    }
}
