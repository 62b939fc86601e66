/*
 * Declares a startup service that is run with an error callback and can be stopped later.
 */
using System;

namespace ProfileUnity.Host.Service.Initialize
{
    interface IInitializeService
    {
        void Run(Action onErrorCallback);

        void Stop();
    }
}
