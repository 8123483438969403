/*
 * Tests ErpViewImportAction, which imports delimited files into an ERP table. Config writes
 * erp.json with the Orders table's import configurations and root actions, creates the DMS store
 * with erp as its folder, and builds the job settings. Process replays the job's steps on one
 * file, so the created item or failure can be inspected before anything is moved. The remaining
 * tests run whole jobs through ProviderRegistry and check the data sent to erp/imports and the
 * done and error folders. Dispose disconnects the shared ConnectionManager singleton and deletes
 * the temp folder after each test.
 */
using System;
using System.IO;
using System.Linq;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// ErpViewImportAction: delimited files into an ERP table through its ImportData view action.
	/// </summary>
	public class DataImportTests : IDisposable
	{
		private const string Job = "job1071988687a";
		private const string Mask = "1071977606";

		/// <summary>
		/// Only Csv has an ImportData action, DialogRef 42, for Orders. Logic's action is of type
		/// Logic. NoAction has no action. Xls has an ImportData action for the xls type. Any other
		/// table or name has no configuration.
		/// </summary>
		private const string ErpJson = "{\"RootActions\":[" +
			"{\"ActionName\":\"Orders\",\"ActionType\":\"ImportData\",\"ActionParameter\":\"Csv\",\"DialogRef\":42}," +
			"{\"ActionName\":\"Orders\",\"ActionType\":\"Logic\",\"ActionParameter\":\"Logic\",\"DialogRef\":1}," +
			"{\"ActionName\":\"Orders\",\"ActionType\":\"ImportData\",\"ActionParameter\":\"Xls\",\"DialogRef\":44}]," +
			"\"ImportConfiguration\":[{\"Table\":\"Orders\",\"ImportConfig\":[" +
			"{\"Name\":\"Csv\",\"Type\":\"csv\",\"Config\":\"Delimiter=; Header=true\"}," +
			"{\"Name\":\"Logic\",\"Type\":\"csv\"},{\"Name\":\"NoAction\",\"Type\":\"csv\"}," +
			"{\"Name\":\"Xls\",\"Type\":\"xls\"}]}]}";

		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own folder and
		/// Dispose runs after each one.
		/// </summary>
		private readonly TempDir dir = new TempDir();

		public void Dispose()
		{
			Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			dir.Dispose();
		}

		private string Erp => Path.Combine(dir.Path, "erp");

		private string Input(string sub, string content)
		{
			// The file name matches the default filter ^1071977606$.
			return dir.Write(Path.Combine("in", sub, Mask), content);
		}

		private IConfig Config(string table, string configName, string filter = "^" + Mask + "$")
		{
			// erp.json is written on every call, so Input may run before or after Config.
			dir.Write(Path.Combine("erp", "erp.json"), ErpJson);
			dir.Sub("in");
			string store = Dms.CreateStore(dir, new string[0], Erp);
			return Cfg.Load(dir, Cfg.Section("1071987814", Cfg.Section("1071987828",
				Cfg.Setting("1071988031", Job),
				Cfg.Setting(Resources.SETTING_IMPORT_WATCH_DIR, table),
				Cfg.Setting(DmsWatcherConstSetting.SELECTED_CONFIG_NAME, configName),
				Cfg.Setting(Resources.SETTING_IMPORT_FILTER, filter),
				Cfg.Setting("1071978280", Path.Combine(dir.Path, "in")),
				Cfg.Setting("1071978342", "true"),
				Cfg.Setting("1071983432", Path.Combine(dir.Path, "done")),
				Cfg.Setting("1071983448", Path.Combine(dir.Path, "error")),
				Cfg.Section("1071987965"),
				Cfg.Cloud(store))));
		}

		private static string Moved(string root, string sub)
		{
			return Path.Combine(root, Job, DateTime.Now.ToString(ResourceText.GetString(1071977231)), sub, Mask);
		}

		/// <summary>
		/// Runs the job's own steps on one file as ComputeSeconds does and returns the item or failure.
		/// </summary>
		private (ErpViewImportAction job, ServiceInitializer source, ImportItem2 item, IFailureInfo failure) Process(IConfig config, Action<ExpressionEntry> before = null)
		{
			// The first and only job of the list.
			IConfig jobConfig = config.GetListSetting("1071987814", "1071987828")[0];
			var job = new ErpViewImportAction(Job, jobConfig);
			var source = new ServiceInitializer();
			source.SetAppName(jobConfig.GetStringSetting(Resources.SETTING_IMPORT_FILTER));
			var vars = new EvaluationVars();
			// Configure must succeed, and exactly one entry is collected, because each test writes
			// one input file.
			Assert.True(source.Configure(jobConfig, vars));
			var entry = (ExpressionEntry)source.CollectItems(vars).Single();
			// PrepareContext reports code 0 in Item1 before any file is handled.
			Assert.Equal(0, job.PrepareContext(source, vars).Item1);
			// The hook runs after collection but before the importer is created, so a test can
			// remove the file in between.
			before?.Invoke(entry);
			job.CreateImporterForFileImportSub(entry, out ImportItem2 item, out IFailureInfo failure);
			return (job, source, item, failure);
		}

		[Fact]
		public void ThreeRowsReachTheErpAndTheFileIsMovedToProcessed()
		{
			IConfig config = Config("Orders", "Csv");
			// The header row gives the fields. The quoted "Pear; green" keeps its delimiter, and
			// the trailing newline adds no row.
			string file = Input("a", "No;Item;Qty\n1;Apple;3\n2;\"Pear; green\";5\n3;Plum;7\n");

			Assert.Equal(0, new ProviderRegistry(config).ProcessJobs(true, true));

			JObject sent = JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(Erp, "imports")).Single()));
			Assert.Equal("Csv", (string)sent["Name"]);
			Assert.Equal(42, (int)sent["DialogRef"]);
			Assert.Equal(new[] { "No", "Item", "Qty" }, sent["Fields"].ToObject<string[]>());
			Assert.Equal(new[] { "2", "Pear; green", "5" }, sent["Rows"].ToObject<string[][]>()[1]);
			Assert.Equal(3, sent["Rows"].Count());
			Assert.False(File.Exists(file));
			Assert.True(File.Exists(Moved(Path.Combine(dir.Path, "done"), "a")));
		}

		[Theory]
		[InlineData("Orders", "Unknown")]
		[InlineData("Customers", "Csv")]
		[InlineData("Orders", "Logic")]
		[InlineData("Orders", "NoAction")]
		public void MissingTableConfigurationOrImportActionFailsTheFileWithCode3(string table, string configName)
		{
			IConfig config = Config(table, configName);
			string file = Input("a", "No\n1\n");

			var run = Process(config);

			Assert.Null(run.item);
			Assert.Equal(3, run.failure.GetErrorCode());
			Assert.Equal(string.Format(Resources.EXC_PROCESSING_DATA, file,
				string.Format(Resources.EXC_NO_DEV_CFG_TABLE_ACTION, table, configName)), run.failure.GetErrorMessage());

			// HandleFailures returns the failure's code. Execute is called before checking that
			// the file was moved to error.
			Assert.Equal(3, run.source.HandleFailures(new[] { run.failure }));
			run.source.Execute();
			Assert.True(File.Exists(Moved(Path.Combine(dir.Path, "error"), "a")));
			// No imports folder means nothing was sent to the ERP.
			Assert.False(Directory.Exists(Path.Combine(Erp, "imports")));
		}

		/// <summary>
		/// A row with more columns than the header, an empty file, and a text file read with the
		/// xls configuration, whose message names xls.
		/// </summary>
		[Theory]
		[InlineData("No;Item\n1;Apple;3\n", "Csv", null)]
		[InlineData("", "Csv", null)]
		[InlineData("No\n1\n", "Xls", "xls")]
		public void FileTheReaderRejectsGivesCode3(string content, string configName, string inMessage)
		{
			string file = Input("a", content);

			var run = Process(Config("Orders", configName));

			Assert.Null(run.item);
			Assert.Equal(3, run.failure.GetErrorCode());
			// A reader failure is an error, unlike the ERP refusing rows, which gives a warning.
			Assert.Equal(ResultKind.ErrorMessage, ((ErrorResult)run.failure).GetKind());
			Assert.Contains(inMessage ?? string.Format(Resources.EXC_GETTING_DATA, file), run.failure.GetErrorMessage());
		}

		[Fact]
		public void FileGoneBeforeProcessingGivesCode3()
		{
			string file = Input("a", "No\n1\n");

			// The entry's label holds the file path, so deleting it between collection and import
			// gives MSG_NO_FILE.
			var run = Process(Config("Orders", "Csv"), e => File.Delete(e.GetLabel()));

			Assert.Equal(3, run.failure.GetErrorCode());
			Assert.Equal(string.Format(Resources.MSG_NO_FILE, file), run.failure.GetErrorMessage());
		}

		[Fact]
		public void LockedFileGivesCode7AndStaysInPlace()
		{
			string file = Input("a", "No\n1\n");

			// The lock is held while the item is created and while Execute runs, and is released
			// only afterwards.
			using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				var run = Process(Config("Orders", "Csv"));

				Assert.Equal(7, run.failure.GetErrorCode());
				Assert.IsType<FileLockedException>(run.failure.GetException());
				Assert.Equal(7, run.source.HandleFailures(new[] { run.failure }));
				run.source.Execute();
			}

			Assert.True(File.Exists(file));
			Assert.False(File.Exists(Moved(Path.Combine(dir.Path, "error"), "a")));
		}

		[Fact]
		public void ErpRefusingTheRowsGivesCode3Warning()
		{
			Input("a", "No\n1\n");
			IConfig config = Config("Orders", "Csv");
			dir.Write(Path.Combine("erp", "imports"), "a file where the ERP keeps its imports");

			var run = Process(config);
			// Creating the item succeeds. The failure comes from DataImportJob.Filter when the
			// rows are sent.
			IFailureInfo result = new DataImportJob().Filter(new[] { run.item }).Single();

			Assert.Equal(3, result.GetErrorCode());
			Assert.Equal(ResultKind.WarningMessage, ((ErrorResult)result).GetKind());
			Assert.StartsWith(string.Format(Resources.EXC_GETTING_DATA, string.Empty), result.GetErrorMessage());
		}

		[Theory]
		[InlineData("")]
		[InlineData("  ")]
		public void MissingTableSettingStopsRegistration(string table)
		{
			IConfig config = Config(table, "Csv");

			// A blank table setting makes the constructor throw RES_EXC_NLOC_SETTING, and a full
			// run then ends with code 4.
			var ex = Assert.Throws<Exception>(() => new ErpViewImportAction(Job, config.GetListSetting("1071987814", "1071987828")[0]));
			Assert.Equal(Resources.RES_EXC_NLOC_SETTING, ex.Message);
			Assert.Equal(4, new ProviderRegistry(config).ProcessJobs(true, true));
		}

		[Fact]
		public void EmptyFilterFallsBackToDefaultAndFindsNoFile()
		{
			string file = Input("a", "No\n1\n");

			// An empty filter falls back to a default that does not match 1071977606, so the run
			// finds nothing, returns 2, and leaves the file untouched.
			Assert.Equal(2, new ProviderRegistry(Config("Orders", "Csv", "")).ProcessJobs(true, true));
			Assert.True(File.Exists(file));
		}
	}
}
