/*
 * Registers a Windows service that runs as LocalSystem and starts automatically. After the base
 * install has run both installers, it encrypts the connectionStrings section of the installed
 * executable's config file, unless that section is already protected.
 */
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ProfileUnity.Host
{
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private readonly ServiceProcessInstaller _process;
        private readonly ServiceInstaller _service;

        public ProjectInstaller()
        {
            _process = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            _service = new ServiceInstaller
            {
                ServiceName = "ProfileUnity",
                Description =
                    "ProfileUnity replaces troublesome roaming profiles, group policies, logon scripts and folder redirection with robust, scalable desktop profile and environment management even to thousands of users.",
                StartType = ServiceStartMode.Automatic
            };

            // Both child installers must be in Installers for base.Install to create the process
            // account settings and the service entry.
            Installers.Add(_process);
            Installers.Add(_service);
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // The installer context supplies assemblypath, the path of the installed service
            // executable, so this opens that executable's own .config file.
            var config = ConfigurationManager.OpenExeConfiguration(Context.Parameters["assemblypath"]);
            var section = config.GetSection("connectionStrings");

            // Returning here leaves an already encrypted section as it is on a reinstall, and
            // avoids a needless save.
            if (section.SectionInformation.IsProtected) return;

            // The built-in provider encrypts the section with the Windows Data Protection API.
            section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
            config.Save();
        }
    }
}
