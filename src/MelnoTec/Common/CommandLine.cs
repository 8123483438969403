using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelnoTec.Common
{
	/// <summary>
	/// The process arguments as parameters: "/name", "-name" or a bare word; an argument after a
	/// parameter that does not start with "-", nor with "/" unless it is a path ("/" again after the
	/// first character, as in "/etc/cfg.xml"), is that parameter's value. Names ignore case.
	/// </summary>
	public class CommandLine
	{
		private readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public CommandLine()
			: this(Environment.GetCommandLineArgs().Skip(1).ToArray())
		{
		}

		internal CommandLine(string[] args)
		{
			string last = null;
			foreach (string arg in args)
			{
				bool isSwitch = (arg.StartsWith("/") && arg.IndexOf('/', 1) < 0) || arg.StartsWith("-");
				if (!isSwitch && last != null && parameters[last] == null)
				{
					parameters[last] = arg;
				}
				else
				{
					last = isSwitch ? arg.Substring(1) : arg;
					parameters[last] = null;
				}
			}
		}

		/// <summary>
		/// The executable's file name without extension. Under Mono the process is mono itself, so
		/// the entry assembly's file is used.
		/// </summary>
		public static string AppBaseName
		{
			get
			{
				string path = Type.GetType("Mono.Runtime") != null
					? Assembly.GetEntryAssembly()?.Location
					: Process.GetCurrentProcess().MainModule.FileName;
				return Path.GetFileNameWithoutExtension(path ?? string.Empty);
			}
		}

		public string this[string name]
		{
			get
			{
				string value;
				return parameters.TryGetValue(name, out value) ? value : null;
			}
		}

		public bool ParamSpecified(string name)
		{
			return parameters.ContainsKey(name);
		}

		public bool ValueSpecified(string name)
		{
			return this[name] != null;
		}
	}
}
