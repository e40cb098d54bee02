/*
 * Registers the GW2Google service for installer tools that honour RunInstaller(true), running it
 * under LocalSystem with automatic start; the name must match Program's ServiceName.
 */
using System.Collections.Generic;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace CalendaAppl.Exporter
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            ServiceProcessInstaller process = new ServiceProcessInstaller();
            process.Account = ServiceAccount.LocalSystem;
            ServiceInstaller service = new ServiceInstaller();
            service.ServiceName = "GW2Google";
            service.StartType = ServiceStartMode.Automatic;
            Installers.AddRange(new Installer[] { process, service });
        }
    }
}
