using System;
using Ninject;
using ProfileUnity.AspNet;
using ProfileUnity.Public.Interfaces.Logger;

namespace ProfileUnity.Sdk
{
    /// <summary>
    /// Static logger for code without an injected ILogManager: writes through the host kernel's log
    /// manager, and does nothing before the kernel is set.
    /// </summary>
    public static class AppLogger
    {
        private static ILogManager LogManager => ProuHost.Kernel?.Get<ILogManager>();

        public static void Warn(string message) => LogManager?.Warn(message);

        public static void Error(string message) => LogManager?.Error(message);

        public static void Error(Exception exception) => LogManager?.Error(exception);
    }
}
