/*
 * Runs a permission job through ProviderRegistry against a test DMS store and checks the
 * credential rules saved in the store's PAC data. Store writes store.json with two folders and two
 * text fields, and Doc builds files that carry field texts. Run configures the job with a root
 * folder, a field filter and date suffixes. Rules reads back, for each file id, the object names
 * of its rules, which are the date strings that were found. The tests cover which files, versions
 * and fields are scanned, which dates are kept, runs that end with code 4, and a run over more
 * than a thousand files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.DMSXImport;
using MelnoTec.DMS.Connection.Types;
using MelnoTec.DMS.PAC;
using Newtonsoft.Json;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// The install command: date rules on DMS files (PermissionSyncTask.GetExtraDelay of a mail file job).
	/// </summary>
	public class PermissionSyncTests
	{
		[Fact]
		public void InstallSavesOneVisibleRulePerDateOnTheFilesBelowTheRoot()
		{
			using (TempDir dir = new TempDir())
			{
				// The file's own text and version 1.0 both hold dates, yet the asserted rule is
				// only "3.7.2020" from version 2.0. "4/8" has no 2020 suffix.
				StoreFile versioned = Doc("d2", "a2", "f1", "31/12/2020");
				versioned.Versions.Add(new StoreVersion { Version = "1.0", Fields = { Field("f1", "15-06-2020") } });
				versioned.Versions.Add(new StoreVersion { Version = "2.0", Fields = { Field("f1", "3.7.2020; 4/8") } });
				// Marked as access denied, so it gets no rule even though its date fits.
				StoreFile denied = Doc("d4", "a2", "f1", "01.01.2020");
				denied.AccessDenied = true;
				// d1's Fname date is not in a filtered field, and "1.4.2021" lacks the 2020
				// suffix. d3's "05.05.1999" is dropped by the suffix too. x1 lies directly in the
				// root folder rather than below "Akten", and gets no rule.
				string store = Store(dir, new string[0], Doc("d1", "a1", "f1", "Frist 12.03.2020 und 1.4.2021", "Fname", "7.7.2020"), versioned,
					Doc("d3", "a2", "f2", "05.05.1999, 6-6-2020"), denied, Doc("x1", NameResource.PacRootFolderUuid, "f1", "02.02.2020"));
				// Console output is captured to check the progress line, and it is restored in
				// finally even when the run fails.
				TextWriter console = Console.Out;
				StringWriter output = new StringWriter();
				Console.SetOut(output);
				try
				{
					Assert.Equal(0, Run(dir, store, "Akten", "Fristen;Bemerkung", "2020"));
				}
				finally
				{
					Console.SetOut(console);
				}
				using (PACFile pac = PACFile.LoadFolder(store))
				{
					Assert.Equal(new[] { "d1", "d2", "d3" }, pac.Data.Rules.Keys.OrderBy(k => k));
					Assert.Equal(new[] { "12.03.2020" }, pac.Data.Rules["d1"].Rules.Select(r => r.Object.Name));
					Assert.Equal(new[] { "3.7.2020" }, pac.Data.Rules["d2"].Rules.Select(r => r.Object.Name));
					Assert.Equal(new[] { "6-6-2020" }, pac.Data.Rules["d3"].Rules.Select(r => r.Object.Name));
					CredRule rule = pac.Data.Rules["d1"].Rules.Single();
					// The rule is for file d1, has a placeholder object, allows only Visible and
					// denies nothing.
					Assert.Equal(("d1", CredObjectType.Placeholder, Credential.Visible, 0), (rule.ResourceId, rule.Object.Type, rule.Allowed.Single(), rule.Denied.Length));
				}
				Assert.Contains("100.0% end save credential rules", output.ToString());
			}
		}

		/// <summary>
		/// Dates come from the fields the filter names (none: the default fields), kept when they end with a suffix.
		/// </summary>
		[Theory]
		[InlineData("f1", "Fristen", "", "Frist 12.03.2020 und 1.4.2021", "12.03.2020 1.4.2021")]
		[InlineData("f2", "fristen;Bemerkung", "2020", "31/12/2020; 4/8 und 1-2-2021", "31/12/2020")]
		[InlineData("f2", "Fristen", "", "6-6-2020", "")]
		[InlineData("Fdesc", "", "1999;2020", "05.05.1999, 6-6-2020 und 7.7.2021", "05.05.1999 6-6-2020")]
		public void DatesOfTheChosenFieldsBecomeRules(string field, string filter, string suffixes, string text, string expected)
		{
			using (TempDir dir = new TempDir())
			{
				// The rows show the following: with no suffix both dates are kept; the filter name
				// "fristen" still selects a field; a field the filter leaves out yields ""; and an
				// empty filter falls back to default fields that include "Fdesc".
				string store = Store(dir, new string[0], Doc("d1", "a2", field, text));
				Assert.Equal(0, Run(dir, store, "Akten", filter, suffixes));
				Assert.Equal(expected, string.Join(" ", Rules(store)["d1"]));
			}
		}

		[Theory]
		[InlineData("NO_CUSTOM_CREDENTIAL_TYPE", "Akten", "Fristen")]
		[InlineData("", "Akten", "Fristen;Gibtsnicht")]
		[InlineData("", "Akten", ";;")]
		[InlineData("", "Akten/Nirgends", "Fristen")]
		public void InstallAbortsWithCode4AndSavesNoRule(string permission, string root, string filter)
		{
			using (TempDir dir = new TempDir())
			{
				// The cases are a store granted the named permission, a filter naming an unknown
				// field, a filter of only separators and a root folder that does not exist.
				string store = Store(dir, permission.Length == 0 ? new string[0] : new[] { permission }, Doc("d1", "a2", "f1", "12.03.2020"));
				Assert.Equal(4, Run(dir, store, root, filter, ""));
				Assert.Empty(Rules(store));
			}
		}

		[Fact]
		public void FilesBeyondOneBatchOfThousandAllGetTheirRules()
		{
			using (TempDir dir = new TempDir())
			{
				// File i gets the date (i % 12 + 1).10.2020. For b1000, 1000 % 12 = 4 gives
				// "5.10.2020", which proves that the 1001st file was handled.
				string store = Store(dir, new string[0], Enumerable.Range(0, 1001).Select(i => Doc("b" + i, "a1", "f1", (i % 12 + 1) + ".10.2020")).ToArray());
				Assert.Equal(0, Run(dir, store, "Akten", "Fristen", ""));
				Dictionary<string, string[]> rules = Rules(store);
				Assert.Equal(1001, rules.Count);
				Assert.Equal("5.10.2020", rules["b1000"].Single());
			}
		}

		private static int Run(TempDir dir, string store, string root, string filter, string suffixes)
		{
			// The job's settings are its name, the root folder, the field filter, the date
			// suffixes and the store, nested in two sections.
			IConfig config = Cfg.Load(dir, Cfg.Section(1071988103, Cfg.Section(1071988116, Cfg.Setting(1071988031, "perm1071988687"),
				Cfg.Setting("Root Directory", root), Cfg.Setting("Document table metadata filter", filter), Cfg.Setting("Filename expressions", suffixes), Cfg.Cloud(store))));
			try
			{
				return new ProviderRegistry(config).ProcessJobs(true, false);
			}
			finally
			{
				// Disconnecting the shared connection manager keeps this store's connection from
				// carrying over into the next test.
				Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			}
		}

		/// <summary>
		/// A store with the folders Akten (a1) and Akten/2020 (a2) and the root fields Fristen (f1) and Bemerkung (f2).
		/// </summary>
		private static string Store(TempDir dir, string[] permissions, params StoreFile[] files)
		{
			// The created store.json is overwritten with a manifest holding exactly these fields,
			// folders and files.
			string store = Dms.CreateStore(dir, permissions, null);
			StoreManifest data = new StoreManifest
			{
				Fields = { new StoreField { Id = "f1", Name = "Fristen", Type = "Text" }, new StoreField { Id = "f2", Name = "Bemerkung", Type = "Text" } },
				Folders = { new StoreFolder { Id = "a1", ParentId = NameResource.PacRootFolderUuid, Name = "Akten" }, new StoreFolder { Id = "a2", ParentId = "a1", Name = "2020" } },
				Files = files.ToList()
			};
			File.WriteAllText(Path.Combine(store, "store.json"), JsonConvert.SerializeObject(data));
			return store;
		}

		/// <summary>
		/// A file with field id / text pairs.
		/// </summary>
		private static StoreFile Doc(string id, string folder, params string[] fields)
		{
			// Names each file after its id with ".pdf". Field ids and texts alternate in fields,
			// and an odd last entry is dropped.
			return new StoreFile { Id = id, FolderId = folder, Name = id + ".pdf", Fields = Enumerable.Range(0, fields.Length / 2).Select(i => Field(fields[2 * i], fields[2 * i + 1])).ToList() };
		}

		private static PacFieldData Field(string id, string text)
		{
			return new PacFieldData { FieldId = id, Data = text };
		}

		private static Dictionary<string, string[]> Rules(string store)
		{
			using (PACFile pac = PACFile.LoadFolder(store))
			{
				// Maps each file id that has rules to its rule object names; files with no rules
				// are absent.
				return pac.Data.Rules.ToDictionary(r => r.Key, r => r.Value.Rules.Select(c => c.Object.Name).ToArray());
			}
		}
	}
}
