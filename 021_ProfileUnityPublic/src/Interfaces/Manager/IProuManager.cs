/*
 * Three manager contracts: IProuManager exposes typed Settings, IProuServiceManager adds Start,
 * Stop and Restart, and IManagerRestartRequired is a separate flag that managers combine with
 * them. The settings type is covariant (out), so a manager of derived settings converts to one of
 * base settings.
 */
#region
using ProfileUnity.Public.Interfaces.Settings;

#endregion

namespace ProfileUnity.Public.Interfaces.Manager
{
    public interface IManagerRestartRequired
    {
        bool RestartRequired { get; }
    }

    public interface IProuManager<out TProuSettings> 
        where TProuSettings : IProuSettings
    {
        TProuSettings Settings { get; }
    }

    public interface IProuServiceManager<out TProuSettings> : IProuManager<TProuSettings> 
        where TProuSettings : IProuSettings
    {
        void Restart();
        void Start();
        void Stop();
    }
}
