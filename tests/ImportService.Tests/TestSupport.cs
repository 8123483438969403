using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using MelnoTec.Common;

namespace ImportService.Tests
{
	/// <summary>
	/// A temporary folder, removed on Dispose.
	/// </summary>
	public sealed class TempDir : IDisposable
	{
		public TempDir()
		{
			Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ist-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path);
		}

		public string Path { get; }

		public string Sub(params string[] parts)
		{
			string path = System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());
			Directory.CreateDirectory(path);
			return path;
		}

		public string Write(string relativePath, string content)
		{
			string path = System.IO.Path.Combine(Path, relativePath);
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			File.WriteAllText(path, content);
			return path;
		}

		public void Dispose()
		{
			try
			{
				Directory.Delete(Path, true);
			}
			catch (IOException)
			{
			}
		}
	}

	/// <summary>
	/// Builds configuration XML in the form XmlConfig reads.
	/// </summary>
	public static class Cfg
	{
		public static string Setting(object name, object value)
		{
			return $"<Setting Name=\"{SecurityElement.Escape(name.ToString())}\" Value=\"{SecurityElement.Escape(value.ToString())}\"/>";
		}

		public static string Section(object name, params string[] children)
		{
			return $"<Section Name=\"{SecurityElement.Escape(name.ToString())}\">{string.Concat(children)}</Section>";
		}

		public static string Xml(params string[] children)
		{
			return "<Config>" + string.Concat(children) + "</Config>";
		}

		public static IConfig Load(TempDir dir, params string[] children)
		{
			return new XmlConfig(dir.Write("cfg-" + Guid.NewGuid().ToString("N") + ".xml", Xml(children)), 30);
		}

		/// <summary>
		/// The Cloud section that logs in to a DMS store folder made by Dms.CreateStore.
		/// </summary>
		public static string Cloud(string storePath, params string[] extra)
		{
			return Section("Cloud", new[] { Setting("Href", new Uri(storePath).AbsoluteUri), Setting("User", "import"), Setting("Password", "secret") }.Concat(extra).ToArray());
		}
	}

	/// <summary>
	/// Makes DMS store folders for the DMS stand-in.
	/// </summary>
	public static class Dms
	{
		/// <summary>
		/// A store with user import/secret, the given permissions and plugins, and root meta fields
		/// whose ids equal their names.
		/// </summary>
		public static string CreateStore(TempDir dir, string[] permissions, string erpFolder, params string[] fields)
		{
			string store = dir.Sub("dms");
			string plugins = erpFolder == null ? "{}" : "{\"erp\":\"ERP1\",\"Rest-API\":\"" + new Uri(erpFolder).AbsoluteUri + "\"}";
			File.WriteAllText(System.IO.Path.Combine(store, "settings.json"),
				"{\"Users\":[{\"Name\":\"import\",\"Password\":\"secret\"}],\"Permissions\":[" +
				string.Join(",", permissions.Select(p => "\"" + p + "\"")) + "],\"Plugins\":" + plugins + ",\"DefaultVersionIncrement\":\"1.0.0.0\",\"DisplayedVersionFields\":2}");
			File.WriteAllText(System.IO.Path.Combine(store, "store.json"),
				"{\"Fields\":[" + string.Join(",", fields.Select(f => "{\"Id\":\"" + f + "\",\"Name\":\"" + f + "\",\"Type\":\"Text\"}")) + "]}");
			return store;
		}
	}

	/// <summary>
	/// Collects what the program logs while it is not disposed.
	/// </summary>
	public sealed class LogCapture : TraceListener
	{
		private readonly List<string> lines = new List<string>();

		public LogCapture()
		{
			Logging.Listeners.Add(this);
		}

		public string Text => string.Join("\n", lines);

		public override void Write(string message) => lines.Add(message);

		public override void WriteLine(string message) => lines.Add(message);

		protected override void Dispose(bool disposing)
		{
			Logging.Listeners.Remove(this);
			base.Dispose(disposing);
		}
	}
}
