/*
 * Assembly-level attribute holding a service name, a display name and a settable
 * delayed-auto-start flag. GetServiceNameAttribute reads it from the assembly that defines this
 * attribute type, so it must be applied there: without it the method logs a message and ends the
 * process with exit code 1 instead of returning.
 */
using System;

namespace MelnoTec.Common;

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class ServiceNameAttribute : Attribute
{
	private string serviceName;

	private string serviceDisplayName;

	private bool delayedAutoStart;

	public string ServiceName => serviceName;

	public string ServiceDisplayName => serviceDisplayName;

	public bool DelayedAutoStart
	{
		get
		{
			return delayedAutoStart;
		}
		set
		{
			delayedAutoStart = value;
		}
	}

	public ServiceNameAttribute(string serviceName, string serviceDisplayName)
	{
		this.serviceName = serviceName;
		this.serviceDisplayName = serviceDisplayName;
	}

	/// <summary>
	/// Single-name form uses the same text as both name and display name.
	/// </summary>
	public ServiceNameAttribute(string name)
	{
		serviceName = name;
		serviceDisplayName = name;
	}

	public static ServiceNameAttribute GetServiceNameAttribute()
	{
		object[] customAttributes = typeof(ServiceNameAttribute).Assembly.GetCustomAttributes(typeof(ServiceNameAttribute), inherit: false);
		if (customAttributes.Length == 0)
		{
			Logging.WriteInfo("Service name definition not found!", new object[0]);
			Environment.Exit(1);
		}
		return (ServiceNameAttribute)customAttributes[0];
	}
}
