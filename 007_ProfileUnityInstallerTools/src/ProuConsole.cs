/*
 * Runs the product's console executables as hidden child processes to create certificate and key
 * files, set the message queue and database connections, and apply cluster configuration. Each
 * method builds a command line of switches, starts the process with no window, and waits a fixed
 * time. The last two methods return the exit code; the first two return nothing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ProfileUnity.Installer.Tools
{
    internal static class ProuConsole
    {
        internal static void CreateRabbitSslFiles(string prouPath, string certFilePath, string password)
        {
            // The generator is looked for directly inside prouPath; if the file is missing, Start
            // throws Win32Exception.
            var exePath = Path.Combine(prouPath, "ProfileUnity.CertKey.Generator.exe");
            using (var myProcess = new Process())
            {
                myProcess.StartInfo.FileName = exePath;
                // The path and password are each wrapped in quotes, so a space in either
                // stays within its argument.
                myProcess.StartInfo.Arguments = "/cf:\"" + certFilePath + "\" /pw:\"" + password + "\"";
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.Verb = "runas";
                myProcess.Start();
                // The bool from WaitForExit is ignored, so after 30 seconds the method returns
                // whether or not the child has finished, and disposing the Process object does not
                // stop the child.
                myProcess.WaitForExit(30000);
            }
        }

        internal static void UpdateProURabbitConnection(string prouExePath, string connection)
        {
            using (var myProcess = new Process())
            {
                myProcess.StartInfo.FileName = prouExePath;
                // The connection text follows /mq: directly, with no quotes added, unlike the
                // arguments in CreateRabbitSslFiles.
                myProcess.StartInfo.Arguments = "/mq:" + connection;
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.Verb = "runas";
                myProcess.Start();
                myProcess.WaitForExit(30000);
            }
        }

        /// <summary>
        /// Returns the console's exit code. If the process is still running after 30 seconds,
        /// 1 is returned.
        /// </summary>
        internal static int UpdateProUMongoConnection(string prouExePath, string connection)
        {
            // Starts at 1, so a timeout returns 1, the same value as a console exit code of 1.
            var installResult = 1;
            using (var myProcess = new Process())
            {
                myProcess.StartInfo.FileName = prouExePath;
                myProcess.StartInfo.Arguments = "/db:" + connection;
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.StartInfo.Verb = "runas";
                myProcess.Start();
                // ExitCode can only be read after the process has exited, so it is read only after
                // a successful wait.
                if (myProcess.WaitForExit(30000))
                    installResult = myProcess.ExitCode;
                myProcess.Close();
            }
            return installResult;
        }

        /// <summary>
        /// Cluster configuration gets 120 seconds. If the process has not exited by then, 1 is
        /// returned.
        /// </summary>
        internal static int UpdateProuHaConfiguration(string prouExePath)
        {
            var installResult = 1;
            using (var p = new Process())
            {
                p.StartInfo.FileName = prouExePath;
                p.StartInfo.Arguments = "/fileconfigcluster";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.Verb = "runas";
                p.Start();
                if (p.WaitForExit(120000))
                    installResult = p.ExitCode;
                p.Close();
            } 
            return installResult;
        }
    }
}
