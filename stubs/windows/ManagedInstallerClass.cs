// Stand-in for installutil (ManagedInstallerClass) under Mono, which has no service control manager.
// Runs the assembly's [RunInstaller(true)] installers: writes each ServiceInstaller's service key
// under HKLM\SYSTEM\CurrentControlSet\Services, or removes it with /u. Installer.Install is not called.
#pragma warning disable CS0436
using System.ComponentModel;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace System.Configuration.Install
{
	public static class ManagedInstallerClass
	{
		public static void InstallHelper(string[] args)
		{
			// Only the last argument is read as the assembly path, and every switch but /u and
			// /uninstall is ignored, unlike installutil, which accepts several assemblies and
			// options.
			string path = args[args.Length - 1];
			bool uninstall = Array.Exists(args, a => a == "/u" || a == "/uninstall");
			foreach (Type type in Assembly.LoadFrom(path).GetExportedTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (type.IsAbstract || !typeof(Installer).IsAssignableFrom(type) || run == null || !run.RunInstaller)
				{
					continue;
				}
				Installer installer = (Installer)Activator.CreateInstance(type);
				foreach (Installer child in installer.Installers)
				{
					if (child is ServiceInstaller service)
					{
						Apply(service, path, uninstall);
					}
				}
			}
		}

		private static void Apply(ServiceInstaller service, string path, bool uninstall)
		{
			string name = ServiceController.ServicesKey + @"\" + service.ServiceName;
			if (uninstall)
			{
				Registry.LocalMachine.DeleteSubKeyTree(name, false);
				return;
			}
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(name))
			{
				key.SetValue(ServiceController.NameValue, service.ServiceName);
				key.SetValue("DisplayName", service.DisplayName ?? service.ServiceName);
				key.SetValue("Start", (int)service.StartType);
				key.SetValue("DelayedAutostart", service.DelayedAutoStart ? 1 : 0);
				key.SetValue("ImagePath", "\"" + path + "\"");
			}
		}
	}
}
