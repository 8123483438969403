/*
 * Tests the XML import paths against an ERP folder and a DMS store built in a temporary directory.
 * Some tests do whole runs through ProviderRegistry, others wire ConflictPriorityCalculator,
 * XmlImportStep or XmlEntityImporter and the failure handling by hand. Job writes erp.json, the
 * store and one job entry. Imported reads back each file the ERP side wrote to erp/imports.
 * ConnectionManager's singleton is disconnected in finally because it outlives a single test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using Xunit;

namespace ImportService.Tests
{
	public class XmlImportTests
	{
		/// <summary>
		/// Two Order entities: 4711 with a file field naming scan.pdf, and 4712 with no file.
		/// </summary>
		const string Two = "<Orders><Entity Type=\"Order\"><Field Name=\"Number\">4711</Field><Field Name=\"Scan\" File=\"scan.pdf\"/></Entity>"
			+ "<Entity Type=\"Order\"><Field Name=\"Number\">4712</Field></Entity></Orders>";

		// scan.pdf twice and the XML file itself: recorded once, without the self-reference
		const string Refs = "<Orders><Entity Type=\"Order\"><Field Name=\"A\" File=\"scan.pdf\"/><Field Name=\"B\" File=\"scan.pdf\"/><Field Name=\"C\" File=\"1071977606\"/></Entity></Orders>";

		/// <summary>
		/// The filter picks Item and Customer elements. Doc's XPath yields a file name, and Src is
		/// a quoted literal whose ${1071977557} expands to the XML file's name, 1071977606 in the
		/// test.
		/// </summary>
		const string Filter = "<XmlImportRoot><Entities><Entity Type=\"Item\" XPath=\"//Item\"><Field Name=\"Sku\" XPath=\"@sku\"/>"
			+ "<Field Name=\"Doc\" XPath=\"doc/@file\" File=\"true\"/><Field Name=\"Src\" XPath=\"'${1071977557}'\"/></Entity>"
			+ "<Entity Type=\"Customer\" XPath=\"//Customer\"><Field Name=\"Id\" XPath=\"@id\"/></Entity></Entities></XmlImportRoot>";

		/// <summary>
		/// An ERP folder with a Logic action OrderImport and a picture grid action Other, a DMS store
		/// whose plugins point at it, and a job entry over dir/in moving to dir/ok and dir/err.
		/// </summary>
		static IConfig Job(TempDir dir, string section, string list, string actionId, params string[] extra)
		{
			// section and list name the outer section and its list. Numeric names let a registry
			// run find the job, while s and l serve direct GetListSetting reads. extra settings
			// follow the fixed ones.
			string erp = dir.Sub("erp");
			File.WriteAllText(Path.Combine(erp, "erp.json"), "{\"RootActions\":[{\"ActionName\":\"OrderImport\",\"ActionType\":\"Logic\",\"ActionParameter\":\"Main\"},"
				+ "{\"ActionName\":\"Other\",\"ActionType\":\"PictureGridPage\",\"ActionParameter\":\"Main\"}]}");
			string store = Dms.CreateStore(dir, new string[0], erp);
			string[] settings =
			{
				Cfg.Setting(1071988031, "job1071988687a"), Cfg.Setting("actionId", actionId), Cfg.Setting("referenceDirs", "^1071977606$"),
				Cfg.Setting(1071978280, dir.Sub("in")), Cfg.Setting(1071978342, "true"),
				Cfg.Setting(1071983432, Path.Combine(dir.Path, "ok")), Cfg.Setting(1071983448, Path.Combine(dir.Path, "err")),
				Cfg.Section(1071987965), Cfg.Cloud(store)
			};
			return Cfg.Load(dir, Cfg.Section(section, Cfg.Section(list, settings.Concat(extra).ToArray())));
		}

		static int Run(IConfig config)
		{
			try
			{
				return new ProviderRegistry(config).ProcessJobs(true, true);
			}
			finally
			{
				// Disconnect runs even if the run throws, so no connection stays open into the
				// next test.
				Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			}
		}

		static string Moved(TempDir dir, string target, string file)
		{
			// The target under ok or err keeps the job name, the 1071977231 level and the a
			// subfolder.
			return Path.Combine(dir.Path, target, "job1071988687a", "1071977231", "a", file);
		}

		static XElement[] Imported(TempDir dir)
		{
			string imports = Path.Combine(dir.Path, "erp", "imports");
			// A missing imports folder means nothing was imported and yields an empty array.
			return Directory.Exists(imports) ? Directory.GetFiles(imports).Select(f => XDocument.Load(f).Root).ToArray() : new XElement[0];
		}

		[Fact]
		public void XmlImportStepImportsEntitiesAndMovesTheReferencedFile()
		{
			using (var dir = new TempDir())
			{
				IConfig config = Job(dir, 1071987736.ToString(), 1071987753.ToString(), "OrderImport");
				dir.Write("in/a/1071977606", Two);
				dir.Write("in/a/scan.pdf", "%PDF-1.4");

				Assert.Equal(0, Run(config));

				Assert.True(File.Exists(Moved(dir, "ok", "1071977606")));
				Assert.True(File.Exists(Moved(dir, "ok", "scan.pdf")));
				// Both entities go into one transaction tagged OrderImport, and scan.pdf moves
				// with the XML file because an entity references it.
				XElement transaction = Imported(dir).Single().Elements("Transaction").Single();
				Assert.Equal("OrderImport", (string)transaction.Attribute("Data"));
				Assert.Equal(new[] { "4711", "4712" }, transaction.Elements("Entity").Select(e => e.Elements("Field").First().Value));
			}
		}

		[Fact]
		public void XmlEntityImporterImportsWhatItsExpandedFilterPicks()
		{
			using (var dir = new TempDir())
			{
				string filter = dir.Write("filter.xml", Filter);
				IConfig config = Job(dir, 1071987769.ToString(), 1071987806.ToString(), "OrderImport", Cfg.Setting(Constants.CFGPARAM_XMLIMPORT_FILTER, filter));
				dir.Write("in/a/1071977606", "<D><Item sku=\"A-1\"><doc file=\"note.txt\"/></Item><Item sku=\"B-2\"/><Customer id=\"C9\"/></D>");
				dir.Write("in/a/note.txt", "note");

				Assert.Equal(0, Run(config));

				Assert.True(File.Exists(Moved(dir, "ok", "1071977606")));
				Assert.True(File.Exists(Moved(dir, "ok", "note.txt")));
				XElement[] transactions = Imported(dir).Single().Elements("Transaction").ToArray();
				// Entities come in document order, two Items and then the Customer.
				Assert.Equal(new[] { "Item", "Item", "Customer" }, transactions.SelectMany(t => t.Elements("Entity")).Select(e => (string)e.Attribute("Type")));
				Assert.Equal("1071977606", transactions[0].Elements("Entity").First().Elements("Field").Single(f => (string)f.Attribute("Name") == "Src").Value);
			}
		}

		[Fact]
		public void MissingActionIdStopsRegistration()
		{
			using (var dir = new TempDir())
			{
				// An actionId of a single space fails registration with 4, and the input stays
				// where it is.
				IConfig config = Job(dir, 1071987736.ToString(), 1071987753.ToString(), " ");
				string path = dir.Write("in/a/1071977606", Two);

				Assert.Equal(4, Run(config));
				Assert.True(File.Exists(path));
			}
		}

		/// <summary>
		/// One XML file through the job's own classes, as ImportRunBase joins them.
		/// </summary>
		[Theory]
		[InlineData(false, "Other", Two, null, false, 3, "'Other' not found")]
		[InlineData(false, "OrderImport", "<Orders/>", null, false, 3, "No entities")]
		[InlineData(false, "OrderImport", Refs, null, true, 7, "locked")]
		[InlineData(true, "OrderImport", Two, null, false, 3, "No valid data")]
		[InlineData(true, "OrderImport", Two, "<XmlImportRoot><Entities/></XmlImportRoot>", false, 3, "any entity types")]
		public void FailuresGiveTheirStatus(bool entities, string actionId, string xml, string filter, bool lockScan, int status, string message)
		{
			using (var dir = new TempDir())
			{
				// The filter path is always passed, but the file exists only when the row gives
				// one. The entities row without a filter expects No valid data.
				string filterPath = Path.Combine(dir.Path, "filter.xml");
				if (filter != null)
				{
					File.WriteAllText(filterPath, filter);
				}
				IConfig job = Job(dir, "s", "l", actionId, Cfg.Setting(Constants.CFGPARAM_XMLIMPORT_FILTER, filterPath)).GetListSetting("s", "l")[0];
				string path = dir.Write("in/a/1071977606", xml);
				string scan = dir.Write("in/a/scan.pdf", "%PDF-1.4");
				XmlImportStep step = entities ? new XmlEntityImporter("job1071988687a", job) : new XmlImportStep("job1071988687a", job);
				// Configure must return true before CollectItems. Only the XML file matches
				// ^1071977606$, hence Single.
				var calc = new ConflictPriorityCalculator();
				calc.SetLabel("^1071977606$");
				var vars = new EvaluationVars();
				Assert.True(calc.Configure(job, vars));
				try
				{
					using (lockScan ? new FileStream(scan, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
					{
						var entry = (ExpressionEntry)calc.CollectItems(vars).Single();
						// PrepareContext must return 0 before the importer is created. On failure
						// the importer gives no item and a failure carrying the row's status and
						// message.
						Assert.Equal(0, step.PrepareContext(calc, vars).result);
						step.CreateImporterForFileImportSub(entry, out ImportItem2 item, out IFailureInfo failure);

						Assert.Null(item);
						Assert.Equal(status, failure.GetErrorCode());
						Assert.Contains(message, failure.GetErrorMessage());
						// Refs names scan.pdf twice plus the XML file itself, yet only scan.pdf is
						// recorded, once, for the XML path.
						if (lockScan)
						{
							Assert.Equal(new[] { scan }, calc.GetDependencies()[path]);
						}
					}
				}
				finally
				{
					// Execute and Disconnect run even when an assertion fails.
					calc.Execute();
					Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
				}
			}
		}

		/// <summary>
		/// The XML file moves; its dependency can't (a file stands where its target folder would be).
		/// </summary>
		[Theory]
		[InlineData(0, "ok", 5)]
		[InlineData(3, "err", 6)]
		public void DependencyLeftBehindRaisesTheCode(int status, string target, int code)
		{
			using (var dir = new TempDir())
			{
				IConfig job = Job(dir, "s", "l", "OrderImport").GetListSetting("s", "l")[0];
				string path = dir.Write("in/a/1071977606", Two);
				string dependency = dir.Write("in/d/scan.pdf", "%PDF-1.4");
				// A file named d stands where the dependency's target folder must be created.
				dir.Write(Path.Combine(target, "job1071988687a", "1071977231", "d"), "in the way");
				var calc = new ConflictPriorityCalculator();
				calc.SetLabel("^1071977606$");
				var vars = new EvaluationVars();
				Assert.True(calc.Configure(job, vars));
				var entry = (ExpressionEntry)calc.CollectItems(vars).Single();
				// The dependency is set by hand: in/d/scan.pdf belongs to the XML path.
				calc.GetDependencies()[path] = new[] { dependency };
				// The result is keyed to the entry's handle. Status 0 sends the XML file to ok and
				// status 3 to err.
				var result = new ErrorResult();
				result.SetMessageKey(entry.GetHandle());
				result.SetStatus(status);

				// The dependency can't follow, so the result is 5 on the ok path and 6 on the err
				// path, while the XML file itself still moves.
				Assert.Equal(code, calc.HandleFailures(new IFailureInfo[] { result }));
				calc.Execute();

				Assert.True(File.Exists(Moved(dir, target, "1071977606")));
				Assert.True(File.Exists(dependency));
			}
		}

		[Fact]
		public void ResXImportGivesOneResultPerGroup()
		{
			using (var dir = new TempDir())
			{
				IConfig job = Job(dir, "s", "l", "OrderImport").GetListSetting("s", "l")[0];
				try
				{
					// Opens the ERP connection from the job's connection section before the filter
					// runs.
					Assert.NotNull(Singleton<ConnectionManager, ConnectionManager>.Instance.GetErpConnection(ConnectionManager.GetConnectionSection(job), "x", "y"));
					// The last group's second collection fails, and so does the group.
					ResourceGroup[] groups = new[] { "OrderImport", "Gone", "", "OrderImport|Gone" }.Select(actions =>
					{
						var group = new ResourceGroup();
						group.SetKey(new ArchiveItemBase());
						group.SetEntityCollections(actions.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(action =>
						{
							var collection = new ResXImportEntityCollection(action);
							collection.Entities.Add(new MelnoTec.Common.ResXImport.ResXImportEntity("Order"));
							return collection;
						}).ToArray());
						return group;
					}).ToArray();

					IFailureInfo[] results = new ResXEntityImporter().Filter(groups).ToArray();

					Assert.Equal(groups.Select(g => g.GetHandle()), results.Select(r => r.GetHandle()));
					// Results come one per group in group order, and only the first succeeds. The
					// empty group's message is 1071973397, and the Gone groups name the missing
					// action.
					Assert.Equal(new[] { 0, 3, 3, 3 }, results.Select(r => r.GetErrorCode()));
					Assert.Contains("'Gone'", results[1].GetErrorMessage());
					Assert.Equal("1071973397", results[2].GetErrorMessage());
					Assert.Contains("'Gone'", results[3].GetErrorMessage());
					Assert.Equal(4, Imported(dir).Single().Elements("Transaction").Count());
				}
				finally
				{
					Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
				}
			}
		}
	}
}
