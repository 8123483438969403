// Stand-in for the Windows service control manager under Mono, where ServiceController.GetServices() throws.
// Lists the services kept in the registry under HKLM\SYSTEM\CurrentControlSet\Services (Mono keeps it on disk).
#pragma warning disable CS0436
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.ServiceProcess
{
	public class ServiceController
	{
		internal const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";

		// Mono's registry lower-cases key names, so the installer also keeps the name as given in this value.
		internal const string NameValue = "ServiceName";

		private ServiceController(string serviceName)
		{
			ServiceName = serviceName;
		}

		public string ServiceName { get; }

		public static ServiceController[] GetServices()
		{
			List<ServiceController> services = new List<ServiceController>();
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey))
			{
				if (key == null)
				{
					return services.ToArray();
				}
				foreach (string name in key.GetSubKeyNames())
				{
					using (RegistryKey service = key.OpenSubKey(name))
					{
						services.Add(new ServiceController(service?.GetValue(NameValue) as string ?? name));
					}
				}
			}
			return services.ToArray();
		}
	}
}
