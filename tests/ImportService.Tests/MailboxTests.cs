/*
 * Runs the import service's mail receivers against a real Dovecot process listening on loopback.
 * The Dovecot fixture writes a config and an empty passwd file into a temp folder, starts the
 * daemon once per test class and waits until its IMAP port accepts connections. Each MailboxTests
 * instance then adds a fresh user, so no test sees another test's mails. Tests fill that user's
 * inbox over IMAP, then either run a whole job through ProviderRegistry or drive a receiver step
 * by step. They compare the subjects left in the inbox, spool and trash folders, and the files
 * written to a test DMS store. Every job config is built by Settings, which puts the test's own
 * pairs in front of default IMAP export pairs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MimeKit;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// Dovecot (IMAP, POP3, no SSL) on 127.0.0.1 from a config in a temp folder, once per test class;
	/// NewUser gives each test an empty maildir (password pw).
	/// </summary>
	public sealed class Dovecot : IDisposable
	{
		/// <summary>
		/// Holds the config, the passwd file, Dovecot's run and state folders, its log and the
		/// users' homes. It is deleted in Dispose only after Dovecot has been stopped.
		/// </summary>
		private readonly TempDir dir = new TempDir();
		private readonly string conf;
		/// <summary>
		/// Counts the users made so far, so user names stay unique for the fixture's lifetime.
		/// </summary>
		private int users;

		public Dovecot()
		{
			// login and system start as the current account, so a run as a normal user needs no
			// extra system accounts for Dovecot's login and internal processes.
			string root = dir.Path, home = dir.Sub("home"), login = Environment.UserName, system = login;
			// A status line such as "Uid:\t1000\t1000\t1000\t1000" splits on tabs, and field 1 is
			// the real id. ids[0] is thus the uid and ids[1] the gid.
			string[] ids = File.ReadAllLines("/proc/self/status").Where(l => l.StartsWith("Uid:") || l.StartsWith("Gid:")).Select(l => l.Split('\t')[1]).ToArray();
			// The third field of an /etc/group line is the gid; First throws if no group line
			// matches ids[1].
			string group = File.ReadAllLines("/etc/group").First(l => l.Split(':')[2] == ids[1]).Split(':')[0];
			if (ids[0] == "0")
			{
				// Dovecot refuses uid 0 for mail and root for its login processes: Debian's users then.
				ids = File.ReadAllLines("/etc/passwd").First(l => l.StartsWith("mail:")).Split(':').Skip(2).ToArray();
				login = "dovenull";
				system = group = "dovecot";
				// The temp folder belongs to root here, so the homes folder is opened to all
				// users; otherwise Dovecot, running as the mail user, could not write below it.
				Process.Start("chmod", "777 " + home).WaitForExit();
			}
			// Starts with no entries, so no login succeeds until NewUser appends a line.
			File.WriteAllText(root + "/passwd", string.Empty);
			// No auth penalty socket (anvil-auth-penalty): failed logins are not slowed down.
			File.WriteAllText(conf = root + "/dovecot.conf", $@"protocols = imap pop3
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
auth_failure_delay = 0
base_dir = {root}/run
state_dir = {root}/state
log_path = {root}/dovecot.log
default_internal_user = {system}
default_internal_group = {group}
default_login_user = {login}
first_valid_uid = {ids[0]}
mail_location = maildir:~/Maildir
passdb {{
driver = passwd-file
args = scheme=PLAIN {root}/passwd
}}
userdb {{
driver = static
args = uid={ids[0]} gid={ids[1]} home={home}/%u
}}
service imap-login {{
chroot =
inet_listener imap {{
port = {ImapPort = FreePort()}
}}
inet_listener imaps {{
port = 0
}}
}}
service pop3-login {{
chroot =
inet_listener pop3 {{
port = {Pop3Port = FreePort()}
}}
inet_listener pop3s {{
port = 0
}}
}}
service anvil {{
chroot =
unix_listener anvil-auth-penalty {{
mode = 0
}}
}}
");
			// This call only starts Dovecot and does not wait for it to listen. The loop below
			// polls the IMAP port up to 100 times, 100 ms apart, so it waits about 10 seconds at
			// most. If the port never opens, the constructor still returns, and the first test
			// then fails when it connects.
			Process.Start("/usr/sbin/dovecot", "-c " + conf).WaitForExit();
			for (int i = 0; i < 100; i++)
			{
				try
				{
					new TcpClient("127.0.0.1", ImapPort).Close();
					break;
				}
				catch (SocketException)
				{
					Thread.Sleep(100);
				}
			}
		}

		public int ImapPort { get; }

		public int Pop3Port { get; }

		public string User { get; private set; }

		/// <summary>
		/// Rereads the whole log on each call, so a caller can take its length before an action and
		/// look only at the text written after it.
		/// </summary>
		public string Log => File.ReadAllText(dir.Path + "/dovecot.log");

		public void NewUser()
		{
			// The counter is incremented before it is used, so the first user is "u1", then "u2",
			// and so on.
			User = "u" + ++users;
			// The passwd-file entry stores the password with the PLAIN scheme; Imap logs in with
			// the same "pw".
			File.AppendAllText(dir.Path + "/passwd", User + ":{PLAIN}pw\n");
		}

		/// <summary>
		/// Creates each folder below the inbox; the true argument makes it a folder that can hold
		/// messages. It then appends all mails to the inbox itself, so the new folders start empty.
		/// </summary>
		public void Fill(string[] folders, params MimeMessage[] mails)
		{
			using (ImapClient c = Imap())
			{
				Array.ForEach(folders, f => c.Inbox.Create(f, true));
				Array.ForEach(mails, m => c.Inbox.Append(m));
			}
		}

		/// <summary>
		/// The sorted subjects in a folder below the inbox ("" is the inbox).
		/// </summary>
		public string Subjects(string folder)
		{
			// Opens a new connection for the current User.
			using (ImapClient c = Imap())
			{
				IMailFolder f = folder.Length == 0 ? c.Inbox : c.Inbox.GetSubfolder(folder);
				f.Open(FolderAccess.ReadOnly);
				// Fetch(0, -1) reads the envelopes of all messages. An empty folder yields "", and
				// sorting keeps the result independent of the order the mails were appended or
				// moved in.
				return string.Join(",", f.Fetch(0, -1, MessageSummaryItems.Envelope).Select(m => m.Envelope.Subject).OrderBy(m => m));
			}
		}

		public void Dispose()
		{
			// Stops the daemon through the same config, which points to the base_dir holding the
			// running master's state.
			Process.Start("/usr/sbin/dovecot", "-c " + conf + " stop").WaitForExit();
			dir.Dispose();
		}

		/// <summary>
		/// Returns a plain, unencrypted connection already logged in as the current User; the
		/// caller must dispose it.
		/// </summary>
		private ImapClient Imap()
		{
			ImapClient client = new ImapClient();
			client.Connect("127.0.0.1", ImapPort, false);
			client.Authenticate(User, "pw");
			return client;
		}

		/// <summary>
		/// Binding port 0 lets the system pick a free loopback port, which is read and then
		/// released so Dovecot can bind it.
		/// </summary>
		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}

	/// <summary>
	/// xUnit creates a new instance for each test but shares one Dovecot fixture per class, so each
	/// test works as its own user.
	/// </summary>
	public class MailboxTests : IClassFixture<Dovecot>
	{
		private readonly Dovecot mail;

		public MailboxTests(Dovecot mail)
		{
			this.mail = mail;
			mail.NewUser();
		}

		/// <summary>
		/// IMAP export moves imported mails to the spool folder (in two reads of one), POP3 deletes them.
		/// </summary>
		[Theory]
		[InlineData(false, "0 | a,b |  | a,b")]
		[InlineData(true, "0 | a,b |  | ")]
		public void JobImportsMails(bool pop3, string expected)
		{
			mail.Fill(new[] { "spool" }, Mail("a"), Mail("b"));
			// Expected strings have the form "code | DMS files | inbox | spool". With IMAP both
			// mails end up in spool, and with POP3 in neither folder. Only the IMAP run sets
			// "Throttle interval" to 1.
			Assert.Equal(expected, Run(pop3 ? Pop3() : new[] { "Throttle interval", "1" }));
		}

		/// <summary>
		/// ExtractXmlBody: "ok" holds one embedded message ("inner", imported in its place), "none" none and
		/// "two" two: those fail with code 3 and stay, go to the trash or are remembered.
		/// </summary>
		[Theory]
		[InlineData(false, "export", "", "3 | inner | none,two | ok | ")]
		[InlineData(false, "export", "trash", "3 | inner |  | ok | none,two")]
		[InlineData(false, "import", "trash", "3 | inner | none,two |  | ")]
		[InlineData(true, "import", "", "0 | inner | none,two |  | ")]
		public void EmbeddedMessageIsImportedAndFailedMailsStay(bool pop3, string type, string trash, string expected)
		{
			// "ok" carries one attached message, "none" carries none and "two" carries two; the
			// trash folder starts empty.
			mail.Fill(new[] { "spool", "trash" }, Mail("ok", Mail("inner")), Mail("none"), Mail("two", Mail("x"), Mail("y")));
			string[] settings = { "type", type, "scan_trash", trash, "ExtractXmlBody", "true" };
			// Appending the trash subjects gives the five-field strings of the InlineData rows.
			Assert.Equal(expected, Run(pop3 ? settings.Concat(Pop3()).ToArray() : settings) + " | " + mail.Subjects("trash"));
		}

		/// <summary>
		/// A failed mail is skipped by later reads, which read past it for a full batch, until Execute.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FailedMailIsRememberedUntilExecute(bool pop3)
		{
			mail.Fill(new[] { "spool" }, Mail("1"), Mail("2"), Mail("3"));
			using (TempDir dir = new TempDir())
			{
				// The steps are called by hand: Run connects, ReceiveMessages reads a batch of the
				// given size, ProcessAttachments reports one result per mail, and Execute ends the
				// pass.
				IConfig config = Cfg.Load(dir, Settings(pop3 ? Pop3() : new string[0]));
				MailSenderBase receiver = ReceiverFactory.CreateReceiver(config);
				receiver.Run(config, new EvaluationVars());
				MailContext first = receiver.ReceiveMessages(1).Single();
				// The failure code 3 is reported for mail "1". ProcessAttachments returns 3 for
				// IMAP and 0 for POP3.
				Assert.Equal(pop3 ? 0 : 3, receiver.ProcessAttachments(new[] { Result(first, 3) }));
				// Mail "1" failed, so this read skips it and returns mail "2".
				MailContext second = receiver.ReceiveMessages(1).First();
				Assert.Equal("1 2", first.Message().Subject + " " + second.Message().Subject);
				receiver.ProcessAttachments(new[] { Result(second, 0) });
				// Mail "2" succeeded with code 0 and has left the inbox, while the failed "1" and
				// the unread "3" are still there.
				Assert.Equal("1,3", mail.Subjects(""));
				receiver.Execute();
				// Only POP3 reads again: after Execute, mail "1" is offered once more as the first
				// mail. For IMAP the condition holds without a read.
				Assert.True(!pop3 || receiver.ReceiveMessages(1).First().Message().Subject == "1");
			}
		}

		[Theory]
		[InlineData("1071984278", "x", "Es wurde kein gültiges TaskProvider-Objekt")]
		[InlineData("1071984360", "x", "1071982851")]
		[InlineData("mail_server_address", "", "Mail server address")]
		[InlineData("mail_server_user", "", "E-Mail account user")]
		[InlineData("mail_server_password", "", "Mail server password")]
		[InlineData("mail_server_password", "wrong", "E-Mail Importer Authentication")]
		[InlineData("mail_server_use_ssl", "true", "E-Mail Importer Connection")]
		[InlineData("type", "scan", "Loaded ERP import definition")]
		[InlineData("architect", "", "Remote-Architect must")]
		[InlineData("scan.spool", "", "Remote-ScanSpool must")]
		[InlineData("scan.spool", "//", "Remote-ScanSpool cannot")]
		[InlineData("scan_trash", "spool/", "Remote-ScanSpool and")]
		[InlineData("scan.spool", "a/b", "IMAP Folder \"INBOX.a\" wurde nicht gefunden")]
		[InlineData("1071984278", "1071984288", "Only ERP import")]
		public void InitializationFailsWithItsMessage(string name, string value, string message)
		{
			// Only creates the spool folder, so the cases that look it up find it, and no mail is
			// imported.
			mail.Fill(new[] { "spool" });
			using (TempDir dir = new TempDir())
			{
				IConfig config = Cfg.Load(dir, Settings(name, value));
				// Every case must make the credential rule provider's Initialize return false and
				// the receiver's Run throw. The thrown message must start with the expected text.
				Assert.False(new CredRuleProvider().Initialize(config, new EvaluationVars()));
				Assert.StartsWith(message, Assert.ThrowsAny<Exception>(() => ReceiverFactory.CreateReceiver(config).Run(config, new EvaluationVars())).Message);
			}
		}

		[Theory]
		[InlineData("1071981625", "x")]
		[InlineData("1071984041", "1071988489")]
		[InlineData("1071984105", "1071988489", "1071984022", "u@example.com")]
		[InlineData("1071981818", "1071981590")]
		[InlineData("1071982476", "1071981590", "1071981714", "c")]
		[InlineData("1071982581", "1071981590", "1071981714", "c", "1071982427", "cert.pfx")]
		[InlineData("1071982154", "1071981590", "1071981714", "c", "1071982415", "s", "1071984022", "u@example.com")]
		public void OAuthConfigurationErrors(string message, string flow, params string[] pairs)
		{
			using (TempDir dir = new TempDir())
			{
				IConfig config = Cfg.Load(dir, Settings(new[] { "1071981611", flow }.Concat(pairs).ToArray()));
				// Configure must throw a message that equals the expected string exactly, not
				// merely start with it.
				Assert.Equal(message, Assert.ThrowsAny<Exception>(() => new OAuthMailConnector().Configure(config, ContextFlags.ReadWrite)).Message);
			}
		}

		/// <summary>
		/// With the hidden redirect URI MSAL stops before asking any sign-in service for a token: at once,
		/// and without a connection to the mail server.
		/// </summary>
		[Fact]
		public void OAuthLoginFailsFastWithoutConnecting()
		{
			using (TempDir dir = new TempDir())
			{
				// The settings aim the connector at the local IMAP port and the test's user, so a
				// connection attempt would show up in Dovecot's log.
				IConfig config = Cfg.Load(dir, Settings("1071984360", "1071984371", "1071983944", "127.0.0.1", "1071984003", mail.ImapPort.ToString(),
					"1071984014", "false", "1071981611", "1071988489", "1071984022", mail.User, "1071988489", "pw"));
				// Snapshot of the log before the login; the text after its length holds only what
				// the attempt wrote.
				string log = mail.Log;
				// Record.Exception returns the thrown exception, or null if none was thrown. The
				// task and its 30-second wait make a hanging login fail the test instead of
				// blocking it.
				Task<Exception> login = Task.Run(() => Record.Exception(() => ReceiverFactory.CreateReceiver(config).Run(config, new EvaluationVars())));
				Assert.True(login.Wait(30000));
				Assert.Contains("1071982235", login.Result.Message);
				// Dovecot's log shows no "imap-login" entry, so no connection reached the server.
				Assert.DoesNotContain("imap-login", mail.Log.Substring(log.Length));
			}
		}

		/// <summary>
		/// Runs the job once as "/s" does: "code | DMS files | inbox | spool".
		/// </summary>
		private string Run(params string[] pairs)
		{
			using (TempDir dir = new TempDir())
			{
				// Each run gets its own empty DMS store. The job settings are nested in two
				// sections, with the store's cloud setting added after them.
				string store = Dms.CreateStore(dir, new string[0], null);
				IConfig config = Cfg.Load(dir, Cfg.Section(1071988132, Cfg.Section(1071988173, Settings(pairs).Concat(new[] { Cfg.Cloud(store) }).ToArray())));
				int code = new ProviderRegistry(config).ProcessJobs(true, true);
				// Reads the names of the files the job stored from store.json, trimming any
				// trailing '/'.
				IEnumerable<string> files = JObject.Parse(File.ReadAllText(Path.Combine(store, "store.json")))["Files"].Select(f => ((string)f["Name"]).TrimEnd('/'));
				return code + " | " + string.Join(",", files.OrderBy(n => n)) + " | " + mail.Subjects("") + " | " + mail.Subjects("spool");
			}
		}

		private string[] Pop3()
		{
			// Placed before the defaults in Settings, these pairs switch to POP3: the POP3 port
			// and type "import" stand in front of the IMAP port and type "export".
			return new[] { "1071984278", "1071984288", "mail_server_port", mail.Pop3Port.ToString(), "type", "import" };
		}

		/// <summary>
		/// An IMAP export job's settings after the given name/value pairs, which thus replace them.
		/// </summary>
		private string[] Settings(params string[] pairs)
		{
			// The test's pairs come first, followed by defaults for a local IMAP export from spool
			// as the current user with password "pw".
			string[] all = pairs.Concat(new[] { "1071988031", "job1071988687a", "mail_server_address", "127.0.0.1", "mail_server_port", mail.ImapPort.ToString(),
				"mail_server_use_ssl", "false", "mail_server_user", mail.User, "mail_server_password", "pw", "type", "export", "architect", "/", "scan.spool", "spool",
				"1071986367", "Mails", "1072003712", "${1071985598}", "1072003768", "true" }).ToArray();
			// Turns consecutive name/value pairs into settings; with an odd count, the last name
			// is dropped by the integer division.
			return Enumerable.Range(0, all.Length / 2).Select(i => Cfg.Setting(all[2 * i], all[2 * i + 1])).ToArray();
		}

		/// <summary>
		/// The result is keyed by the mail's handle, so the receiver can match the status to that
		/// mail.
		/// </summary>
		private static ErrorResult Result(MailContext mail, int code)
		{
			ErrorResult result = new ErrorResult();
			result.SetMessageKey(mail.GetHandle());
			result.SetStatus(code);
			return result;
		}

		private static MimeMessage Mail(string subject, params MimeMessage[] attached)
		{
			// A multipart/mixed body with a plain text part. Each attached message is added as an
			// attachment part, so attached messages can themselves carry attached messages. The
			// sender is fixed and there are no recipients.
			Multipart body = new Multipart("mixed") { new TextPart("plain") { Text = "Hallo" } };
			foreach (MimeMessage inner in attached)
			{
				body.Add(new MessagePart { Message = inner, ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) });
			}
			return new MimeMessage(new[] { new MailboxAddress("Anna", "anna@example.com") }, new InternetAddress[0], subject, body);
		}
	}
}
