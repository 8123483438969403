/*
 * Tests MailFileImporter, which stores .eml files in the DMS store's Mails folder. The mail's
 * variables become available to field patterns, and optionally one attached message is stored
 * instead of the file. Only the refusal and no-file cases run through ProviderRegistry. Import
 * makes the entries that CollectItems would make, through the private ArchiveEntry type, creates
 * one importer per path, and sends the resulting items through the job's pipeline. Mail builds a
 * fixed message, Save writes it under in, and Stored reads back the files the store kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.DMS.Connection;
using MelnoTec.DMS.PAC;
using MimeKit;
using WeldaVik;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// FileArchiver's hidden mask (1071977606) and ProviderInitializer's fixed pattern never meet, so a run
	/// finds no file; items and pipeline are driven as ImportRunBase.ComputeSeconds does.
	/// </summary>
	public class MailFileImporterTests
	{
		[Theory]
		[InlineData(null, 2)]
		[InlineData("FixRuntimeParamAfterIOProblem", 4)]
		public void RunAsUserFindsNoMailFile(string refused, int expected)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null);
				string[] names = { "1071977606", "CD3_MFD", "mail.eml" };
				Array.ForEach(names, n => Save(dir, n, Mail("Hallo")));
				string[] settings = Settings(dir, store, false, refused == null ? string.Empty : Cfg.Setting(refused, "1"));
				IConfig config = Cfg.Load(dir, Cfg.Section(1071988103, Cfg.Section(1071988116, settings)));
				Assert.Equal(expected, new ProviderRegistry(config).ProcessJobs(true, true));
				// All three files are still in in. Ordinal order puts digits before upper case and
				// upper case before lower case: 1071977606, CD3_MFD, mail.eml.
				Assert.Equal(names, Directory.GetFiles(dir.Sub("in")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
				Assert.Empty(PACFile.LoadFolder(store).Data.Files);
			}
		}

		[Fact]
		public void PlainMailIsImportedWithMailVariables()
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null, "Betreff");
				MimeMessage mail = Mail("Rechnung");
				((Multipart)mail.Body).Add(new MimePart("application", "pdf") { FileName = "a.pdf", Content = new MimeContent(new MemoryStream(new byte[] { 1, 2 })) });
				string path = Save(dir, "plain.eml", mail);
				// The field Betreff gets a pattern of subject and file name, which gives "Rechnung
				// plain.eml" as the stored value below.
				string entry = Cfg.Section("MelveVo_ImportExport", Cfg.Setting("Name", "Betreff"), Cfg.Setting("Pattern", "${1071985598} ${1071977557}"));
				Assert.Equal(0, Import(Config(dir, store, false, Cfg.Section("MelveVo_ImportExport", entry)), out int code, out List<ImportItem2> items, path).Single().GetErrorCode());
				EvaluationVars vars = ((IEvaluableHandle)items.Single()).GetEvaluationVars();
				// These are the mail's Date header and the time in its Received header, both given
				// in UTC.
				Assert.Equal(new DateTime(2020, 6, 1, 10, 0, 0), vars["1071985635"]);
				Assert.Equal(new DateTime(2020, 6, 2, 8, 0, 0), vars["1071985225"]);
				Assert.Equal(true, vars["1071983887"]);
				string[] texts = { "1071985598", "Rechnung", "10719852621071983907", "anna@example.com", "10719852781071983919", "bob@example.com1071986202Carl",
					"107198527810719839271071985264", "bob@example.com1071985285Carl1071985553carl@example.com1071985574", "1071985329", "a.pdf" };
				// texts alternates variable name and expected value: each odd-indexed entry must
				// equal the variable named just before it. For example, 1071985598 gives Rechnung
				// and 1071985329 gives a.pdf.
				Assert.Equal(texts.Where((t, i) => i % 2 == 1), texts.Where((t, i) => i % 2 == 0).Select(n => vars[n]));
				StoreFile file = Stored(store, out byte[] content).Single();
				Assert.Equal("plain.eml", file.Name);
				// Without embedded, the stored content is the .eml file byte for byte.
				Assert.Equal(File.ReadAllBytes(path), content);
				Assert.Equal("Rechnung plain.eml", file.Fields.Single(f => f.FieldId == "Betreff").Data);
			}
		}

		/// <summary>
		/// One attached (or else inline) message: the file itself, or the message through ImportTask's pipe,
		/// which a large attachment makes wrap around; the name is the target expression plus "/".
		/// </summary>
		[Theory]
		[InlineData(false, false, "one.eml", "Aussen")]
		[InlineData(true, false, "entryid/", "Innen")]
		[InlineData(true, true, "entryid/", "Innen")]
		public void MailWithOneAttachedMessage(bool embedded, bool inline, string storedName, string subject)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null);
				MimeMessage inner = Mail("Innen");
				// 900000 bytes, so the inner message is large.
				byte[] big = Enumerable.Range(0, 900000).Select(i => (byte)i).ToArray();
				((Multipart)inner.Body).Add(new MimePart("application", "octet-stream") { FileName = "big.bin", Content = new MimeContent(new MemoryStream(big)) });
				MimeMessage mail = Mail("Aussen", inner);
				((Multipart)mail.Body).OfType<MessagePart>().Single().ContentDisposition = inline ? null : new ContentDisposition(ContentDisposition.Attachment);
				string path = Save(dir, "one.eml", mail);
				Assert.Equal(0, Import(Config(dir, store, embedded), out int code, out List<ImportItem2> items, path).Single().GetErrorCode());
				Assert.Equal(subject, ((IEvaluableHandle)items.Single()).GetEvaluationVars()["1071985598"]);
				Assert.Equal(storedName, Stored(store, out byte[] content).Single().Name);
				MemoryStream expected = new MemoryStream();
				(embedded ? inner : mail).WriteTo(expected);
				Assert.Equal(expected.ToArray(), content);
			}
		}

		/// <summary>
		/// A missing or locked file, or (embedded) a mail without exactly one message, fails before the DMS.
		/// </summary>
		[Theory]
		[InlineData("missing", false, 3)]
		[InlineData("locked", false, 7)]
		[InlineData("none", true, 3)]
		[InlineData("two", true, 3)]
		public void UnusableFileGivesCode(string kind, bool embedded, int expected)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null);
				// "two" attaches two messages, and every other kind attaches none.
				MimeMessage mail = Mail("Aussen", Enumerable.Range(0, kind == "two" ? 2 : 0).Select(i => Mail("Innen")).ToArray());
				// For "missing", the path lies in an existing in folder, but no file is written
				// there.
				string path = kind == "missing" ? Path.Combine(dir.Sub("in"), "x.eml") : Save(dir, "x.eml", mail);
				// A using statement on null is allowed in C# and disposes nothing, so only
				// "locked" holds the file open.
				using (kind == "locked" ? new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None) : null)
				{
					Assert.Equal(expected, Import(Config(dir, store, embedded), out int code, out List<ImportItem2> items, path).Single().GetErrorCode());
				}
				Assert.Empty(PACFile.LoadFolder(store).Data.Files);
			}
		}

		[Fact]
		public void EmbeddedWriteFailureMarksMessageFailed()
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, new string[0], null);
				MimeMessage broken = Mail("Kaputt");
				// The attachment's content stream is closed before the import, so writing the
				// broken message fails.
				FileStream gone = File.OpenRead(Save(dir, "x.eml", Mail("Hallo")));
				((Multipart)broken.Body).Add(new MimePart("application", "pdf") { Content = new MimeContent(gone) });
				gone.Dispose();
				ImportContext context = new ImportContext();
				context.SetSource(new ArchiveItemBase());
				context.SetEntries(new List<NameValuePair>());
				context.SetVariables(new EvaluationVars());
				context.SetMessage(broken);
				// The hand-built context goes to Import as a ready item, so it skips entry
				// creation and goes straight into the pipeline.
				Assert.Equal(3, Import(Config(dir, store, true), out int code, out List<ImportItem2> items, context).Single().GetErrorCode());
			}
		}

		/// <summary>
		/// With custom credentials the semicolon expression's parts that end in a suffix become a filter
		/// record (and the DMS file's rule); without them a filter setting is refused with code 4.
		/// </summary>
		[Theory]
		[InlineData(false, "${1071985598}; 01.01.2019", 0, "Rechnung 12.03.2020")]
		[InlineData(true, "${1071985598}", 4, null)]
		[InlineData(true, null, 0, null)]
		public void CustomCredentialsFilter(bool noCustom, string filter, int expected, string rule)
		{
			using (TempDir dir = new TempDir())
			{
				string store = Dms.CreateStore(dir, noCustom ? new[] { DMSConnection.NO_CUSTOM_CREDENTIAL_TYPE } : new string[0], null);
				string path = Save(dir, "x.eml", Mail("Rechnung 12.03.2020"));
				IConfig config = Config(dir, store, false, filter == null ? string.Empty : Cfg.Setting("Semicolon Matching Enabled", filter), Cfg.Setting("Filename expressions", "2020"));
				Import(config, out int code, out List<ImportItem2> items, path);
				Assert.Equal(expected, code);
				PACFile dms = PACFile.LoadFolder(store);
				// The record 1071986451 carries the subject as the rule. With
				// NO_CUSTOM_CREDENTIAL_TYPE, no filter setting gives no record and code 0, and a
				// filter setting is refused with 4.
				Assert.Equal(rule == null ? new string[0] : new[] { "1071986451=" + rule }, items.SelectMany(i => ((IEvaluableHandle)i).GetRecords()).Select(r => r.GetName() + "=" + r.GetValue()));
				Assert.Equal(rule == null ? new string[0] : new[] { rule }, dms.Data.Rules.Values.SelectMany(r => r.Rules).Select(r => r.Object.Name));
				// A file is stored only when the run code is 0.
				Assert.Equal(expected == 0 ? 1 : 0, dms.Data.Files.Count);
			}
		}

		private static MimeMessage Mail(string subject, params MimeMessage[] attached)
		{
			MimeMessage mail = new MimeMessage();
			// The sender and the two recipients, one without a display name, feed the address
			// variables checked in PlainMailIsImportedWithMailVariables.
			mail.From.Add(new MailboxAddress("Anna", "anna@example.com"));
			mail.To.Add(MailboxAddress.Parse("bob@example.com"));
			mail.To.Add(new MailboxAddress("Carl", "carl@example.com"));
			mail.Subject = subject;
			mail.Date = new DateTimeOffset(2020, 6, 1, 10, 0, 0, TimeSpan.Zero);
			mail.Headers.Add(HeaderId.Received, "from a by b; Tue, 2 Jun 2020 08:00:00 +0000");
			mail.Body = new Multipart("mixed") { new TextPart("plain") { Text = "Hallo" } };
			foreach (MimeMessage inner in attached)
			{
				((Multipart)mail.Body).Add(new MessagePart { Message = inner, ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) });
			}
			return mail;
		}

		private static string Save(TempDir dir, string name, MimeMessage mail)
		{
			string path = Path.Combine(dir.Sub("in"), name);
			mail.WriteTo(path);
			return path;
		}

		private static string[] Settings(TempDir dir, string store, bool embedded, params string[] extra)
		{
			// Job name, watch folder in, ok and err folders, the target DMS folder Mails that
			// Stored filters on, the embedded flag, and the cloud section. Extra settings are
			// appended after them.
			return new[]
			{
				Cfg.Setting(1071988031, "job1071988687a"), Cfg.Setting(1071978280, dir.Sub("in")), Cfg.Setting(1071983432, Path.Combine(dir.Path, "ok")),
				Cfg.Setting(1071983448, Path.Combine(dir.Path, "err")), Cfg.Setting(1071986367, "Mails"), Cfg.Setting(1072003768, true),
				Cfg.Setting(1071985429, embedded), Cfg.Cloud(store)
			}.Concat(extra).ToArray();
		}

		private static IConfig Config(TempDir dir, string store, bool embedded, params string[] extra)
		{
			return Cfg.Load(dir, Settings(dir, store, embedded, extra));
		}

		private static StoreFile[] Stored(string store, out byte[] content)
		{
			PACFile dms = PACFile.LoadFolder(store);
			// The first stored file's content, whatever its folder, or null when nothing was
			// stored.
			content = dms.Data.Files.Select(f => dms.Contents[f.Id]).FirstOrDefault();
			return dms.Data.Files.Where(f => dms.FindFolder(f.FolderId).Name == "Mails").ToArray();
		}

		/// <summary>
		/// ComputeSeconds' steps on the entries CollectItems would make for these paths (or on given items).
		/// </summary>
		private static List<IFailureInfo> Import(IConfig config, out int code, out List<ImportItem2> items, params object[] sources)
		{
			MailFileImporter job = new MailFileImporter("job1071988687a", config);
			ProviderInitializer files = new ProviderInitializer();
			EvaluationVars vars = new EvaluationVars();
			Assert.True(files.Configure(config, vars));
			List<IFailureInfo> results = new List<IFailureInfo>();
			items = new List<ImportItem2>();
			try
			{
				(code, IFilterPipeline pipeline) = job.PrepareContext(files, vars);
				// ArchiveEntry is a private nested type of FileArchiver, so it is created and
				// given its path through reflection.
				Type entryType = typeof(FileArchiver).GetNestedType("ArchiveEntry", BindingFlags.NonPublic);
				foreach (object source in code == 0 ? sources : new object[0])
				{
					if (source is ImportItem2 given)
					{
						items.Add(given);
						continue;
					}
					ArchiveItemBase handle = (ArchiveItemBase)Activator.CreateInstance(entryType);
					entryType.GetMethod("SetPath").Invoke(handle, new[] { source });
					ExpressionEntry entry = new ExpressionEntry();
					entry.SetContext(files);
					entry.SetKey(handle);
					entry.SetLabel((string)source);
					// Each entry copies the job variables and adds the full path and the file
					// name. The file name fills the name part of field patterns.
					entry.SetVariables(new EvaluationVars(vars) { ["1071979197"] = source, ["1071977557"] = Path.GetFileName((string)source) });
					job.CreateImporterForFileImportSub(entry, out ImportItem2 item, out IFailureInfo failure);
					if (failure != null)
					{
						results.Add(failure);
					}
					else
					{
						items.Add(item);
					}
				}
				// Results list the creation failures first, then the pipeline's results; the
				// pipeline is called only when there are items.
				results.AddRange(items.Count > 0 ? pipeline.Filter(items) : new IFailureInfo[0]);
				return results;
			}
			finally
			{
				// The finally block runs Execute and disconnects the singleton even when an
				// assertion or the import throws.
				files.Execute();
				Singleton<ConnectionManager, ConnectionManager>.Instance.Disconnect();
			}
		}
	}
}
