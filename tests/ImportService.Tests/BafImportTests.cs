using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// BafImportTask through ProviderRegistry: files named 1071977606 in in/&lt;folder&gt;/ go to the BAF
	/// stand-in, whose folder (the DMS store's Rest-API plugin value) holds baf.json.
	/// </summary>
	public class BafImportTests
	{
		/// <summary>
		/// One import definition: Run's defaults "Invoices" and "imp-1" match its ApplicationName
		/// and Id, and Stored looks under app-7, its ApplicationId.
		/// </summary>
		private const string Defs = "[{\"ApplicationName\":\"Invoices\",\"ApplicationId\":\"app-7\",\"Id\":\"imp-1\"}]";

		// One line: the lines of a parameter file are joined with a hidden separator.
		private const string Params = "{\"customer\": \"${1071981521[\"0\"]}\", \"prefix\": ${pre},}";

		[Fact]
		public void ImportsEachFileWithItsParametersAndMovesItToProcessed()
		{
			using (var dir = Setup("A-100", "B-200"))
			{
				dir.Write("params/A-100.json", Params);
				dir.Write("params/B-200.json", Params);

				// The parameter path is itself an expression, evaluated per input file: the
				// expected customer values below show it yields the file's folder name, so folder
				// A-100 reads params/A-100.json.
				Assert.Equal(0, Run(dir, param: Path.Combine(dir.Path, "params", "${1071981521[\"0\"]}.json")));

				Dictionary<string, string> stored = Stored(dir, "imp-1");
				Assert.Equal(new[] { "A-100", "B-200" }, stored.Keys.OrderBy(k => k));
				// The same expression fills customer. The prefix 1071 is the named group pre of
				// the filter ^(?<pre>\d{4})\d+$ matched against the file name 1071977606, which
				// gives its first four digits. The trailing comma is gone and the JSON is
				// rewritten with two-space indents. Removing \r lets the check hold for either
				// line ending.
				Assert.Equal("{\n  \"customer\": \"B-200\",\n  \"prefix\": 1071\n}", stored["B-200"].Replace("\r", ""));
				Assert.Contains("\"customer\": \"A-100\"", stored["A-100"]);
				// Moved returns the parent folder name of each input file found under done,
				// sorted.
				Assert.Equal(new[] { "A-100", "B-200" }, Moved(dir, "done"));
			}
		}

		[Fact]
		public void WithoutParameterFileOnlyTheFileIsSentMatchedByApplicationId()
		{
			using (var dir = Setup("A-100"))
			{
				// Passing the ApplicationId app-7 instead of the name still finds the definition
				// imp-1.
				Assert.Equal(0, Run(dir, app: "app-7"));

				Assert.Null(Stored(dir, "imp-1")["A-100"]);
				Assert.Equal(new[] { "A-100" }, Moved(dir, "done"));
			}
		}

		/// <summary>
		/// Three cases: text that is not JSON, a JSON array rather than an object, and null, for
		/// which no parameter file is written at all.
		/// </summary>
		[Theory]
		[InlineData("not json ${pre}")]
		[InlineData("[1, 2]")]
		[InlineData(null)]
		public void ParameterFileMissingOrNotAJsonObjectGivesCode3(string content)
		{
			using (var dir = Setup("A-100"))
			using (var log = new LogCapture())
			{
				if (content != null)
					dir.Write("params/A-100.json", content);

				Assert.Equal(3, Run(dir, param: Path.Combine(dir.Path, "params", "${1071981521[\"0\"]}.json")));

				// The log holds one text for a missing file and another for bad content, and a
				// common text in both cases.
				Assert.Contains(content == null ? "1071988435" : "1071987604", log.Text);
				Assert.Contains("1071987671", log.Text);
				Assert.Empty(Stored(dir, "imp-1"));
				Assert.Equal(new[] { "A-100" }, Moved(dir, "err"));
			}
		}

		[Fact]
		public void LockedFileGivesCode7AndStaysInPlace()
		{
			using (var dir = Setup("A-100"))
			using (var log = new LogCapture())
			using (new FileStream(Path.Combine(dir.Path, "in", "A-100", "1071977606"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				Assert.Equal(7, Run(dir));

				Assert.Contains("1071987193", log.Text);
				Assert.Empty(Stored(dir, "imp-1"));
				// The locked file stays in in and is neither moved to err nor sent.
				Assert.Equal(new[] { "A-100" }, Moved(dir, "in"));
				Assert.Empty(Moved(dir, "err"));
			}
		}

		/// <summary>
		/// Each row breaks one check. An import id imp-9 that baf.json lacks gives code 1. A blank
		/// application name, an empty import id, or the missing subsection 1071987965 (section
		/// false) each give code 4.
		/// </summary>
		[Theory]
		[InlineData("Invoices", "imp-9", true, 1, "1071987523")]
		[InlineData(" ", "imp-1", true, 4, "1071986824")]
		[InlineData("Invoices", "", true, 4, "1071986870")]
		[InlineData("Invoices", "imp-1", false, 4, "1071986943")]
		public void JobCheckFailureEndsTheRunAndLeavesTheFile(string app, string import, bool section, int code, string message)
		{
			using (var dir = Setup("A-100"))
			using (var log = new LogCapture())
			{
				// Passing null as param leaves out the parameter-file setting.
				Assert.Equal(code, Run(dir, app, import, null, section));

				Assert.Contains(message, log.Text);
				Assert.Empty(Stored(dir, "imp-1"));
				Assert.Equal(new[] { "A-100" }, Moved(dir, "in"));
			}
		}

		[Fact]
		public void GetImportsIsCachedPerConnection()
		{
			// The singleton is shared by every test, so the finally block disconnects it even when
			// an assertion fails.
			var manager = Singleton<ConnectionManager, ConnectionManager>.Instance;
			using (var first = Setup())
			using (var second = Setup())
			{
				try
				{
					// The second store's baf.json holds a different definition, Id x, so reading
					// from it can be told apart from the first.
					File.WriteAllText(Path.Combine(second.Path, "erp", "baf.json"), "[{\"ApplicationName\":\"B\",\"ApplicationId\":\"b\",\"Id\":\"x\"}]");
					IConfig cloud = Cfg.Load(first, Cfg.Cloud(Path.Combine(first.Path, "dms"))).GetSection("Cloud");

					Assert.NotNull(manager.GetBafConnection(cloud, "ImportService", "m"));
					var imports = manager.GetImports();
					Assert.Equal("imp-1", imports.Single().Id);
					// After the first store's baf.json is emptied, reconnecting with the same
					// configuration still returns the same list instance: the imports were read
					// once for this connection, not on each call.
					File.WriteAllText(Path.Combine(first.Path, "erp", "baf.json"), "[]");
					Assert.NotNull(manager.GetBafConnection(cloud, "ImportService", "m"));
					Assert.Same(imports, manager.GetImports());

					// A configuration for the second store is a different connection, so
					// GetImports reads that store's baf.json again.
					IConfig other = Cfg.Load(second, Cfg.Cloud(Path.Combine(second.Path, "dms"))).GetSection("Cloud");
					Assert.NotNull(manager.GetBafConnection(other, "ImportService", "m"));
					Assert.Equal("x", manager.GetImports().Single().Id);
				}
				finally
				{
					manager.Disconnect();
				}
			}
		}

		/// <summary>
		/// A DMS store whose Rest-API folder erp/ holds baf.json, and in/&lt;sub&gt;/1071977606 holding "sub".
		/// </summary>
		private static TempDir Setup(params string[] subs)
		{
			var dir = new TempDir();
			dir.Write("erp/baf.json", Defs);
			Dms.CreateStore(dir, new string[0], Path.Combine(dir.Path, "erp"));
			// in exists even when no subfolder is given, as in GetImportsIsCachedPerConnection.
			dir.Sub("in");
			foreach (string sub in subs)
				dir.Write("in/" + sub + "/1071977606", sub);
			return dir;
		}

		private static int Run(TempDir dir, string app = "Invoices", string import = "imp-1", string param = null, bool section = true)
		{
			// Watch folder in, done and err folders, the filter regex whose group pre the
			// parameter file uses, the application and import checked against baf.json, and the
			// cloud section for the DMS store.
			var job = new List<string>
			{
				Cfg.Setting(1071988031, "job1071988687baf"), Cfg.Setting(1071978280, Path.Combine(dir.Path, "in")),
				Cfg.Setting(1071978342, "true"), Cfg.Setting(1071987311, "^(?<pre>\\d{4})\\d+$"),
				Cfg.Setting(1071983432, Path.Combine(dir.Path, "done")), Cfg.Setting(1071983448, Path.Combine(dir.Path, "err")),
				Cfg.Setting(1071986810, app), Cfg.Setting(1071986853, import), Cfg.Cloud(Path.Combine(dir.Path, "dms")),
			};
			if (param != null)
				job.Add(Cfg.Setting(1071986903, param));
			if (section)
				job.Add(Cfg.Section(1071987965));
			try
			{
				// The job list is nested in two sections, and ProcessJobs returns the run code
				// that the tests assert.
				return new ProviderRegistry(Cfg.Load(dir, Cfg.Section(1071987845, Cfg.Section(1071987858, job.ToArray())))).ProcessJobs(true, true);
			}
			finally
			{
				Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			}
		}

		/// <summary>
		/// What the stand-in stored for the import, by file content: the JSON data part or null.
		/// </summary>
		private static Dictionary<string, string> Stored(TempDir dir, string import)
		{
			string root = Path.Combine(dir.Path, "erp", "baf", "app-7", import);
			return !Directory.Exists(root) ? new Dictionary<string, string>() : Directory.GetDirectories(root).ToDictionary(
				d => File.ReadAllText(Path.Combine(d, "1071977606")),
				d => File.Exists(Path.Combine(d, "1071987106.json")) ? File.ReadAllText(Path.Combine(d, "1071987106.json")) : null);
		}

		/// <summary>
		/// The folders of the input files found under dir/folder.
		/// </summary>
		private static string[] Moved(TempDir dir, string folder)
		{
			string root = Path.Combine(dir.Path, folder);
			// The search runs through all subfolders, so files nested deeper under the folder are
			// found too, and each is named by its immediate parent folder, such as A-100.
			return !Directory.Exists(root) ? new string[0] : Directory.GetFiles(root, "1071977606", SearchOption.AllDirectories)
				.Select(f => Path.GetFileName(Path.GetDirectoryName(f))).OrderBy(n => n).ToArray();
		}
	}
}
