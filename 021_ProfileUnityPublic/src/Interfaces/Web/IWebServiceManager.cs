/*
 * Manager with settings that runs the web service: it exposes its base URI, SSL flag, state and
 * mode, and starts, restarts or stops it.
 */
using System;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;

namespace ProfileUnity.Public.Interfaces.Web
{
    public interface IWebServiceManager : IProuServiceManager<IWebProuSettings>, IManagerRestartRequired
    {

        Uri BaseUri { get; }
        bool EnableSsl { get; }
        ManagerState State { get; }
        WebServiceMode WebServiceMode { get; }
        IMiscellaneousSettings MiscellaneousSettings { get; }

        /// <summary>
        /// Restart and Start both take a flag for forcing a certificate overwrite.
        /// </summary>
        void Restart(bool forceCertificateOverwrite);
        void Start(bool forceCertificateOverwrite);

        void StopForRestart();

        event EventHandler<ManagerState> StateChange;

        void UpdateCachedAuthDomain();
    }
}
