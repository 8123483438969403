/*
 * Runs whole import jobs through ProviderRegistry.ProcessJobs against a DMS store folder built in
 * a temporary directory. Each test then checks the run's exit code, what reached the store and
 * where the input files were moved. Job produces one job section as XML text, which the tests edit
 * with string Replace before Run loads it. Run can place optional section defaults ahead of the
 * job. Every Replace target must match the exact text that Job and Cfg produce, or the edit
 * changes nothing.
 */
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.PAC;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// SearchStep through ProviderRegistry: files named 1071977606 in in/a, in/b go to the DMS folder Eingang/Post
	/// as Dok-a.txt, Dok-b.txt, with Kunde from the pattern group rest and Nummer (section defaults) from nr.
	/// </summary>
	public class SearchStepTests
	{
		/// <summary>
		/// Relative path that inputs reach after a successful run: the done folder set in Job, the
		/// job name, then a 1071977231 level. Files keep their in/ subfolder below it, so
		/// in/a/1071977606 ends at Dated + "a/1071977606".
		/// </summary>
		private const string Dated = "done/job1071988687a/1071977231/";

		/// <summary>
		/// The package import unless PathToDocument is a file URI or the DMS grants NO_DATE_COMPARISON_...;
		/// only the package marks the folder's fields read-only (2).
		/// </summary>
		[Theory]
		[InlineData("file:///x", false, false, false)]
		[InlineData("http://x", false, false, true)]
		[InlineData("http://x", true, false, false)]
		[InlineData("http://x", false, true, true)]
		public void RunImportsFilesWithPatternMetadata(string pathToDocument, bool permission, bool pac, bool package)
		{
			using (TempDir dir = new TempDir())
			{
				// Kunde and Nummer are created in this order. The field assertion below compares
				// values as a sequence, so it depends on this order.
				string store = Dms.CreateStore(dir, permission ? new[] { "NO_DATE_COMPARISON_ON_SEARCH_EXPRESSION" } : new string[0], null, "Kunde", "Nummer");
				string href = store;
				string cloud = Cfg.Cloud(store);
				// On the pac path the store is saved as vorlage.pac and Href points at dms.pac,
				// with a File setting naming the template. The result is then read from dms.pac
				// rather than the folder, so the run has to produce that file.
				if (pac)
				{
					PACFile.LoadFolder(store).SaveTo(null, Path.Combine(dir.Path, "vorlage.pac"));
					href = Path.Combine(dir.Path, "dms.pac");
					cloud = Cfg.Cloud(href, Cfg.Setting("File", Path.Combine(dir.Path, "vorlage.pac")));
				}
				// Both inputs have the same name and differ only by subfolder. The expected names
				// Dok-a.txt and Dok-b.txt show that Job's name pattern carries the subfolder
				// through.
				dir.Write("in/a/1071977606", "a");
				dir.Write("in/b/1071977606", "b");
				// The section defaults give Kunde the fixed pattern alt and Nummer ${nr}. The
				// K-977606 check below shows that Job's own Kunde entry wins over the default.
				string defaults = Cfg.Section(1071987874, Entries(Entry("Kunde", "Pattern", "alt"), Entry("Nummer", "Pattern", "${nr}")));
				// Removing Nummer's entry from the job text leaves Nummer to the defaults alone.
				// The pattern ^(?<nr>\d{4})(?<rest>\d+)$ splits 1071977606 into nr 1071 and rest
				// 977606, which gives Nummer 1071 and Kunde K-977606.
				Assert.Equal(0, Run(dir, Job(dir, cloud, pathToDocument, 1071979773).Replace(Entry("Nummer", "Pattern", "${nr}"), ""), defaults));
				StoreManifest data = pac ? PACFile.Open(href).Data : PACFile.LoadFolder(store).Data;
				StoreFolder post = data.Folders.Single(f => f.Name == "Post");
				Assert.Equal(new[] { "Dok-a.txt", "Dok-b.txt" }, data.Files.Where(f => f.FolderId == post.Id).Select(f => f.Name).OrderBy(n => n));
				// Every stored file carries both values in field order, Kunde first.
				Assert.All(data.Files, f => Assert.Equal(new[] { "K-977606", "1071" }, f.Fields.Select(v => v.Data)));
				// Flag bit 2 on each folder field must be set exactly when the package column is
				// true.
				Assert.All(post.Fields, f => Assert.Equal(package, (f.Flags & 2) != 0));
				// No file may remain anywhere under in/ once both inputs have moved to the done
				// path.
				Assert.Empty(Directory.GetFiles(dir.Sub("in"), "*", SearchOption.AllDirectories));
				Assert.True(File.Exists(Path.Combine(dir.Path, Dated + "a/1071977606")) && File.Exists(Path.Combine(dir.Path, Dated + "b/1071977606")));
			}
		}

		/// <summary>
		/// Each fault stops the run before any import with code 4 and leaves the files where they are.
		/// </summary>
		[Theory]
		[InlineData("/in\"", "/fehlt\"")]
		[InlineData("/err\"", "/done\"")]
		[InlineData("/done\"", "/in/done\"")]
		[InlineData("\"1071987311\"", "\"x\"")]
		[InlineData("+)$\"", "+)(\"")]
		[InlineData("<Setting Name=\"m\" Value=\"m\"/>", "<Setting Name=\"1071978149\" Value=\"1071978163\"/>")]
		[InlineData("Value=\"Nummer\"", "Value=\"\"")]
		[InlineData("Value=\"Nummer\"", "Value=\"Fehlt\"")]
		[InlineData("\"Pattern\" Value=\"${nr}\"", "\"Regex\" Value=\"x\"/><Setting Name=\"Pattern\" Value=\"y\"")]
		[InlineData("\"Pattern\" Value=\"${nr}\"", "\"P\" Value=\"y\"")]
		[InlineData("PathToDocument", "P")]
		[InlineData("secret\"", "falsch\"")]
		public void SetupFaultEndsRunWithCode4(string find, string replace)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null, "Kunde", "Nummer");
				dir.Write("in/a/1071977606", "a");
				// Each row is a find/replace on Job's text. The rows cover a missing input folder,
				// an error folder equal to the done folder, a done folder inside the input, and a
				// renamed or unbalanced regex. Others add an unknown setting, use an empty or
				// unknown field name, add a second pattern kind or an unknown kind, rename the
				// PathToDocument key, or change the login password.
				Assert.Equal(4, Run(dir, Job(dir, Cfg.Cloud(store), "http://x", 1071979773).Replace(find, replace)));
				// The input left in place and the empty store show the run stopped before touching
				// any file.
				Assert.True(File.Exists(Path.Combine(dir.Path, "in/a/1071977606")));
				Assert.Empty(PACFile.LoadFolder(store).Data.Files);
			}
		}

		/// <summary>
		/// Three runs of the same file name (ending in "(2)") under each conflict option; moved files get
		/// unique names. Versions come with 1072004005.
		/// </summary>
		[Theory]
		[InlineData("file:///x", 1071979773, 3, "Dok (2).txt", 1)]
		[InlineData("http://x", 1071979773, 3, "Dok (2).txt", 1)]
		[InlineData("file:///x", 1071979735, 0, "Dok (2).txt", 3)]
		[InlineData("http://x", 1071979735, 0, "Dok (2).txt", 3)]
		[InlineData("file:///x", 1071979752, 0, "Dok (2).txt|Dok (3).txt|Dok (4).txt", 1)]
		[InlineData("http://x", 1071979752, 0, "Dok (2).txt|Dok (2)_00_00_2.txt|Dok (2)_00_00_3.txt", 1)]
		public void NameClashFollowsConflictOption(string pathToDocument, int option, int code, string names, int versions)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null, "Kunde", "Nummer");
				// Every run targets the same fixed name, Dok (2).txt. The m/m setting in Job is
				// replaced by 1072004005 set to true. The name pattern is matched in its escaped
				// form because Cfg.Setting writes quotes as &quot;.
				string job = Job(dir, Cfg.Cloud(store), pathToDocument, option).Replace("Dok-${1071981521[&quot;0&quot;]}.txt", "Dok (2).txt")
					.Replace("<Setting Name=\"m\" Value=\"m\"/>", Cfg.Setting(1072004005, true));
				// Three runs in a row, each after rewriting the input with 1, 2 or 3, so the
				// stored content shows which run wrote last. The first run meets an empty store
				// and returns 0.
				int[] codes = new[] { "1", "2", "3" }.Select(n => { dir.Write("in/a/1071977606", n); return Run(dir, job); }).ToArray();
				Assert.Equal(new[] { 0, code, code }, codes);
				StoreManifest data = PACFile.LoadFolder(store).Data;
				// Under 1071979752 the file URI rows count the suffix up to (3) and (4), while the
				// http rows append _00_00_2 and _00_00_3 after (2). The other two options keep a
				// single file.
				Assert.Equal(names.Split('|'), data.Files.Select(f => f.Name));
				// Option 1071979735 keeps one file with three versions. Every other row has one
				// version on its first file.
				Assert.Equal(versions, data.Files[0].Versions.Count);
				// The last stored file, read from store/files/<Id>, holds 3 when runs two and
				// three succeeded and 1 when they failed with code 3.
				Assert.Equal(code == 0 ? "3" : "1", File.ReadAllText(Path.Combine(store, "files", data.Files.Last().Id)));
				// Moved inputs never overwrite each other. On success all three sit in the done
				// path. On failure runs two and three land in the error path, which leaves 2 files
				// there.
				string moved = code == 0 ? Dated : "err/job1071988687a/1071977231/";
				Assert.Equal(code == 0 ? 3 : 2, Directory.GetFiles(Path.Combine(dir.Path, moved, "a")).Length);
			}
		}

		/// <summary>
		/// Code 3 (import fails: unknown variable) goes to the error folder; a move that fails (a file where
		/// its folder should be) leaves the file with 5 or 6; a locked file (7) stays.
		/// </summary>
		[Theory]
		[InlineData("Dok.txt", null, false, 0, Dated)]
		[InlineData("${fehlt}", null, false, 3, "err/job1071988687a/1071977231/")]
		[InlineData("Dok.txt", Dated + "a", false, 5, "in/")]
		[InlineData("${fehlt}", "err/job1071988687a/1071977231/a", false, 6, "in/")]
		[InlineData("Dok.txt", null, true, 7, "in/")]
		public void HandleFailuresMovesByCode(string name, string blocker, bool locked, int code, string folder)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null, "Kunde", "Nummer");
				string input = dir.Write("in/a/1071977606", "a");
				// A blocker is a plain file at the path where the move target folder must be
				// created, so creating that folder fails. Dated + "a" is the done folder for the a
				// subfolder.
				if (blocker != null)
				{
					dir.Write(blocker, "x");
				}
				// ${fehlt} is an unknown variable, so the target name can't be built and the
				// import ends with code 3.
				string job = Job(dir, Cfg.Cloud(store), "file:///x", 1071979773).Replace("Dok-${1071981521[&quot;0&quot;]}.txt", name);
				// FileShare.None keeps the input locked for the whole run. A using on null is
				// allowed and disposes nothing.
				using (locked ? new FileStream(input, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
				{
					Assert.Equal(code, Run(dir, job));
				}
				Assert.True(File.Exists(Path.Combine(dir.Path, folder, "a/1071977606")));
				// Only unlocked Dok.txt rows store a file. The blocker row with code 5 still
				// stores one even though its input stays in in/.
				Assert.Equal(name == "Dok.txt" && !locked ? 1 : 0, PACFile.LoadFolder(store).Data.Files.Count);
			}
		}

		/// <summary>
		/// XML grouping: the XML file names the files to import through XMLWrapper and moves with its group,
		/// to the error folder when one of them fails.
		/// </summary>
		[Fact]
		public void XmlFileMovesWithItsGroup()
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null, "Kunde", "Nummer");
				// The import name becomes ${1071977557}, and the m/m setting is replaced by three
				// settings. The path setting builds each listed file as dir/in/ plus the f
				// attribute of a d element, so <d f='r2.txt'/> names in/r2.txt. /l/d matches the
				// elements the list file writes.
				string job = Job(dir, Cfg.Cloud(store), "file:///x", 1071979773).Replace("Dok-${1071981521[&quot;0&quot;]}.txt", "${1071977557}")
					.Replace("<Setting Name=\"m\" Value=\"m\"/>", Cfg.Setting(1071978149, 1071978163) + Cfg.Setting(1071975164, "/l/d")
						+ Cfg.Setting(1071978185, dir.Path + "/in/${1071973632.Evaluate(\"@f\")}"));
				// Round one lists only r2.txt, round two r1.txt and r2.txt. Both files are
				// rewritten each round, so r2.txt exists for both.
				foreach (string list in new[] { "<d f='r2.txt'/>", "<d f='r1.txt'/><d f='r2.txt'/>" })
				{
					dir.Write("in/r1.txt", "1");
					dir.Write("in/r2.txt", "2");
					dir.Write("in/1071977606", "<l>" + list + "</l>");
					// Round two imports r2.txt again under conflict option 1071979773, which fails
					// on an existing name. The XML file then follows that failure into the error
					// folder, while the imported r1.txt goes to done.
					Run(dir, job);
				}
				// Store order follows the rounds: r2.txt from round one, r1.txt from round two.
				Assert.Equal(new[] { "r2.txt", "r1.txt" }, PACFile.LoadFolder(store).Data.Files.Select(f => f.Name));
				Assert.Equal(new[] { "1071977606", "r2.txt" }, Directory.GetFiles(Path.Combine(dir.Path, "err/job1071988687a/1071977231")).Select(Path.GetFileName).OrderBy(n => n));
				Assert.True(File.Exists(Path.Combine(dir.Path, Dated + "r1.txt")));
			}
		}

		/// <summary>
		/// Builds the job as text: the conflict argument fills 1072003856, and the m/m setting is a
		/// placeholder that tests replace. The final Entries block maps Kunde to K-${rest} and
		/// Nummer to ${nr} from the regex groups.
		/// </summary>
		private static string Job(TempDir dir, string cloud, string pathToDocument, int conflict)
		{
			return Cfg.Section(1071988049, Cfg.Setting(1071988031, "job1071988687a"), Cfg.Setting(1071978342, true),
				Cfg.Setting(1071978280, dir.Sub("in")), Cfg.Setting(1071983432, dir.Path + "/done"), Cfg.Setting(1071983448, dir.Path + "/err"),
				Cfg.Setting(1071987311, @"^(?<nr>\d{4})(?<rest>\d+)$"), Cfg.Setting(1071986367, "Eingang/Post"),
				Cfg.Setting(1072003712, "Dok-${1071981521[\"0\"]}.txt"), Cfg.Setting(1072003768, true), Cfg.Setting(1072003856, conflict),
				"<Setting Name=\"m\" Value=\"m\"/>", Cfg.Section("ConnectionAndLogin", Cfg.Setting("PathToDocument", pathToDocument)), cloud,
				Entries(Entry("Kunde", "Pattern", "K-${rest}"), Entry("Nummer", "Pattern", "${nr}")));
		}

		private static string Entries(params string[] entries)
		{
			return Cfg.Section("MelveVo_ImportExport", entries);
		}

		/// <summary>
		/// Each entry is a MelveVo_ImportExport section of its own, nested in the one from Entries.
		/// kind is the setting name, Pattern here, which the code-4 rows rename.
		/// </summary>
		private static string Entry(string name, string kind, string value)
		{
			return Cfg.Section("MelveVo_ImportExport", Cfg.Setting("Name", name), Cfg.Setting(kind, value));
		}

		/// <summary>
		/// Defaults come before the job inside the 1071988035 section, and each call loads the
		/// result from a new config file.
		/// </summary>
		private static int Run(TempDir dir, string job, string defaults = "")
		{
			IConfig config = Cfg.Load(dir, Cfg.Section(1071988035, defaults, job));
			return new ProviderRegistry(config).ProcessJobs(true, true);
		}
	}
}
