/*
 * Runs an interactive maintenance console for the host. Run(string) first sizes the console window
 * from the startup arguments and starts the services through the initialize service. It then loops
 * reading lines, splitting each into a lowercased command word and the trimmed rest. ChangeOption
 * maps the command word to calls on the injected managers or to reads and writes of the shared
 * host settings. "exit" or "quit" stops the web and initialize services and returns. The settings
 * object is shared with every ChangeOption call, and it is saved after each option update that
 * carries a value.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ProfileUnity.AspNet.Controllers.Api.Server.Database;
using ProfileUnity.Host.Service.Initialize;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Certificate;
using ProfileUnity.Public.Interfaces.Commands;
using ProfileUnity.Public.Interfaces.HeartBeat;
using ProfileUnity.Public.Interfaces.Logger;
using ProfileUnity.Public.Interfaces.MessageBroker;
using ProfileUnity.Public.Interfaces.Printer;
using ProfileUnity.Public.Interfaces.Remote;
using ProfileUnity.Public.Interfaces.Settings;
using ProfileUnity.Public.Interfaces.Web;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Interfaces.FlexDisk;
using ProfileUnity.WindowsManagement.Utility;

namespace ProfileUnity.Host.Service
{
    internal class ConsoleService : IConsoleService
    {
        private readonly ICertificateManager _certificateManager;
        private readonly IHeartBeatMonitor _heartBeatMonitor;
        private readonly ICommandFactory _commandFactory;
        private readonly IHostProuSettings _hostProuSettings;
        private readonly ILogManager _logManager;
        private readonly IPrinterManager _printerManager;
        private readonly IFlexDiskManager _flexDiskManager;
        private readonly IRemoteManager _remoteManager;
        private readonly IInitializeService _initializeService;
        private readonly IWebServiceManager _webServiceManager;
        private readonly IRabbitMqManager _rabbitMqManager;

        public ConsoleService(ILogManager logManager,
            IHostProuSettings hostProuSettings,
            IHeartBeatMonitor heartBeatMonitor,
            ICommandFactory commandFactory,
            ICertificateManager certificateManager,
            IWebServiceManager webServiceManager,
            IRabbitMqManager rabbitMqManager,
            IRemoteManager remoteManager,
            IPrinterManager printerManager,
            IFlexDiskManager flexDiskManager,
            IInitializeService initializeService)
        {
            _logManager = logManager;
            _hostProuSettings = hostProuSettings;
            _heartBeatMonitor = heartBeatMonitor;
            _commandFactory = commandFactory;
            _certificateManager = certificateManager;
            _webServiceManager = webServiceManager;
            _rabbitMqManager = rabbitMqManager;
            _remoteManager = remoteManager;
            _printerManager = printerManager;
            _flexDiskManager = flexDiskManager;
            _initializeService = initializeService;
        }


        public void Run()
        {
            Run(string.Empty);
        }

        /// <summary>
        /// Sizing only happens when the arguments contain "width,height" digits, so "size" with
        /// other text leaves the window unchanged. The startup message is still printed for any
        /// non-empty input. Width is capped at 240 and height at 84, so "/c:300,50" gives a 240 by
        /// 50 window. When reached from ChangeOption, exceptions thrown here are caught and logged
        /// there.
        /// </summary>
        internal static void SetWindowSize(string consoleArgs)
        {
            if (consoleArgs.IsEmpty())
            {
                return;
            }

            Console.WriteLine(NonTranslateRes.ConsoleStartup);

            if (!ConsoleOptionsRegex.IsMatch(consoleArgs))
            {
                return;
            }

            var match = ConsoleOptionsRegex.Match(consoleArgs);
            int.TryParse(match.Groups["x"].Value, out var width);
            int.TryParse(match.Groups["y"].Value, out var height);
            Console.SetWindowSize(width > 240 ? 240 : width, height > 84 ? 84 : height);
            // Moves the cursor back to column 0 of its current row after the resize.
            Console.SetCursorPosition(0, Console.CursorTop);
        }

        /// <summary>
        /// Blocks the calling thread until "exit" or "quit" is entered. ExitConsoleWithError is
        /// handed to the initialize service so it can end the process with exit code 1.
        /// </summary>
        public void Run(string consoleArgs)
        {
            SetWindowSize(consoleArgs);
            _initializeService.Run(ExitConsoleWithError);
            Console.WriteLine(NonTranslateRes.TypeQuitToExitConsoleService);

            while (true)
            {
                Console.Write(NonTranslateRes.ConsolePrompt);
                var command = Console.ReadLine();
                if (command.IsNotEmpty())
                {
                    _logManager.Debug(command);
                }

                // Skips blank lines before they reach Trim and Split.
                if (command.IsEmpty())
                {
                    continue;
                }

                // Example: "  Port 8443 " becomes "port 8443", with mainCommand "port" and
                // optionValue "8443". A line with only the command word yields an empty
                // optionValue, which ChangeOption treats as a read request.
                command = command.Trim().ToLower();
                var mainCommand = command.Split(' ')[0];
                var optionValue = command.Substring(mainCommand.Length, command.Length - mainCommand.Length).Trim();
                if (mainCommand == "exit" ||
                    mainCommand == "quit")
                {
                    StopServices();
                    return;
                }

                // A false result covers unknown commands, unparsable values, unchanged port or ssl
                // values and any exception. All of these print the invalid-command message with
                // the normalized line.
                if (!ChangeOption(mainCommand, optionValue))
                {
                    Console.WriteLine(NonTranslateRes.InvalidConsoleCommand, command);
                }
            }
        }

        /// <summary>
        /// Cases that return true directly perform their action and skip the shared tail. Cases
        /// that break fall through to the tail, where an empty optionValue prints the command with
        /// the contents of option. That is an empty string unless the case filled it. A non-empty
        /// optionValue instead saves the host settings and prints the update, and this applies to
        /// every breaking case, including browse and printers.
        /// </summary>
        private bool ChangeOption(string mainCommand, string optionValue)
        {
            try
            {
                var option = string.Empty;
                var action = mainCommand.Trim().ToLower();
                switch (action)
                {
                    case "run-netsh":
                        var comm = _commandFactory.CreateNetshCommand();
                        // Waits at most 10000 ms for the netsh command and expects output from it.
                        comm.ExpectOutput().SetTimeout(10000).Run();
                        break;
                    case "stop-mq":
                        _rabbitMqManager.Stop();
                        return true;
                    case "start-mq":
                        _rabbitMqManager.Start();
                        return true;
                    case "restart-mq":
                        _rabbitMqManager.Stop();
                        _rabbitMqManager.Start();
                        return true;
                    case "stop-heart-beat":
                        _heartBeatMonitor.Stop();
                        return true;
                    case "start-heart-beat":
                        _heartBeatMonitor.Start();
                        return true;
                    case "browse":
                        // The first space-separated token is the path. A second token is passed on
                        // only when there are exactly two tokens, so a path containing spaces is
                        // cut at its first space.
                        var strings = optionValue.Split(' ');
                        var filesystems = FileBrowser.Browse(strings[0], false, strings.Length == 2 ? strings[1] : "");
                        foreach (var file in filesystems)
                            Console.WriteLine("[{0}] {1}", (file is System.IO.FileInfo ? "F" : "D"), file.Name);
                        break;
                    case "printers":
                        _printerManager.Search(optionValue);
                        break;
                    case "remote-sendsuggestion":
                        // Reads three further lines from the console before sending, so the prompt
                        // blocks until all three are entered.
                        Console.Write(@"Email" + NonTranslateRes.ConsolePrompt);
                        var email = Console.ReadLine();
                        Console.Write(@"Title" + NonTranslateRes.ConsolePrompt);
                        var title = Console.ReadLine();
                        Console.Write(@"Description" + NonTranslateRes.ConsolePrompt);
                        var description = Console.ReadLine();
                        _remoteManager.SendSuggestion(email, title, description);
                        return true;
                    case "remote-sendstats":
                        _remoteManager.SendLocalStatistics();
                        return true;
                    case "cert-remove-stale":
                        _certificateManager.RemoveStaleCertificates();
                        return true;
                    case "database":
                        return true;
                    case "clear":
                        Console.Clear();
                        return true;
                    case "restart":
                        if (optionValue.IsEmpty())
                        {
                            _webServiceManager.Restart();
                        }
                        else
                        {
                            // The value must parse as a bool ("true"/"false", case-insensitive).
                            // Any other text rejects the command without restarting.
                            if (!bool.TryParse(optionValue, out var restart))
                            {
                                return false;
                            }

                            _webServiceManager.Restart(restart);
                        }

                        return true;
                    case "stop":
                        _webServiceManager.Stop();
                        return true;
                    case "start":
                        if (optionValue.IsEmpty())
                        {
                            _webServiceManager.Start();
                        }
                        else
                        {
                            if (!bool.TryParse(optionValue, out var restart))
                            {
                                return false;
                            }

                            _webServiceManager.Start(restart);
                        }

                        return true;
                    case "size":
                        if (optionValue.IsEmpty())
                        {
                            // "size" alone reports the current window as "width,height".
                            option = "{0},{1}".F(Console.WindowWidth, Console.WindowHeight);
                        }
                        else
                        {
                            SetWindowSize(optionValue);
                        }

                        break;
                    case "port":
                        if (optionValue.IsEmpty())
                        {
                            var serverPort = _hostProuSettings.Web.Port;
                            option = serverPort.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Rejects non-numeric, negative and out-of-range values. An unchanged
                            // port also returns false, so "port 8000" when already on 8000 is
                            // reported as invalid and nothing is saved.
                            if (!uint.TryParse(optionValue, out var serverPort))
                            {
                                return false;
                            }

                            if (_hostProuSettings.Web.Port == serverPort)
                            {
                                return false;
                            }

                            _hostProuSettings.Web.Port = serverPort;
                        }

                        break;
                    case "update-flexdisk":
                        // The service is stopped before its settings are rewritten and started
                        // again afterwards.
                        _flexDiskManager.StopFlexDiskNtService();
                        _flexDiskManager.UpdateFlexDiskServiceSettingsLocally();
                        _flexDiskManager.StartFlexDiskNtService();
                        break;
                    case "loglevel":
                        if (optionValue.IsEmpty())
                        {
                            var loggingSettingsLogLevel = _hostProuSettings.Logging.Level;
                            option = loggingSettingsLogLevel;
                        }
                        else
                        {
                            // Stores any text as the level without validation; the value is
                            // persisted by the save in the tail.
                            _hostProuSettings.Logging.Level = optionValue;
                        }

                        break;
                    case "ssl":
                        if (optionValue.IsEmpty())
                        {
                            var webServerSettingsSsl = _hostProuSettings.Web.EnableSsl;
                            option = webServerSettingsSsl.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // As with port, an unparsable value or one equal to the current
                            // setting returns false and triggers no save.
                            if (!bool.TryParse(optionValue, out var ssl))
                            {
                                return false;
                            }

                            if (_hostProuSettings.Web.EnableSsl == ssl)
                            {
                                return false;
                            }

                            _hostProuSettings.Web.EnableSsl = ssl;
                        }

                        break;
                    default:
                        return false;
                }

                if (optionValue.IsEmpty())
                {
                    Console.WriteLine(NonTranslateRes.ConsoleServiceOptionRead, mainCommand, option);
                }
                else
                {
                    _logManager.Info("*** SAVING SETTINGS - CONSOLE SERVICE OPTION UPDATE ***");
                    _hostProuSettings.Save();
                    Console.WriteLine(NonTranslateRes.ConsoleServiceOptionUpdate, mainCommand, optionValue);
                }

                return true;
            }
            catch (Exception e)
            {
                _logManager.Error(e, "Change option");
                return false;
            }
        }

        /// <summary>
        /// Used only on exit: stops the web service first, then the initialize service.
        /// </summary>
        private void StopServices()
        {
            _webServiceManager.Stop();
            _initializeService.Stop();
        }

        private void ExitConsoleWithError()
        {
            Environment.Exit(1);
        }

        /// <summary>
        /// Not anchored, so it matches the first "digits,digits" anywhere in the text, with zero or
        /// more "/c:" prefixes before it. Example: "/c:120,40" gives x=120 and y=40.
        /// </summary>
        private static readonly Regex ConsoleOptionsRegex = new Regex(@"(/c:)*(?<x>\d{1,}),(?<y>\d{1,})");
    }
}
