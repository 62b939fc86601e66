/*
 * Wraps the Windows Service Control Manager API through P/Invoke so installer custom actions can
 * list services, read a service's status and configuration, and start, stop, pause or continue a
 * service by name, logging each failure to the MsiSession. Every public method opens its own
 * manager handle and, where needed, a service handle with only the access it uses, then closes
 * them in nested finally blocks, service handle first. The state-changing methods send one request
 * and then poll QueryServiceStatus while the service reports a pending state, capped at about 30
 * seconds. Failures are logged and returned as false, null, an empty list or ServiceStatus.Unknown
 * rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ProfileUnity.Installer.CustomActions
{
    /// <summary>
    /// Utility class for managing Windows services via Service Control Manager
    /// </summary>
    public static class ServiceUtils
    {
        #region Win32 API Declarations

        /// <summary>
        /// Returns a manager handle, or IntPtr.Zero on failure; SetLastError lets callers read the
        /// Win32 error through Marshal.GetLastWin32Error right after the call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);

        /// <summary>
        /// Closes both manager and service handles; every handle opened in this class is passed
        /// here exactly once from a finally block.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr hSCObject);

        /// <summary>
        /// Called twice by GetServices: once with a null buffer to learn the byte count, then with
        /// a buffer of that size; info level 0 makes the buffer hold ENUM_SERVICE_STATUS_PROCESS
        /// entries.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "EnumServicesStatusExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool EnumServicesStatusEx(
            IntPtr hSCManager,
            int infoLevel,
            uint serviceType,
            uint serviceState,
            IntPtr lpServices,
            uint cbBufSize,
            out uint pcbBytesNeeded,
            out uint lpServicesReturned,
            ref uint lpResumeHandle,
            string pszGroupName);

        /// <summary>
        /// The access mask passed here limits which later calls succeed on the returned handle, so
        /// each caller requests only the rights its following calls need.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

        /// <summary>
        /// Called with zero arguments and a null argument vector, so the service starts with no
        /// start parameters.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool StartService(
            IntPtr hService,
            uint dwNumServiceArgs,
            IntPtr lpServiceArgVectors);

        /// <summary>
        /// Sends a control code and fills the passed status with the state the service reports at
        /// that moment.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ControlService(IntPtr hService, uint dwControl, ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Fills a SERVICE_STATUS for the handle; the wait loops call it repeatedly to refresh
        /// dwCurrentState and dwWaitHint.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool QueryServiceStatus(IntPtr hService, ref SERVICE_STATUS lpServiceStatus);

        /// <summary>
        /// Used with the same two-call pattern as enumeration: a zero-size call to learn the size,
        /// then a real call into an unmanaged buffer.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// Info level 1 is the only one requested here, by GetServiceDescription.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfig2W", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr lpBuffer, uint cbBufSize, out uint pcbBytesNeeded);

        #endregion // Win32 API Declarations

        #region Service Info Structures and Enums

        /// <summary>
        /// Status of a service installed on the local machine
        /// </summary>
        public class ServiceInfo
        {
            public string ServiceName { get; set; }
            public string DisplayName { get; set; }
            public string Status { get; set; }
            /// <summary>
            /// Filled only by GetServices, from the enumeration record; GetServiceInfo leaves it at
            /// 0.
            /// </summary>
            public uint ProcessId { get; set; }
            public uint CurrentState { get; set; }
            /// <summary>
            /// Filled only by GetServiceInfo; services returned by GetServices keep 0 here, which
            /// StartTypeString reports as "Unknown".
            /// </summary>
            public uint StartType { get; set; }
            public string BinaryPath { get; set; }
            public string AccountName { get; set; }
            public string Description { get; set; }

            /// <summary>
            /// Maps the raw start type to text; 0x1 through 0x4 have names, and any other value,
            /// including 0, falls to "Unknown".
            /// </summary>
            public string StartTypeString
            {
                get
                {
                    switch (StartType)
                    {
                        case 0x1:
                            return "System";
                        case 0x2:
                            return "Automatic";
                        case 0x3:
                            return "Manual";
                        case 0x4:
                            return "Disabled";
                        default:
                            return "Unknown";
                    }
                }
            }
        }

        /// <summary>
        /// Possible states a Windows service can be in
        /// </summary>
        public enum ServiceStatus
        {
            /// <summary>
            /// Unknown is returned for an empty name, any API failure, or an unrecognised state
            /// code.
            /// </summary>
            Unknown = 0,
            /// <summary>
            /// Stopped through Paused use the same numbers as the SERVICE_* state constants, so a
            /// member cast to uint can be compared directly with dwCurrentState, as PauseService
            /// and ContinueService do.
            /// </summary>
            Stopped = 1,
            StartPending = 2,
            StopPending = 3,
            Running = 4,
            ContinuePending = 5,
            PausePending = 6,
            Paused = 7,
            /// <summary>
            /// NotFound has no SCM counterpart; GetServiceStatus returns it only when OpenService
            /// fails with error 1060.
            /// </summary>
            NotFound = 8
        }

        /// <summary>
        /// Layout must match the native enumeration record, since GetServices reads entries at
        /// fixed offsets using Marshal.SizeOf of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ENUM_SERVICE_STATUS_PROCESS
        {
            /// <summary>
            /// The native record holds pointers to strings stored elsewhere in the same buffer; the
            /// marshaller copies them into managed strings when PtrToStructure runs, before the
            /// buffer is freed.
            /// </summary>
            public string lpServiceName;
            public string lpDisplayName;
            public SERVICE_STATUS_PROCESS ServiceStatus;
        }

        /// <summary>
        /// Field order must match the native configuration record; string fields are read from
        /// pointers into the same buffer and copied by PtrToStructure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct QUERY_SERVICE_CONFIG
        {
            public uint dwServiceType;
            public uint dwStartType;
            public uint dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public uint dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        /// <summary>
        /// Seven uints, the shape expected by ControlService and QueryServiceStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SERVICE_STATUS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
        }

        /// <summary>
        /// Same first seven fields as SERVICE_STATUS plus the process id and flags; it is embedded
        /// in each enumeration entry.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SERVICE_STATUS_PROCESS
        {
            public uint dwServiceType;
            public uint dwCurrentState;
            public uint dwControlsAccepted;
            public uint dwWin32ExitCode;
            public uint dwServiceSpecificExitCode;
            public uint dwCheckPoint;
            public uint dwWaitHint;
            public uint dwProcessId;
            public uint dwServiceFlags;
        }

        #endregion // Service Info Structures and Enums

        #region Win32 API Constants

        /// <summary>
        /// Manager access rights; GetServiceStatus and GetServiceInfo connect with this right
        /// alone, and GetServices asks only for enumeration.
        /// </summary>
        private const uint SC_MANAGER_CONNECT = 0x00000001;
        private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x00000004;
        private const uint SC_MANAGER_QUERY_LOCK_STATUS = 0x00000010;
        /// <summary>
        /// Full manager access, requested by the start, stop, pause and continue paths.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;

        private const uint SERVICE_ACTIVE = 0x1;
        private const uint SERVICE_INACTIVE = 0x2;
        /// <summary>
        /// 0x1 | 0x2 = 0x3, so enumeration returns both running and stopped services.
        /// </summary>
        private const uint SERVICE_STATE_ALL = (SERVICE_ACTIVE | SERVICE_INACTIVE);

        private const uint SERVICE_WIN32 = 0x30;
        private const uint SERVICE_KERNEL_DRIVER = 0x00000001;
        private const uint SERVICE_FILE_SYSTEM_DRIVER = 0x00000002;
        /// <summary>
        /// 0x30 | 0x1 | 0x2 = 0x33, so enumeration includes Win32 services and both kinds of
        /// driver.
        /// </summary>
        private const uint SERVICE_TYPE_ALL = (SERVICE_WIN32 | SERVICE_KERNEL_DRIVER | SERVICE_FILE_SYSTEM_DRIVER);

        /// <summary>
        /// Per-service access bits; callers add them together, which equals OR because each bit is
        /// distinct.
        /// </summary>
        private const uint SERVICE_QUERY_CONFIG = 0x00000001;
        private const uint SERVICE_CHANGE_CONFIG = 0x00000002;
        private const uint SERVICE_QUERY_STATUS = 0x00000004;
        private const uint SERVICE_ENUMERATE_DEPENDENTS = 0x00000008;
        private const uint SERVICE_START = 0x00000010;
        private const uint SERVICE_STOP = 0x00000020;
        private const uint SERVICE_PAUSE_CONTINUE = 0x00000040;
        private const uint SERVICE_INTERROGATE = 0x00000080;
        private const uint SERVICE_USER_DEFINED_CONTROL = 0x00000100;

        /// <summary>
        /// 0xF0000 plus the nine bits above (0x1 + 0x2 + ... + 0x100 = 0x1FF) gives 0xF01FF.
        /// </summary>
        private const uint SERVICE_ALL_ACCESS =
            0x000F0000 +
            SERVICE_QUERY_CONFIG +
            SERVICE_CHANGE_CONFIG +
            SERVICE_QUERY_STATUS +
            SERVICE_ENUMERATE_DEPENDENTS +
            SERVICE_START +
            SERVICE_STOP +
            SERVICE_PAUSE_CONTINUE +
            SERVICE_INTERROGATE +
            SERVICE_USER_DEFINED_CONTROL;

        /// <summary>
        /// Values of dwCurrentState; the switches in GetServiceStatus and GetServiceStatusString
        /// and all wait loops compare against these.
        /// </summary>
        private const uint SERVICE_STOPPED = 0x00000001;
        private const uint SERVICE_START_PENDING = 0x00000002;
        private const uint SERVICE_STOP_PENDING = 0x00000003;
        private const uint SERVICE_RUNNING = 0x00000004;
        private const uint SERVICE_CONTINUE_PENDING = 0x00000005;
        private const uint SERVICE_PAUSE_PENDING = 0x00000006;
        private const uint SERVICE_PAUSED = 0x00000007;

        /// <summary>
        /// Control codes for ControlService; stop is sent directly by StopService, pause and
        /// continue through ControlServiceOperation.
        /// </summary>
        private const uint SERVICE_CONTROL_STOP = 0x00000001;
        private const uint SERVICE_CONTROL_PAUSE = 0x00000002;
        private const uint SERVICE_CONTROL_CONTINUE = 0x00000003;
        private const uint SERVICE_CONTROL_INTERROGATE = 0x00000004;

        #endregion // Win32 API Constants

        #region Public Methods

        /// <summary>
        /// Gets a list of all services installed on the local machine
        /// </summary>
        /// <param name="session">MSI session for logging</param>
        /// <returns>List of ServiceInfo objects for all installed services</returns>
        public static List<ServiceInfo> GetServices(MsiSession session)
        {
            // Returned even on failure, so callers get an empty list rather than null when the
            // manager cannot be opened or enumeration fails.
            var result = new List<ServiceInfo>();

            // Null machine and database names select the local machine's active services database.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return result;
            }

            try
            {
                uint bytesNeeded = 0;
                uint servicesReturned = 0;
                // Starts at 0 to begin enumeration from the first service; it is passed by
                // reference on both calls.
                uint resumeHandle = 0;

                // First call to get required buffer size
                EnumServicesStatusEx(hSCManager, 0, SERVICE_TYPE_ALL, SERVICE_STATE_ALL,
                    IntPtr.Zero, 0, out bytesNeeded, out servicesReturned, ref resumeHandle, null);

                // The sizing call's return value is ignored; a zero byte count is the only sign
                // taken to mean it could not report a size, and the error code it set is logged.
                if (bytesNeeded == 0)
                {
                    session.Log($"Failed to enumerate services. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    return result;
                }

                // The buffer is unmanaged memory freed in the finally below, after every entry has
                // been copied into managed objects.
                var buffer = Marshal.AllocHGlobal((int)bytesNeeded);
                try
                {
                    // The second call reuses bytesNeeded both as the buffer size in and as an out
                    // value, and sets servicesReturned to the number of entries written.
                    if (EnumServicesStatusEx(hSCManager, 0, SERVICE_TYPE_ALL, SERVICE_STATE_ALL,
                        buffer, bytesNeeded, out bytesNeeded, out servicesReturned, ref resumeHandle, null))
                    {
                        // Entries lie back to back, so this size is the stride between them.
                        var structSize = Marshal.SizeOf(typeof(ENUM_SERVICE_STATUS_PROCESS));

                        for (var i = 0; i < servicesReturned; i++)
                        {
                            // Entry i starts i strides past the buffer start; for example the
                            // third entry (i = 2) begins at buffer + 2 * structSize.
                            var currentPtr = new IntPtr(buffer.ToInt64() + i * structSize);
                            // Copies the entry, including its strings, into a managed struct so
                            // nothing refers to the buffer after it is freed.
                            var serviceStatus = Marshal.PtrToStructure<ENUM_SERVICE_STATUS_PROCESS>(currentPtr);

                            // Only name, display name, state and process id come from enumeration;
                            // start type, path, account and description stay unset here.
                            var info = new ServiceInfo
                            {
                                ServiceName = serviceStatus.lpServiceName,
                                DisplayName = serviceStatus.lpDisplayName,
                                Status = GetServiceStatusString(serviceStatus.ServiceStatus.dwCurrentState),
                                ProcessId = serviceStatus.ServiceStatus.dwProcessId,
                                CurrentState = serviceStatus.ServiceStatus.dwCurrentState
                            };

                            result.Add(info);
                        }
                    }
                    else
                    {
                        session.Log($"Failed to enumerate services. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }

            return result;
        }

        /// <summary>
        /// Starts a service if it is not already running or pending a start
        /// </summary>
        /// <param name="serviceName">Name of service to start</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if the service is running after this operation</returns>
        public static bool StartService(string serviceName, MsiSession session)
        {
            // Returns false, not an exception, at every failure point so the caller decides how to
            // treat a service that did not start.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return false;
            }

            try
            {
                // Start and query rights: start for StartService, query for the status polling
                // after it.
                var hService = OpenService(hSCManager, serviceName,
                    SERVICE_START + SERVICE_QUERY_STATUS);
                if (hService == IntPtr.Zero)
                {
                    session.Log($"Failed to open service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    return false;
                }

                try
                {
                    // The native start function is reached through this overload's name; the
                    // arguments (handle, 0, null) pick the extern declaration, not this public
                    // method.
                    var result = StartService(hService, 0, IntPtr.Zero);
                    if (!result)
                    {
                        var lastError = Marshal.GetLastWin32Error();
                        // Error 1056 counts as success, so calling this on a running service
                        // returns true without waiting.
                        if (lastError == 1056) // ERROR_SERVICE_ALREADY_RUNNING
                        {
                            session.Log($"Service '{serviceName}' is already running.", MsiSession.InstallMessage.INFO);
                            return true;
                        }
                        session.Log($"Failed to start service '{serviceName}'. Error: {lastError}", MsiSession.InstallMessage.INFO);
                        return false;
                    }

                    // Wait for service to reach running state
                    var status = new SERVICE_STATUS();
                    // Takes the first reading right after the start request; if the service is
                    // already running or stopped here, the loop is skipped.
                    QueryServiceStatus(hService, ref status);

                    // Total sleep budget for the poll loop; since a single sleep can be up to 10
                    // s, the loop can run to just under 40 s, for example 29,000 ms elapsed plus
                    // one 10,000 ms sleep.
                    var maxWaitMs = 30000; // 30 seconds max wait
                    var elapsedMs = 0;
                    while (status.dwCurrentState == SERVICE_START_PENDING && elapsedMs < maxWaitMs)
                    {
                        // The service's own wait hint sets the poll interval: one tenth of it,
                        // clamped to 1 to 10 s. A hint of 30,000 ms gives a 3,000 ms sleep, 5,000
                        // gives 500 which is raised to 1,000, and 200,000 gives 20,000 which is
                        // cut to 10,000.
                        var pollInterval = (int)status.dwWaitHint;
                        var waitTime = pollInterval / 10;
                        if (waitTime < 1000) waitTime = 1000;
                        if (waitTime > 10000) waitTime = 10000;

                        // Blocks the calling thread for the whole interval; there is no
                        // cancellation.
                        System.Threading.Thread.Sleep(waitTime);
                        elapsedMs += waitTime;
                        QueryServiceStatus(hService, ref status);
                    }

                    // Any final state other than running, including one still pending after the
                    // time budget, gives false.
                    return status.dwCurrentState == SERVICE_RUNNING;
                }
                finally
                {
                    // Service handle is closed before the manager handle that opened it.
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        /// <summary>
        /// Stops a service if it is not already stopped or pending a stop
        /// </summary>
        /// <param name="serviceName">Name of service to stop</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if the service is stopped after this operation</returns>
        public static bool StopService(string serviceName, MsiSession session)
        {
            // Mirrors StartService with the stop control and the stopped state; returns false at
            // every failure point.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return false;
            }

            try
            {
                // Stop right for the control, query right for the polling that follows.
                var hService = OpenService(hSCManager, serviceName,
                    SERVICE_STOP + SERVICE_QUERY_STATUS);
                if (hService == IntPtr.Zero)
                {
                    session.Log($"Failed to open service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    return false;
                }

                try
                {
                    var serviceStatus = new SERVICE_STATUS();
                    // ControlService also fills serviceStatus, which the following query then
                    // refreshes for the loop.
                    var result = ControlService(hService, SERVICE_CONTROL_STOP, ref serviceStatus);
                    if (!result)
                    {
                        var lastError = Marshal.GetLastWin32Error();
                        // Error 1062 counts as success, so stopping a service that is not running
                        // returns true at once.
                        if (lastError == 1062) // ERROR_SERVICE_NOT_ACTIVE
                        {
                            session.Log($"Service '{serviceName}' is not running.", MsiSession.InstallMessage.INFO);
                            return true;
                        }
                        session.Log($"Failed to stop service '{serviceName}'. Error: {lastError}", MsiSession.InstallMessage.INFO);
                        return false;
                    }

                    // Wait for service to reach stopped state
                    QueryServiceStatus(hService, ref serviceStatus);

                    // Same budget and hint-based interval rules as in StartService.
                    var maxWaitMs = 30000; // 30 seconds max wait
                    var elapsedMs = 0;
                    // Waits only while the state is stop-pending; any other state ends the loop
                    // immediately.
                    while (serviceStatus.dwCurrentState == SERVICE_STOP_PENDING && elapsedMs < maxWaitMs)
                    {
                        var pollInterval = (int)serviceStatus.dwWaitHint;
                        var waitTime = pollInterval / 10;
                        if (waitTime < 1000) waitTime = 1000;
                        if (waitTime > 10000) waitTime = 10000;

                        System.Threading.Thread.Sleep(waitTime);
                        elapsedMs += waitTime;
                        QueryServiceStatus(hService, ref serviceStatus);
                    }

                    // True only if the final reading is stopped; a service still stopping after
                    // the budget gives false.
                    return serviceStatus.dwCurrentState == SERVICE_STOPPED;
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        /// <summary>
        /// Pauses a service if it is not already paused
        /// </summary>
        /// <param name="serviceName">Name of service to pause</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if the service is paused after this operation</returns>
        public static bool PauseService(string serviceName, MsiSession session)
        {
            // ServiceStatus.Paused casts to 7, the same value as SERVICE_PAUSED, which
            // ControlServiceOperation compares against.
            return ControlServiceOperation(serviceName, SERVICE_CONTROL_PAUSE, (uint)ServiceStatus.Paused, "pause", session);
        }

        /// <summary>
        /// Resumes a paused service
        /// </summary>
        /// <param name="serviceName">Name of service to continue</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if the service is running after this operation</returns>
        public static bool ContinueService(string serviceName, MsiSession session)
        {
            // ServiceStatus.Running casts to 4, equal to SERVICE_RUNNING, so success means the
            // service is running again.
            return ControlServiceOperation(serviceName, SERVICE_CONTROL_CONTINUE, (uint)ServiceStatus.Running, "continue", session);
        }

        /// <summary>
        /// Checks if a service exists on the local machine
        /// </summary>
        /// <param name="serviceName">Name of service to check</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if the service exists</returns>
        public static bool ServiceExists(string serviceName, MsiSession session)
        {
            // Any result other than NotFound counts as existing, including Unknown from an empty
            // name or from an open that failed with another error.
            return GetServiceStatus(serviceName, session) != ServiceStatus.NotFound;
        }

        /// <summary>
        /// Gets the current status of a service
        /// </summary>
        /// <param name="serviceName">Name of service to get status for</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>ServiceStatus enum indicating the current state</returns>
        public static ServiceStatus GetServiceStatus(string serviceName, MsiSession session)
        {
            // Checked before any handle is opened, so an empty or null name returns Unknown rather
            // than NotFound.
            if (string.IsNullOrEmpty(serviceName))
            {
                session.Log("Cannot get status for empty service name", MsiSession.InstallMessage.INFO);
                return ServiceStatus.Unknown;
            }

            // Connect right is enough here because the only later call needs a service handle with
            // query access.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_CONNECT);
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return ServiceStatus.Unknown;
            }

            try
            {
                // Only the query right is requested, so this works for services whose start or
                // stop rights are denied to the caller.
                var hService = OpenService(hSCManager, serviceName, SERVICE_QUERY_STATUS);
                if (hService == IntPtr.Zero)
                {
                    var lastError = Marshal.GetLastWin32Error();
                    // Error 1060 is the only failure mapped to NotFound; all other open failures
                    // return Unknown.
                    if (lastError == 1060) // ERROR_SERVICE_DOES_NOT_EXIST
                    {
                        session.Log($"Service '{serviceName}' does not exist.", MsiSession.InstallMessage.INFO);
                        return ServiceStatus.NotFound;
                    }
                    session.Log($"Failed to open service '{serviceName}'. Error: {lastError}", MsiSession.InstallMessage.INFO);
                    return ServiceStatus.Unknown;
                }

                try
                {
                    var serviceStatus = new SERVICE_STATUS();
                    if (!QueryServiceStatus(hService, ref serviceStatus))
                    {
                        session.Log($"Failed to query service status for '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                        return ServiceStatus.Unknown;
                    }

                    // Converts the SCM state to the public enum; the numbers match, but the switch
                    // makes any unlisted value fall to Unknown.
                    switch (serviceStatus.dwCurrentState)
                    {
                        case SERVICE_STOPPED:
                            return ServiceStatus.Stopped;
                        case SERVICE_START_PENDING:
                            return ServiceStatus.StartPending;
                        case SERVICE_STOP_PENDING:
                            return ServiceStatus.StopPending;
                        case SERVICE_RUNNING:
                            return ServiceStatus.Running;
                        case SERVICE_CONTINUE_PENDING:
                            return ServiceStatus.ContinuePending;
                        case SERVICE_PAUSE_PENDING:
                            return ServiceStatus.PausePending;
                        case SERVICE_PAUSED:
                            return ServiceStatus.Paused;
                        default:
                            return ServiceStatus.Unknown;
                    }
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        /// <summary>
        /// Generic method for controlling service operations (pause, continue, etc.)
        /// </summary>
        private static bool ControlServiceOperation(string serviceName, uint controlCode, uint expectedState, string operation, MsiSession session)
        {
            // Shared by PauseService and ContinueService; it follows the same open, control, poll
            // and close pattern as StopService.
            var hSCManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return false;
            }

            try
            {
                // One access bit covers both pause and continue.
                var hService = OpenService(hSCManager, serviceName,
                    SERVICE_PAUSE_CONTINUE + SERVICE_QUERY_STATUS);
                if (hService == IntPtr.Zero)
                {
                    session.Log($"Failed to open service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    return false;
                }

                try
                {
                    var serviceStatus = new SERVICE_STATUS();
                    // Unlike start and stop, no error code is treated as success, so pausing a
                    // service that is already paused returns false if the control call is refused.
                    var result = ControlService(hService, controlCode, ref serviceStatus);
                    if (!result)
                    {
                        // operation is only used in the log text, such as "pause" or "continue".
                        session.Log($"Failed to {operation} service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                        return false;
                    }

                    // Wait for service to reach the desired state
                    QueryServiceStatus(hService, ref serviceStatus);

                    var maxWaitMs = 30000; // 30 seconds max wait
                    var elapsedMs = 0;
                    // Waits on either pending state, whichever control was sent; the loop ends as
                    // soon as the service reports anything else.
                    while ((serviceStatus.dwCurrentState == SERVICE_PAUSE_PENDING ||
                           serviceStatus.dwCurrentState == SERVICE_CONTINUE_PENDING) &&
                           elapsedMs < maxWaitMs)
                    {
                        var pollInterval = (int)serviceStatus.dwWaitHint;
                        var waitTime = pollInterval / 10;
                        if (waitTime < 1000) waitTime = 1000;
                        if (waitTime > 10000) waitTime = 10000;

                        System.Threading.Thread.Sleep(waitTime);
                        elapsedMs += waitTime;
                        QueryServiceStatus(hService, ref serviceStatus);
                    }

                    // The outcome is decided only by the final reading; a service that ends in
                    // another state, or is still pending after the budget, gives false.
                    return serviceStatus.dwCurrentState == expectedState;
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }
        }

        /// <summary>
        /// Waits for a service to reach a specific status with a timeout
        /// </summary>
        /// <param name="serviceName">Name of service to monitor</param>
        /// <param name="desiredStatus">Status to wait for</param>
        /// <param name="timeout">Maximum time to wait</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if service reached desired status, false if timeout or error</returns>
        public static bool WaitForStatus(string serviceName, ServiceStatus desiredStatus, TimeSpan timeout, MsiSession session)
        {
            // TotalMilliseconds is cast to int, dropping fractions of a millisecond; a span above
            // int.MaxValue milliseconds does not fit.
            return WaitForStatus(serviceName, desiredStatus, (int)timeout.TotalMilliseconds, session);
        }

        /// <summary>
        /// Waits for a service to reach a specific status with a timeout
        /// </summary>
        /// <param name="serviceName">Name of service to monitor</param>
        /// <param name="desiredStatus">Status to wait for</param>
        /// <param name="timeoutMilliseconds">Maximum time to wait in milliseconds</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>True if service reached desired status, false if timeout or error</returns>
        public static bool WaitForStatus(string serviceName, ServiceStatus desiredStatus, int timeoutMilliseconds, MsiSession session)
        {
            // Counts elapsed time by adding the check interval after each sleep, not by reading a
            // clock, so time spent inside GetServiceStatus is not counted.
            var startTime = 0;
            var checkInterval = 500; // Check every 500ms

            // With a 2,000 ms timeout the status is checked at 0, 500, 1,000 and 1,500 ms, then
            // once more after the loop for the log; a timeout of zero or less skips straight to
            // that final check.
            while (startTime < timeoutMilliseconds)
            {
                var currentStatus = GetServiceStatus(serviceName, session);

                // Only NotFound stops the wait early; an Unknown result from a failed query is
                // logged and polled again like any other state.
                if (currentStatus == ServiceStatus.NotFound)
                {
                    session.Log($"Service '{serviceName}' wasn't found for status.", MsiSession.InstallMessage.INFO);
                    return false;
                }

                // Checked before sleeping, so a service already in the desired state returns true
                // at once with 0 ms reported.
                if (currentStatus == desiredStatus)
                {
                    session.Log($"Service '{serviceName}' reached status '{desiredStatus}' after {startTime}ms", MsiSession.InstallMessage.INFO);
                    return true;
                }

                // Each check opens and closes fresh handles through GetServiceStatus, so every
                // loop pass repeats the full open, query, close sequence.
                System.Threading.Thread.Sleep(checkInterval);
                startTime += checkInterval;

                session.Log($"Waiting for service '{serviceName}' to reach status '{desiredStatus}'... Current: {currentStatus}", MsiSession.InstallMessage.INFO);
            }

            // This extra query happens only for the log message; the result is false whatever it
            // reports.
            var finalStatus = GetServiceStatus(serviceName, session);
            session.Log($"Timeout waiting for service '{serviceName}' to reach status '{desiredStatus}'. Current status: {finalStatus}", MsiSession.InstallMessage.INFO);
            return false;
        }

        /// <summary>
        /// Gets detailed information about a service
        /// </summary>
        /// <param name="serviceName">Name of service to get info for</param>
        /// <param name="session">MSI session for logging</param>
        /// <returns>ServiceInfo object with detailed information, or null if not found</returns>
        public static ServiceInfo GetServiceInfo(string serviceName, MsiSession session)
        {
            // Stays null on every failure path, so a null return means the service could not be
            // opened or read.
            ServiceInfo result = null;

            // 1 is the connect right, enough to open a service handle.
            var hSCManager = OpenSCManager(null, null, 1); // SC_MANAGER_CONNECT
            if (hSCManager == IntPtr.Zero)
            {
                session.Log($"Failed to open service control manager. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                return null;
            }

            try
            {
                // Config access serves both QueryServiceConfig and the description query, and
                // status access serves QueryServiceStatus.
                var hService = OpenService(hSCManager, serviceName,
                    SERVICE_QUERY_STATUS | SERVICE_QUERY_CONFIG);
                if (hService == IntPtr.Zero)
                {
                    session.Log($"Failed to open service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                    return null;
                }

                try
                {
                    // Get service status
                    var serviceStatus = new SERVICE_STATUS();
                    if (!QueryServiceStatus(hService, ref serviceStatus))
                    {
                        session.Log($"Failed to query service status for '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                        return null;
                    }

                    // Get service config
                    uint cbBufSize = 0;
                    // Sizing call with no buffer; its return value is ignored and only the
                    // reported size is used.
                    QueryServiceConfig(hService, IntPtr.Zero, 0, out cbBufSize);
                    // A zero size is treated as the sizing call having failed, and the method
                    // returns null.
                    if (cbBufSize == 0)
                    {
                        session.Log($"Failed to get config size for service '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                        return null;
                    }

                    // Unmanaged buffer for the config record and its strings, freed in the finally
                    // below once PtrToStructure has copied them.
                    var lpServiceConfig = Marshal.AllocHGlobal((int)cbBufSize);
                    try
                    {
                        uint bytesNeeded;
                        if (!QueryServiceConfig(hService, lpServiceConfig, cbBufSize, out bytesNeeded))
                        {
                            session.Log($"Failed to query service config for '{serviceName}'. Error: {Marshal.GetLastWin32Error()}", MsiSession.InstallMessage.INFO);
                            return null;
                        }

                        // Copies the fixed fields and all string fields into managed values, so
                        // the result no longer depends on the buffer.
                        var config = Marshal.PtrToStructure<QUERY_SERVICE_CONFIG>(lpServiceConfig);

                        // Status text and state come from QueryServiceStatus, everything else from
                        // the config record; the description needs the still-open service handle,
                        // so it is read here before the finally closes it.
                        result = new ServiceInfo
                        {
                            ServiceName = serviceName,
                            DisplayName = config.lpDisplayName,
                            Status = GetServiceStatusString(serviceStatus.dwCurrentState),
                            CurrentState = serviceStatus.dwCurrentState,
                            StartType = config.dwStartType,
                            BinaryPath = config.lpBinaryPathName,
                            AccountName = config.lpServiceStartName,
                            Description = GetServiceDescription(hService, session)
                        };
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(lpServiceConfig);
                    }
                }
                finally
                {
                    CloseServiceHandle(hService);
                }
            }
            finally
            {
                CloseServiceHandle(hSCManager);
            }

            return result;
        }

        /// <summary>
        /// Helper method to get service description
        /// </summary>
        private static string GetServiceDescription(IntPtr serviceHandle, MsiSession session)
        {
            // SERVICE_CONFIG_DESCRIPTION = 1
            uint bufferSize = 0;
            // Level 1 asks for the description record; the return value of this sizing call is
            // ignored and only the reported size is used.
            QueryServiceConfig2(serviceHandle, 1, IntPtr.Zero, 0, out bufferSize);

            // A size of 0 yields an empty string rather than null, so callers never see null from
            // this helper.
            if (bufferSize == 0)
            {
                return string.Empty;
            }

            var buffer = Marshal.AllocHGlobal((int)bufferSize);
            try
            {
                uint bytesNeeded;
                // A failed second query also yields an empty string, through the return after this
                // block.
                if (QueryServiceConfig2(serviceHandle, 1, buffer, bufferSize, out bytesNeeded))
                {
                    // The buffer begins with a single pointer field, so reading the first
                    // pointer-sized value gives the address of the description text.
                    var description = Marshal.ReadIntPtr(buffer);
                    if (description != IntPtr.Zero)
                    {
                        // The text is copied into a managed string here, before the finally frees
                        // the buffer it points into.
                        return Marshal.PtrToStringUni(description);
                    }
                }
                return string.Empty;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        #endregion // Public Methods

        #region Helper Methods

        /// <summary>
        /// Converts service status code to readable string
        /// </summary>
        private static string GetServiceStatusString(uint status)
        {
            // Produces the text stored in ServiceInfo.Status; it differs from ServiceStatus member
            // names, for example start-pending becomes "Starting" rather than "StartPending".
            switch (status)
            {
                case SERVICE_STOPPED:
                    return "Stopped";
                case SERVICE_START_PENDING:
                    return "Starting";
                case SERVICE_STOP_PENDING:
                    return "Stopping";
                case SERVICE_RUNNING:
                    return "Running";
                case SERVICE_CONTINUE_PENDING:
                    return "Continue Pending";
                case SERVICE_PAUSE_PENDING:
                    return "Pause Pending";
                case SERVICE_PAUSED:
                    return "Paused";
                // Covers zero and any code outside 1 through 7.
                default:
                    return "Unknown";
            }
        }

        #endregion // Helper Methods
    }
}
