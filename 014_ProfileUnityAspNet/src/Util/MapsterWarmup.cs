/*
 * Precompiles object mappings at startup so the first requests do not have to build them. Warmup
 * resolves the logger, runs WarmupMappings as a thread-pool task, and waits up to 30 seconds;
 * after a timeout the task keeps running in the background. WarmupMappings resolves the clone
 * manager and then runs four helpers in turn. Each helper times and logs its own step and catches
 * its own errors, so one failed mapping does not stop the others. The logger may be null
 * throughout, and every log call checks for that first.
 */
using System;
using System.Diagnostics;
using Ninject;
using ProfileUnity.Public.Entities;
using ProfileUnity.Public.Interfaces.Clone;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.Manager;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.AspNet.Controllers.Api.Server;
using ProfileUnity.AspNet.Manager.Config;
using ProfileUnity.AspNet.Model.Server.Setting;
using ProfileUnity.AspNet.Model.Login;

namespace ProfileUnity.AspNet.Util
{
    /// <summary>
    /// Pre-compiles Mapster mappings at application startup to avoid lazy compilation during first request
    /// </summary>
    public static class MapsterWarmup
    {
        /// <summary>
        /// Warms up Mapster type mappings by pre-compiling common type conversions
        /// </summary>
        public static void Warmup(Ninject.IKernel kernel)
        {
            // Stays null if the kernel cannot supply a logger; the empty catch then lets warmup
            // run with all logging skipped.
            ILogManager logManager = null;
            try
            {
                logManager = kernel.Get<ILogManager>();
            }
            catch
            {
                // Ignore, simple logging system
            }

            // Run warmup on a background thread.
            var warmupTask = System.Threading.Tasks.Task.Run(
                () => WarmupMappings(kernel, logManager));

            // Give warmup a bounded chance to finish before startup continues.
            // If it doesn't finish we move on and let warmup finish in the background.
            const int WarmupTimeoutSeconds = 30;
            try
            {
                // Wait returns false on timeout and throws an AggregateException if the task
                // faulted within the window. The helpers catch their own errors, so a fault
                // reaching here comes from resolving the clone manager in WarmupMappings.
                if (!warmupTask.Wait(TimeSpan.FromSeconds(WarmupTimeoutSeconds)))
                {
                    logManager?.Warn(
                        $"Mapster warmup timed out after {WarmupTimeoutSeconds}s; continuing startup. " +
                        "First request(s) may pay lazy-compile cost until the background task finishes.");

                    // Observe the eventual completion/failure so the task's
                    // exception (if any) is not reported as an unobserved task
                    // exception in the logs.
                    warmupTask.ContinueWith(t => t.Exception,
                        System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (AggregateException agg)
            {
                // Reports the first inner exception's message, falling back to the aggregate's own
                // message when there is no inner exception.
                var inner = agg.InnerException ?? agg;
                logManager?.Warn("Mapster warmup failed: " + inner.Message);
            }
            catch (Exception ex)
            {
                // Catches anything else Wait throws; since nothing is rethrown, startup continues
                // whatever happens during warmup.
                logManager?.Warn("Mapster warmup failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the four warmup steps in a fixed order and logs the total time when a logger is
        /// present.
        /// </summary>
        private static void WarmupMappings(Ninject.IKernel kernel, ILogManager logManager)
        {
            // Resolved outside any try, so a failure here faults the whole task and skips all four
            // helpers.
            var cloneManager = kernel.Get<ICloneManager>();
            var totalTimer = Stopwatch.StartNew();

            if (logManager != null)
            {
                logManager.Debug("[PERF] Mapster warmup starting...");
            }

            // Pre-compile IHostProuSettings → ProuSettingsReadProxy
            WarmupProuSettingsMapping(kernel, cloneManager, logManager);

            // Pre-compile Configuration mappings
            WarmupConfigurationMappings(cloneManager, logManager);

            // Pre-compile IWebProuSettings → RenderSettings
            WarmupRenderSettingsMapping(kernel, cloneManager, logManager);

            // Pre-compile IProfileDiskProuSettings → ProfileDiskSettings
            WarmupProfileDiskSettingsMapping(kernel, cloneManager, logManager);

            // The total includes resolving each settings object as well as the precompiles, and it
            // is logged even when some helpers failed.
            totalTimer.Stop();
            if (logManager != null)
            {
                logManager.Debug($"[PERF] Mapster warmup completed in {totalTimer.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// Resolves the host settings, precompiles a mapping from their concrete type to
        /// ProuSettingsReadProxy, and logs either the elapsed time or the exception message.
        /// </summary>
        private static void WarmupProuSettingsMapping(Ninject.IKernel kernel, ICloneManager cloneManager, ILogManager logManager)
        {
            try
            {
                var timer = Stopwatch.StartNew();
                var hostSettings = kernel.Get<IHostProuSettings>();
                // The runtime type of the resolved instance is used as the source, not the
                // IHostProuSettings interface, so the mapping is compiled for the concrete type
                // the kernel returns.
                var sourceType = ((object)hostSettings).GetType();
                var destType = typeof(Model.Server.Setting.ProuSettingsReadProxy);

                cloneManager.Precompile(sourceType, destType);

                timer.Stop();
                if (logManager != null)
                {
                    logManager.Debug($"[PERF] Mapster warmup - ProuSettingsReadProxy: {timer.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                if (logManager != null)
                {
                    logManager.Warn($"[PERF] Mapster warmup - ProuSettingsReadProxy failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// All three Configuration mappings share one try and one timer. A failure in the first
        /// skips the remaining two, and the logged time covers whichever of them ran.
        /// </summary>
        private static void WarmupConfigurationMappings(ICloneManager cloneManager, ILogManager logManager)
        {
            try
            {
                var timer = Stopwatch.StartNew();

                // Pre-compile Configuration → ConfigurationWithRevisions
                cloneManager.Precompile(typeof(Configuration), typeof(ConfigurationWithRevisions));

                // Pre-compile Configuration → ConfigurationWithPermissions
                cloneManager.Precompile(typeof(Configuration), typeof(ConfigurationManager.ConfigurationWithPermissions));

                // Pre-compile Configuration → ConfigurationWithVersion
                cloneManager.Precompile(typeof(Configuration), typeof(ConfigurationManager.ConfigurationWithVersion));

                timer.Stop();
                if (logManager != null)
                {
                    logManager.Debug($"[PERF] Mapster warmup - Configuration mappings: {timer.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                if (logManager != null)
                {
                    logManager.Warn($"[PERF] Mapster warmup - Configuration mappings failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// The web settings are reached through the resolved web service manager rather than
        /// resolved directly.
        /// </summary>
        private static void WarmupRenderSettingsMapping(Ninject.IKernel kernel, ICloneManager cloneManager, ILogManager logManager)
        {
            try
            {
                var timer = Stopwatch.StartNew();
                var webSettings = kernel.Get<IWebServiceManager>();
                // The manager is cast to IProuManager<IWebProuSettings> to read its Settings. If
                // the resolved manager does not implement that interface, the cast throws and is
                // logged as a RenderSettings failure.
                var sourceType = ((object)((IProuManager<IWebProuSettings>)webSettings).Settings).GetType();
                var destType = typeof(RenderSettings);

                cloneManager.Precompile(sourceType, destType);

                timer.Stop();
                if (logManager != null)
                {
                    logManager.Debug($"[PERF] Mapster warmup - RenderSettings: {timer.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                if (logManager != null)
                {
                    logManager.Warn($"[PERF] Mapster warmup - RenderSettings failed: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Resolves the profile disk settings and precompiles a mapping from their concrete runtime
        /// type to DeployController.ProfileDiskSettings, logging the time or the failure message in
        /// the same way as the other helpers.
        /// </summary>
        private static void WarmupProfileDiskSettingsMapping(Ninject.IKernel kernel, ICloneManager cloneManager, ILogManager logManager)
        {
            try
            {
                var timer = Stopwatch.StartNew();
                var profileDiskSettings = kernel.Get<IProfileDiskProuSettings>();
                var sourceType = ((object)profileDiskSettings).GetType();
                var destType = typeof(DeployController.ProfileDiskSettings);

                cloneManager.Precompile(sourceType, destType);

                timer.Stop();
                if (logManager != null)
                {
                    logManager.Debug($"[PERF] Mapster warmup - ProfileDiskSettings: {timer.ElapsedMilliseconds}ms");
                }
            }
            catch (Exception ex)
            {
                if (logManager != null)
                {
                    logManager.Warn($"[PERF] Mapster warmup - ProfileDiskSettings failed: {ex.Message}");
                }
            }
        }
    }
}
