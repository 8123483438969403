/*
 * Registers this assembly as a Windows service. The assembly-level ServiceName attribute supplies
 * the name that both the installer and IsServiceInstalled read. The installer class configures the
 * process and the service, and InstallService and UninstallService run the framework installer on
 * this assembly's file after checking for administrator rights.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using MelnoTec.Common;

[assembly: ServiceName("ImportService", "Import Service")]

[System.ComponentModel.RunInstallerAttribute(true)]
public sealed class WindowsServiceInstaller : System.Configuration.Install.Installer
{
    public WindowsServiceInstaller()
    {
        ServiceNameAttribute attributeCS = ServiceNameAttribute.GetServiceNameAttribute();

        ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
        ServiceInstaller serviceInstaller = new ServiceInstaller();


        //set the privileges
        processInstaller.Account = ServiceAccount.LocalSystem;
        // Username and Password stay null because the LocalSystem account needs no credentials.
        processInstaller.Username = null;
        processInstaller.Password = null;
        serviceInstaller.DisplayName = attributeCS.ServiceDisplayName;
        serviceInstaller.StartType = ServiceStartMode.Automatic;

        serviceInstaller.ServiceName = attributeCS.ServiceName;
        // The delayed-start choice comes from the attribute and only has an effect with the
        // Automatic start type.
        serviceInstaller.DelayedAutoStart = attributeCS.DelayedAutoStart;

        this.Installers.Add(processInstaller);
        this.Installers.Add(serviceInstaller);
    }

    public static bool IsServiceInstalled()
    {
        string serviceName = ServiceNameAttribute.GetServiceNameAttribute().ServiceName;
        // The name comparison is exact and case-sensitive.
        return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName == serviceName);

    }

    public static void InstallService()
    {
        if (!IsAdministrator())
        {
            // Without administrator rights the method only prints a notice and returns; no
            // exception tells the caller that nothing was done.
            Console.WriteLine("Um den Dienst zu installieren müssen Sie diese Funktion mit den Adminstratorrechten starten.");
            return;
        }
        // first check if service was installed and try to uninstall
        if (IsServiceInstalled())
        {
            // An existing installation is removed first, so installing again doesn't fail on a
            // service name that is already registered.
            UninstallService();
        }

        // install service
        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
    }

    public static void UninstallService()
    {
        if (!IsAdministrator())
        {
            Console.WriteLine("Um den Dienst zu deinstallieren müssen Sie diese Funktion mit den Adminstratorrechten starten.");
            return;
        }
        // uninstall service
        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
    }

    private static bool IsAdministrator()
    {
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
