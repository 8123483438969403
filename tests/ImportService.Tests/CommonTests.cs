/*
 * Unit tests for the shared helpers. XmlConfig is checked for reading sections, lists and typed
 * settings with defaults, failing on bad files, merging two configurations and saving encrypted
 * values. CommandLine is checked for parsing switches, words and values without regard to case.
 * ExpressionProcessing is checked for replacing ${...} parts with variables, literals, registered
 * functions, indexers, methods and XPath lookups, and for throwing ExpressionException on bad
 * input.
 */
using System;
using System.IO;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using Xunit;

namespace ImportService.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void SectionsListsAndTypedSettingsAreRead()
		{
			using (var dir = new TempDir())
			{
				IConfig config = Cfg.Load(dir,
					Cfg.Setting("Top", "1"),
					Cfg.Section("Jobs",
						Cfg.Section("Job", Cfg.Setting("Name", "a"), Cfg.Setting("Count", "42"), Cfg.Setting("On", "true")),
						Cfg.Section("Job", Cfg.Setting("Name", "b")),
						Cfg.Section("Other")));

				Assert.True(config.HasSection("Jobs"));
				// HasSection sees only direct children, and Job lies inside Jobs.
				Assert.False(config.HasSection("Job"));
				// Only the sections named Job inside Jobs are returned, in file order, so Other is
				// skipped.
				IConfig[] jobs = config.GetListSetting("Jobs", "Job");
				Assert.Equal(new[] { "a", "b" }, Array.ConvertAll(jobs, j => j.GetStringSetting("Name")));
				Assert.Equal(42, jobs[0].GetIntSetting("Count", 0));
				Assert.True(jobs[0].GetBoolSetting("On", false));
				// A setting the section lacks returns the given default: 7 here, and "x" on the
				// next line.
				Assert.Equal(7, jobs[1].GetIntSetting("Count", 7));
				Assert.Equal("x", jobs[1].GetStringSetting("Missing", "x"));
				// A missing section yields an empty array, not null or an exception.
				Assert.Empty(config.GetListSetting("Nothing", "Job"));
			}
		}

		[Fact]
		public void MissingOrBrokenFileThrows()
		{
			using (var dir = new TempDir())
			{
				// Both a missing file and truncated XML make the constructor throw.
				Assert.ThrowsAny<Exception>(() => new XmlConfig(Path.Combine(dir.Path, "none.xml"), 30));
				Assert.ThrowsAny<Exception>(() => new XmlConfig(dir.Write("bad.xml", "<Config><Setting"), 30));
			}
		}

		[Fact]
		public void MergedConfigReadsMainBeforeSubAndDefaultsApply()
		{
			using (var dir = new TempDir())
			{
				IConfig main = Cfg.Load(dir, Cfg.Setting("A", "main"), Cfg.Section("S", Cfg.Setting("X", "1")));
				IConfig sub = Cfg.Load(dir, Cfg.Setting("A", "sub"), Cfg.Setting("B", "sub"), Cfg.Section("S", Cfg.Setting("Y", "2")));
				var merged = new MergedConfig(main, sub);

				// A is in both and main wins. B exists only in sub. Section S combines X from main
				// and Y from sub.
				Assert.Equal("main", merged.GetStringSetting("A"));
				Assert.Equal("sub", merged.GetStringSetting("B"));
				Assert.Equal("1", merged.GetSection("S").GetStringSetting("X"));
				Assert.Equal("2", merged.GetSection("S").GetStringSetting("Y"));

				// A default applies to a setting that the file does not hold.
				main.SetDefaultSettings(new[] { new ConfigDefaultSetting { Name = "D", Value = "default" } });
				Assert.Equal("default", main.GetStringSetting("D"));
			}
		}

		[Fact]
		public void EncryptedSettingIsSavedProtectedAndReadBack()
		{
			using (var dir = new TempDir())
			{
				string path = dir.Write("c.xml", Cfg.Xml(Cfg.Setting("Plain", "p")));
				var config = new XmlConfig(path, 30);
				// Declaring Pwd as Encrypted through its default before saving makes the file hold
				// only the protected form, while GetStringSetting still returns the clear text.
				config.SetDefaultSettings(new[] { new ConfigDefaultSetting { Name = "Pwd", Value = string.Empty, Flags = ConfigValueFlag.Encrypted } });
				config.SaveStringSetting("Pwd", "geheim");
				// Saving null removes the setting from the file altogether.
				config.SaveStringSetting("Plain", null);

				string saved = File.ReadAllText(path);
				Assert.DoesNotContain("geheim", saved);
				Assert.DoesNotContain("Plain", saved);
				Assert.Equal("geheim", config.GetStringSetting("Pwd"));
				var reread = new XmlConfig(path, 30);
				// A freshly loaded config needs the same Encrypted default to read Pwd back in
				// clear text.
				reread.SetDefaultSettings(new[] { new ConfigDefaultSetting { Name = "Pwd", Value = string.Empty, Flags = ConfigValueFlag.Encrypted } });
				Assert.Equal("geheim", reread.GetStringSetting("Pwd"));
			}
		}
	}

	public class CommandLineTests
	{
		[Fact]
		public void SwitchesWordsAndValuesAreParsedIgnoringCase()
		{
			// -s is directly followed by another switch, so it has no value, while /d takes
			// /etc/cfg.xml as its value even though that value starts with a slash. install is a
			// plain word.
			var line = new CommandLine(new[] { "/C", "cfg.xml", "install", "-s", "/1072000180", "evt", "/d", "/etc/cfg.xml" });

			Assert.Equal("cfg.xml", line["c"]);
			Assert.Equal("/etc/cfg.xml", line["d"]);
			// Switch and word names match regardless of case.
			Assert.True(line.ParamSpecified("INSTALL"));
			Assert.True(line.ParamSpecified("s"));
			Assert.False(line.ValueSpecified("s"));
			Assert.True(line.ValueSpecified("1072000180"));
			Assert.False(line.ParamSpecified("u"));
			Assert.Null(line["u"]);
		}
	}

	public class ExpressionTests
	{
		static ExpressionTests()
		{
			// The static constructor registers Upper once for the class. The arguments 1 and 2 fit
			// the cases below: Upper() and three arguments both throw.
			ExpressionFunction.RegisterFunction("Upper", a => a[0].ToString().ToUpperInvariant(), 1, 2);
		}

		private static EvaluationVars Vars()
		{
			var xml = new System.Xml.XPath.XPathDocument(new StringReader("<a><b>Xoc</b></a>")).CreateNavigator();
			// A variable with a numeric name, a string array, and an XPath navigator wrapped for
			// Evaluate.
			return new EvaluationVars { { "name", "Doc" }, { "1071977606", "hidden" }, { "dirs", new[] { "in", "out" } }, { "xml", new WeldaVik.Imports.FileImport.XMLWrapper(xml) } };
		}

		[Theory]
		[InlineData("plain ${name}.pdf", "plain Doc.pdf")]
		[InlineData("${NAME}", "Doc")]
		[InlineData("${1071977606}/${42}", "hidden/42")]
		[InlineData("${\"lit\"}", "lit")]
		[InlineData("${Upper(name)}", "DOC")]
		[InlineData("${dirs[1]}", "out")]
		[InlineData("${name.ToLower()}", "doc")]
		[InlineData("${xml.Evaluate(\"/a/b\")}", "Xoc")]
		[InlineData("no expression", "no expression")]
		public void ExpressionsAreReplaced(string text, string expected)
		{
			// Each call gets fresh variables from Vars.
			Assert.Equal(expected, ExpressionProcessing.Process(text, Vars()));
		}

		[Theory]
		[InlineData("${unknown}")]
		[InlineData("${Nope(name)}")]
		[InlineData("${Upper()}")]
		[InlineData("${Upper(name, name, name)}")]
		[InlineData("${name")]
		[InlineData("${dirs[5]}")]
		public void BadExpressionsThrow(string text)
		{
			// In order: an unknown variable, an unregistered function, too few and too many
			// arguments for Upper, an unclosed ${, and index 5 into the two-element array.
			Assert.Throws<ExpressionException>(() => ExpressionProcessing.Process(text, Vars()));
		}
	}
}
