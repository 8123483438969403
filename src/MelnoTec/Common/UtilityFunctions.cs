using System.IO;
using System.Reflection;
using System.Text;

namespace MelnoTec.Common
{
	public static class UtilityFunctions
	{
		/// <summary>
		/// One line: application name, version and company.
		/// </summary>
		public static string AppInfoHeader
		{
			get
			{
				AssemblyName name = Assembly.GetExecutingAssembly().GetName();
				return name.Name + " " + name.Version + " - " + ApplicationCompany;
			}
		}

		/// <summary>
		/// The assembly's company attribute; without one the same fallback as AppPaths.
		/// </summary>
		public static string ApplicationCompany
		{
			get
			{
				AssemblyCompanyAttribute attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCompanyAttribute>();
				return string.IsNullOrEmpty(attribute?.Company) ? "MelnoTec" : attribute.Company;
			}
		}

		/// <summary>
		/// Joins the non-empty parts with the platform separator, without doubling separators.
		/// </summary>
		public static string PathJoin(params string[] parts)
		{
			StringBuilder result = new StringBuilder();
			foreach (string part in parts)
			{
				if (string.IsNullOrEmpty(part))
				{
					continue;
				}
				string next = part;
				if (result.Length > 0)
				{
					bool endsWithSeparator = IsSeparator(result[result.Length - 1]);
					if (endsWithSeparator)
					{
						next = next.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
					}
					else if (!IsSeparator(next[0]))
					{
						result.Append(Path.DirectorySeparatorChar);
					}
				}
				result.Append(next);
			}
			return result.ToString();
		}

		private static bool IsSeparator(char c)
		{
			return c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;
		}
	}
}
