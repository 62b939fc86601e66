/*
 * Declares the single entry point used when the host runs as a Windows service.
 */
namespace ProfileUnity.Host.Service
{
    interface IWindowsService
    {
        void Run();
    }
}
