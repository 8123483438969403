/*
 * Drives scan import jobs by hand on PDFs written to a temp "in" folder, against a DMS test store
 * that may point to an ERP plugin folder described by erp.json. Each test builds the job config,
 * prepares the import state and the pipeline with PrepareContext, and turns each path into an
 * entry. It creates an import item per entry, filters the items through the pipeline and commits
 * with state.Execute. Results are checked in the store's PAC file list and in the ERP plugin's
 * imports folder. The shared connection manager is disconnected when each test ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.PAC;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// Scan import jobs (ImporterSelector, PdfScanImporter). FileArchiver's hidden mask and the fixed
	/// PDF pattern never match one name, so each pipeline is run on a PDF entry made as FileArchiver
	/// makes it.
	/// </summary>
	public sealed class ScanImportTests : IDisposable
	{
		/// <summary>
		/// A minimal PDF. b.pdf appends a comment line, so the two files differ and each stored
		/// copy can be matched to its source.
		/// </summary>
		private static readonly byte[] Pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n1 0 obj<<>>endobj\ntrailer<<>>\n%%EOF\n");
		private readonly TempDir dir = new TempDir();

		public void Dispose()
		{
			Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			dir.Dispose();
		}

		[Theory]
		[InlineData("SCAN_IMPORT")]
		[InlineData("NONE")]
		public void SelectorImportsPdfsIntoDmsOrErp(string permission)
		{
			// Two actions with the same type. With SCAN_IMPORT the PDFs go into the DMS; otherwise
			// they go to the ERP under "Postschranke".
			string erp = Erp("Postschranke", "PictureGridPage", "LocalScan", "PictureGridPage");
			string store = Dms.CreateStore(dir, new[] { permission }, erp);
			IConfig config = Job(store, true);
			string[] pdfs = { Path.Combine(dir.Sub("in"), "a.pdf"), Path.Combine(dir.Sub("in"), "b.pdf") };
			File.WriteAllBytes(pdfs[0], Pdf);
			File.WriteAllBytes(pdfs[1], Pdf.Concat(Encoding.ASCII.GetBytes("%b\n")).ToArray());
			var selector = new ImporterSelector("scan1071988687a", config);
			Assert.Equal(2, selector.ComputeSeconds());

			DefaultImportState state = State(config);
			(int result, IFilterPipeline pipeline) = selector.PrepareContext(state, new EvaluationVars());
			Assert.Equal(0, result);
			ExpressionEntry[] entries = pdfs.Select(p => Entry(state, p)).ToArray();
			var items = entries.Select(e =>
			{
				// A null failure means an import item was created for the entry.
				selector.CreateImporterForFileImportSub(e, out ImportItem2 item, out IFailureInfo failure);
				Assert.Null(failure);
				return item;
			}).ToArray();
			IFailureInfo[] done = pipeline.Filter(items).ToArray();
			state.Execute();

			// The pipeline returns one result per entry, in entry order, each without an error.
			Assert.Equal(entries.Select(e => e.GetHandle()), done.Select(d => d.GetHandle()));
			Assert.All(done, d => Assert.Equal(0, d.GetErrorCode()));
			string[] expected = pdfs.Select(p => Convert.ToBase64String(File.ReadAllBytes(p))).ToArray();
			StoreFile[] scans = PACFile.LoadFolder(store).Data.Files.ToArray();
			string[] imports = Imports(erp);
			if (permission == "SCAN_IMPORT")
			{
				Assert.All(done, d => Assert.Equal(ResultKind.Delete, ((ErrorResult)d).GetKind()));
				Assert.Empty(imports);
				Assert.All(scans, f => Assert.StartsWith("Scan_", f.Name));
				Assert.Equal(2, scans.Select(f => f.Name).Distinct().Count());
				// The stored copies hold the source bytes in the same order as the PDFs.
				Assert.Equal(expected, scans.Select(f => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(store, "files", f.Id)))));
			}
			else
			{
				Assert.Empty(scans);
				// The ERP path writes one import file with one Transaction per PDF, whose Content
				// field holds the PDF as base64.
				XElement[] transactions = XDocument.Load(Assert.Single(imports)).Root.Elements("Transaction").ToArray();
				Assert.All(transactions, t => Assert.Equal("Postschranke", (string)t.Attribute("Data")));
				Assert.Equal(expected, transactions.Select(t => t.Element("Entity").Elements("Field").Single(f => (string)f.Attribute("Name") == "Content").Value));
			}
		}

		[Theory]
		[InlineData(false, true)]
		[InlineData(true, false)]
		public void ErpImportWithoutConnectionGives4(bool connectionSection, bool erpPlugin)
		{
			string erp = Erp("LocalScan", "PictureGridPage");
			// One case has a plugin but no connection section, the other a connection section but
			// no plugin; both must make PrepareContext return 4.
			IConfig config = Job(Dms.CreateStore(dir, new string[0], erpPlugin ? erp : null), connectionSection);
			var selector = new ImporterSelector("scan1071988687a", config);

			Assert.Equal(4, selector.PrepareContext(State(config), new EvaluationVars()).result);
		}

		/// <summary>
		/// An ERP session that fails to open is not kept, and a DMS without the ERP plugin shows none of the
		/// previous ERP's view actions.
		/// </summary>
		[Fact]
		public void ErpSessionIsKeptOnlyOnceOpenAndEndsWithItsDmsConnection()
		{
			var manager = Singleton<ConnectionManager, ConnectionManager>.Instance;
			// The store points to the erp folder before any erp.json exists there, so the first
			// connection attempt throws.
			IConfig withErp = ConnectionManager.GetConnectionSection(Job(Dms.CreateStore(dir, new string[0], dir.Sub("erp")), true));
			Assert.ThrowsAny<Exception>(() => manager.GetErpConnection(withErp, "x", "y"));
			Erp("LocalScan", "PictureGridPage");
			// Once erp.json exists, the same call succeeds and an import runs to completion, after
			// which its view action is listed.
			manager.GetErpConnection(withErp, "x", "y").ImportData("t", 0, new string[0], new string[0][], null).Wait();
			Assert.Equal("LocalScan", manager.GetViewActions().Single().ActionName);

			using (var other = new TempDir())
			{
				// A store without a plugin yields no ERP connection, and the previous ERP's view
				// actions are gone.
				Assert.Null(manager.GetErpConnection(ConnectionManager.GetConnectionSection(Cfg.Load(other, Cfg.Cloud(Dms.CreateStore(other, new string[0], null)))), "x", "y"));
				Assert.Empty(manager.GetViewActions());
			}
		}

		[Theory]
		[InlineData("SCAN_IMPORT", "missing", 3, "1071987671")]
		[InlineData("SCAN_IMPORT", "locked", 7, "DMS-Import fehlgeschlagen")]
		[InlineData("NONE", "missing", 3, "not found")]
		[InlineData("NONE", "locked", 7, "Failed to read")]
		[InlineData("NONE", "text", 3, "not a PDF")]
		public void FailedFileImportsNothing(string permission, string file, int status, string message)
		{
			string erp = Erp("LocalScan", "PictureGridPage");
			string store = Dms.CreateStore(dir, new[] { permission }, erp);
			IConfig config = Job(store, true);
			string path = Path.Combine(dir.Sub("in"), "scan.pdf");
			if (file != "missing")
			{
				// "missing" writes nothing, and "text" writes bytes that are not a PDF.
				File.WriteAllBytes(path, file == "text" ? Encoding.ASCII.GetBytes("no scan") : Pdf);
			}
			var selector = new ImporterSelector("scan1071988687a", config);
			DefaultImportState state = State(config);
			IFilterPipeline pipeline = selector.PrepareContext(state, new EvaluationVars()).pipeline;

			IFailureInfo failure;
			// A scanner that still writes the file holds it open for writing, unshared.
			using (file == "locked" ? new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None) : null)
			{
				selector.CreateImporterForFileImportSub(Entry(state, path), out ImportItem2 item, out failure);
				// A failure at item creation is kept; otherwise the pipeline's single result is
				// the failure.
				failure = failure ?? pipeline.Filter(new[] { item }).Single();
			}
			state.Execute();

			Assert.Equal(status, failure.GetErrorCode());
			Assert.Contains(message, failure.GetErrorMessage());
			Assert.Empty(PACFile.LoadFolder(store).Data.Files);
			Assert.Empty(Imports(erp));
		}

		[Fact]
		public void ChangedErpConfigurationReloadsScanAction()
		{
			string erp = Erp("Postschranke", "Logic", "LocalScan", "PictureGridPage");
			IConfig config = Job(Dms.CreateStore(dir, new string[0], erp), true);
			var importer = new PdfScanImporter("scan1071988687a", config);
			// With a "Logic" action listed first, the importer's scan action is the
			// PictureGridPage one, "LocalScan".
			Assert.Equal(0, importer.PrepareContext(State(config), new EvaluationVars()).result);
			Assert.Equal("LocalScan", importer.ViewAction.ActionName);

			Erp("Postschranke", "PictureGridPage", "LocalScan", "PictureGridPage");
			// erp.json is rewritten so that "Postschranke" becomes a PictureGridPage action. The
			// loop gives the importer up to 5 seconds to reload it.
			for (int i = 0; i < 50 && importer.ViewAction.ActionName != "Postschranke"; i++)
			{
				Thread.Sleep(100);
			}

			Assert.Equal("Postschranke", importer.ViewAction.ActionName);
		}

		private IConfig Job(string store, bool connectionSection)
		{
			// An empty string stands in place of the connection section when a test needs none.
			return Cfg.Load(dir, Cfg.Cloud(store), Cfg.Setting(1071988031, "scan1071988687a"), Cfg.Setting(1071978280, dir.Sub("in")),
				Cfg.Setting(1071983432, dir.Sub("done")), connectionSection ? Cfg.Section(1071987965) : string.Empty);
		}

		/// <summary>
		/// Writes erp.json with the given (name, type) view actions.
		/// </summary>
		private string Erp(params string[] actions)
		{
			string erp = dir.Sub("erp");
			// Builds the JSON by hand; DialogRef is the index of the pair. An odd last name is
			// dropped.
			string list = string.Join(",", Enumerable.Range(0, actions.Length / 2)
				.Select(i => "{\"ActionName\":\"" + actions[2 * i] + "\",\"ActionType\":\"" + actions[2 * i + 1] + "\",\"DialogRef\":" + i + "}"));
			File.WriteAllText(Path.Combine(erp, "erp.json"), "{\"RootActions\":[" + list + "]}");
			return erp;
		}

		private static string[] Imports(string erp)
		{
			string imports = Path.Combine(erp, "imports");
			// No imports folder means that nothing was imported.
			return Directory.Exists(imports) ? Directory.GetFiles(imports) : new string[0];
		}

		private static DefaultImportState State(IConfig config)
		{
			var state = new DefaultImportState();
			Assert.True(state.Configure(config, new EvaluationVars()));
			return state;
		}

		private static ExpressionEntry Entry(DefaultImportState state, string path)
		{
			// The entry's label carries the file path, and an empty archive key and variables
			// complete it for item creation.
			var entry = new ExpressionEntry();
			entry.SetContext(state);
			entry.SetKey(new ArchiveItemBase());
			entry.SetVariables(new EvaluationVars());
			entry.SetLabel(path);
			return entry;
		}
	}
}
