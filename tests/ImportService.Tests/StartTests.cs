/*
 * Exercises the program's start paths end to end. Most tests launch the built executable under
 * mono, mono-service or setpriv with a temporary working folder and registry. Others work in
 * process through ProviderRegistry and SearchStep to check scheduling, job rebuilding, defaults,
 * client ids and logging. Run merges stdout and stderr into one buffer and can act when a line
 * appears, such as pressing Enter or signalling an event once a job has run. Job builds a minimal
 * job over an empty input folder that ends with code 2 unless an earlier setting changes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using MelnoTec.Common;
using Xunit;

namespace ImportService.Tests
{
	/// <summary>
	/// Process-based tests wait up to 60 or 30 seconds and need mono, mono-service, setpriv and
	/// kill on the path.
	/// </summary>
	public class StartTests
	{
		// Not Location: xunit runs a shadow copy that lacks the program's other assemblies.
		private static readonly string Exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;

		// Runs the program in dir with its own registry; once a line contains onLine, act runs (default: Enter).
		private static int Run(TempDir dir, string args, out string output, string onLine = null, string setpriv = null, Action<Process> act = null)
		{
			// With setpriv the command is setpriv <options> mono "Exe" args, so the options come
			// before mono. Without it mono runs Exe directly.
			var psi = new ProcessStartInfo(setpriv == null ? "mono" : "setpriv", $"{setpriv}{(setpriv == null ? "" : " mono")} \"{Exe}\" {args}")
			{
				UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = dir.Path
			};
			// Mono's registry is placed at dir/reg, so the install test finds service keys inside
			// the temp folder.
			psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir.Path, "reg");
			var text = new StringBuilder();
			using (Process p = Process.Start(psi))
			{
				// Both streams share this handler. The lock serialises appends because output and
				// error events can arrive on different threads.
				DataReceivedEventHandler add = (s, e) =>
				{
					lock (text)
						text.AppendLine(e.Data);
					// The action runs on every matching line, not only the first. By default it
					// writes an empty line to standard input.
					if (onLine != null && e.Data?.Contains(onLine) == true)
						(act ?? (q => q.StandardInput.WriteLine()))(p);
				};
				p.OutputDataReceived += add;
				p.ErrorDataReceived += add;
				p.BeginOutputReadLine();
				p.BeginErrorReadLine();
				// After a kill, the WaitForExit without a timeout also waits for the redirected
				// readers to finish, so output is complete before it is read.
				if (!p.WaitForExit(60000))
					p.Kill();
				p.WaitForExit();
				output = text.ToString();
				return p.ExitCode;
			}
		}

		// A SearchStep job on an empty input folder (exit code 2); settings given first win.
		private static string Job(TempDir dir, string name, params string[] first)
		{
			// first comes before the fixed settings, so a setting it repeats wins. The .* pattern
			// matches anything, but in/ stays empty.
			return Cfg.Section(1071988049, Cfg.Setting(1071988031, name), string.Concat(first), Cfg.Setting(1071978280, dir.Sub("in")),
				Cfg.Setting(1071987311, ".*"), Cfg.Setting(1071983432, dir.Sub("done")), Cfg.Setting(1071983448, dir.Sub("err")));
		}

		[Fact]
		public void ScheduledRunRunsEveryJobAndReturnsHighestCode()
		{
			using var dir = new TempDir();
			string logs = Path.Combine(dir.Path, "logs");
			dir.Write("c.xml", Cfg.Xml(Cfg.Setting(Constants.CFGPARAM_LOGPATH, logs), Cfg.Section(1071988035,
				Job(dir, "job1071988687a", Cfg.Setting(1071983432, dir.Path + "/${ToJsonString(\"a\\\"b\")}"), Cfg.Setting(1071983448, dir.Path + "/${ToXmlEncoded(\"x<y\\\"\")}")),
				Job(dir, "job1071988687b", Cfg.Setting(1071978280, Path.Combine(dir.Path, "missing"))))));

			// /s runs every job once. Job b's missing input gives 4, which outranks job a's
			// result, and both jobs still log their finished line.
			Assert.Equal(4, Run(dir, "/c c.xml /s", out string output));
			Assert.True(Directory.Exists(Path.Combine(dir.Path, "a\\u0022b")), output);
			Assert.True(Directory.Exists(Path.Combine(dir.Path, "x&lt;y\"")), output);
			string log = File.ReadAllText(Path.Combine(logs, "ImportService_" + DateTime.Now.ToString("yyyyMMdd") + ".log"));
			Assert.Contains("Controller 'job1071988687a': Prozess abgelaufen.", log);
			Assert.Contains("Controller 'job1071988687b': Prozess abgelaufen.", log);
		}

		/// <summary>
		/// The help switches print usage and return 0. /c none.xml returns 4 even without /s.
		/// bad.xml is written in every row but read only by the last.
		/// </summary>
		[Theory]
		[InlineData("/1072000123", 0, "Usage:")]
		[InlineData("-1072000115", 0, "Usage:")]
		[InlineData("/1072000139", 0, "Usage:")]
		[InlineData("/c none.xml", 4, "FileNotFoundException")]
		[InlineData("/c bad.xml /s", 4, "XmlException")]
		public void HelpSwitchesAndBadConfigurations(string args, int code, string expected)
		{
			using var dir = new TempDir();
			dir.Write("bad.xml", "<Config><Setting");
			Assert.Equal(code, Run(dir, args, out string output));
			Assert.Contains(expected, output);
		}

		[Fact]
		public void ForegroundRunStopsOnEnter()
		{
			using var dir = new TempDir();
			dir.Write("c.xml", Cfg.Xml(Cfg.Section(1071988035, Job(dir, "job1071988687a"))));
			// Once a job logs Prozess abgelaufen, the default action presses Enter. 1072000196
			// shows up only on this Enter path, as the named-event test checks its absence.
			Assert.Equal(0, Run(dir, "/c c.xml /1072000166", out string output, "Prozess abgelaufen"));
			Assert.Contains("1072000196", output);
			Assert.Contains("Thread 'ProviderRegistry' stopped.", output);
		}

		[Fact]
		public void WorkerOpenedAgainAfterCloseRunsItsJobs()
		{
			using var dir = new TempDir();
			string done = Path.Combine(dir.Path, "done2");
			// Close and then Open must restart the worker. done2 is created only when the job
			// runs, and the loop polls for it up to 100 times at 100 ms.
			var registry = new ProviderRegistry(Cfg.Load(dir, Cfg.Section(1071988035, Job(dir, "job1071988687a", Cfg.Setting(1071983432, done)))));
			registry.Close();
			registry.Open();
			for (int i = 0; i < 100 && !Directory.Exists(done); i++)
				System.Threading.Thread.Sleep(100);
			registry.Close();
			Assert.True(Directory.Exists(done));
		}

		[Fact]
		public void ForegroundRunStopsWhenAnotherProcessSignalsTheNamedEvent()
		{
			using var dir = new TempDir();
			string name = "ist-" + Guid.NewGuid().ToString("N");
			dir.Write("c.xml", Cfg.Xml(Cfg.Section(1071988035, Job(dir, "job1071988687a"))));
			// The program's own EventWaitHandle (stubs/windows), as another .NET process would use it.
			Type handle = typeof(Program).Assembly.GetType("System.Threading.EventWaitHandle");
			// The name follows 1072000180. Once the job has run, the handler opens the event by
			// that name and sets it, which ends the run without Enter.
			Assert.Equal(0, Run(dir, $"/c c.xml /1072000166 /1072000180 {name}", out string output, "Prozess abgelaufen", null,
				p => handle.GetMethod("Set").Invoke(handle.GetMethod("OpenExisting").Invoke(null, new object[] { name }), null)));
			Assert.DoesNotContain("1072000196", output);
			Assert.Contains("Thread 'ProviderRegistry' stopped.", output);
		}

		[Fact]
		public void ServiceRunsUnderMonoServiceUntilSigterm()
		{
			using var dir = new TempDir();
			string cfg = dir.Write("c.xml", Cfg.Xml(Cfg.Setting(Constants.CFGPARAM_LOGPATH, dir.Path), Cfg.Section(1071988035, Job(dir, "job1071988687a"))));
			string lockFile = Path.Combine(dir.Path, "lock"), log = Path.Combine(dir.Path, "ImportService_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			// mono-service detaches, writes the service's pid into lockFile and returns. LOGPATH
			// is dir, so the log lands beside the config.
			Process.Start("mono-service", $"-l:{lockFile} -d:{dir.Path} \"{Exe}\" /c {cfg}").WaitForExit();
			Func<string, bool> logged = text => File.Exists(log) && File.ReadAllText(log).Contains(text);
			Assert.True(WaitFor(() => logged("Prozess abgelaufen")));
			string pid = File.ReadAllText(lockFile).Trim();
			// SIGTERM must take the normal shutdown path, which logs the thread stop message
			// checked below.
			Process.Start("kill", "-TERM " + pid).WaitForExit();
			// Not Process.WaitForExit: Mono doesn't wait for a process it didn't start.
			Assert.True(WaitFor(() => !Directory.Exists("/proc/" + pid)));
			Assert.True(logged("Thread 'ProviderRegistry' stopped."));
		}

		/// <summary>
		/// Polls up to 300 times 100 ms apart, about 30 seconds, then returns one final check.
		/// </summary>
		private static bool WaitFor(Func<bool> condition)
		{
			for (int i = 0; i < 300 && !condition(); i++)
				System.Threading.Thread.Sleep(100);
			return condition();
		}

		[Theory]
		[InlineData("install", 0)]
		[InlineData("uninstall", 2)]
		public void InstallAndUninstallWordsProcessJobsAsWritten(string word, int code)
		{
			using var dir = new TempDir();
			dir.Write("c.xml", Cfg.Xml(Cfg.Section(1071988035, Job(dir, "job1071988687a"))));
			// Without a slash, install and uninstall are not switches: the job runs and each row
			// expects its own code, 0 or 2.
			Assert.Equal(code, Run(dir, "/c c.xml " + word, out _));
		}

		[Fact]
		public void InstallSwitchWritesServiceKeyAndUninstallRemovesIt()
		{
			using var dir = new TempDir();
			string cfg = dir.Write("c.xml", Cfg.Xml());
			// Mono's file registry lower-cases the path of LocalMachine system, currentcontrolset,
			// services and importservice under MONO_REGISTRY_PATH.
			string key = Path.Combine(dir.Path, "reg", "LocalMachine", "system", "currentcontrolset", "services", "importservice");
			string output;
			// Without root the install switch must refuse with its German hint and create no key.
			// The remaining steps run only as root.
			if (Environment.UserName != "root")
			{
				Run(dir, "/c c.xml /1071972443", out output);
				Assert.Contains("Um den Dienst zu installieren", output);
				Assert.False(Directory.Exists(key));
				return;
			}
			Assert.Equal(0, Run(dir, "/c c.xml /1071972443", out output));
			// values.xml must hold the command line "Exe" /s /c "cfg" in XML-escaped form.
			Assert.Contains(SecurityElement.Escape($"\"{Exe}\" /s /c \"{cfg}\""), File.ReadAllText(Path.Combine(key, "values.xml")));

			// Uninstall as uid and gid 65534 with no groups must be refused and leave the key in
			// place.
			Run(dir, "/1072000158", out output, null, "--reuid=65534 --regid=65534 --clear-groups");
			Assert.Contains("Um den Dienst zu deinstallieren", output);
			Assert.True(Directory.Exists(key));

			Assert.Equal(0, Run(dir, "/1072000174", out output));
			Assert.False(Directory.Exists(key), output);
		}

		[Theory]
		[InlineData(1072004633, "06:00,18:00", "1", "any")]
		[InlineData(1072004655, "06:00,18:00", "3", "wed")]
		[InlineData(1072004655, "06:00,18:00", "-1", "sun")]
		[InlineData(1072004642, "06:00,18:00", "1", "first")]
		[InlineData(1072004642, "23:59:59", "-1", "last")]
		[InlineData(1072004662, "06:00,18:00", "1,-1", "newyear")]
		public void TimedModesWaitForTheNextTimeOnTheirDays(int mode, string times, string days, string kind)
		{
			// match picks the days a row allows: day 1, day -1 (the last of a month or year),
			// Wednesday for 3 and Sunday for -1. For newyear both the first and the last day of a
			// year qualify.
			Func<DateTime, bool> match = kind switch
			{
				"wed" => d => d.DayOfWeek == DayOfWeek.Wednesday,
				"sun" => d => d.DayOfWeek == DayOfWeek.Sunday,
				"first" => d => d.Day == 1,
				"last" => d => d.AddDays(1).Day == 1,
				"newyear" => d => d.DayOfYear == 1 || d.AddDays(1).DayOfYear == 1,
				_ => d => true
			};
			using var dir = new TempDir();
			var job = new SearchStep("j", Cfg.Load(dir, Cfg.Setting(1072004617, mode), Cfg.Setting(1072004741, times), Cfg.Setting(1072004838, days)));
			DateTime now = DateTime.Now;
			int expected = -1;
			// Walks forward from today to the first allowed day with a listed time still ahead of
			// now. For example, at 07:00 on a Wednesday the wed row expects 18:00, 39600 s away.
			// The ±3 s range absorbs the time spent between now and the call.
			for (DateTime d = DateTime.Today; expected < 0; d = d.AddDays(1))
				foreach (string t in times.Split(','))
					if (expected < 0 && match(d) && d + TimeSpan.Parse(t) > now)
						expected = (int)(d + TimeSpan.Parse(t) - now).TotalSeconds;
			Assert.InRange(job.GetRemainingSeconds(), expected - 3, expected + 3);
		}

		[Fact]
		public void TimedJobIsDueFromItsTimeOnOnce()
		{
			using var dir = new TempDir();
			DateTime at = DateTime.Now.AddMilliseconds(800);
			var job = new SearchStep("j", Cfg.Load(dir, Cfg.Setting(1072004617, 1072004633), Cfg.Setting(1072004741, at.ToString("HH:mm:ss.fff"))));
			// at lies 800 ms ahead, so the job is not due yet. Once the sleep passes it the job is
			// due, and MarkRun clears that state.
			Assert.False(job.IsDue());
			System.Threading.Thread.Sleep(Math.Max(0, (int)(at - DateTime.Now).TotalMilliseconds) + 100);
			Assert.True(job.IsDue());
			job.MarkRun();
			Assert.False(job.IsDue());
		}

		[Theory]
		[InlineData("x", "08:00", "1", "1072004685x1072004719j1072004731")]
		[InlineData("1072004633", "", "1", "1072004756j1072004731")]
		[InlineData("1072004633", "08:00,8:xx", "1", "10720048058:xx1072004719j1072004731")]
		[InlineData("1072004655", "08:00", "0", "1072004855j1072004731")]
		[InlineData("1072004642", "08:00", "1,x", "1072004855j1072004731")]
		public void BadSchedulesThrow(string mode, string times, string days, string message)
		{
			using var dir = new TempDir();
			IConfig config = Cfg.Load(dir, Cfg.Setting(1072004617, mode), Cfg.Setting(1072004741, times), Cfg.Setting(1072004838, days));
			// The constructor throws a plain Exception whose message embeds the bad value and the
			// job name j. The rows cover an unknown mode, no times, an unparsable time, day 0 and
			// a non-numeric day.
			Assert.Equal(message, Assert.Throws<Exception>(() => new SearchStep("j", config)).Message);
		}

		[Theory]
		[InlineData(null, 60000)]
		[InlineData("", 10000)]
		[InlineData("0", 1000)]
		[InlineData("45", 45000)]
		[InlineData("3600", 600000)]
		public void SleepTimeIsTheNextDueTimeWithinOneSecondAndTenMinutes(string interval, int waitMs)
		{
			using var dir = new TempDir();
			var registry = new ProviderRegistry(interval == null ? Cfg.Load(dir)
				: Cfg.Load(dir, Cfg.Section(1071988035, Job(dir, "job1071988687a", interval == "" ? "" : Cfg.Setting(1072005110, interval)))));
			registry.ProcessJobs(true, true);
			// After one run, _waitTime is the time until the next due job within 1 s and 10 min.
			// No jobs gives 60000 and a job without an interval 10000, while 0 is raised to 1000,
			// 45 gives 45000 and 3600 is cut to 600000.
			Assert.Equal(waitMs, typeof(PollingWorker).GetField("_waitTime", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(registry));
		}

		[Fact]
		public void RebuiltJobsKeepTheStateOfUnchangedOnes()
		{
			using var dir = new TempDir();
			IConfig config = Cfg.Load(dir, Cfg.Section(1071988035, Job(dir, "job1071988687a", Cfg.Setting(1072005110, 3600))));
			// job is part of the config the registry reads, so SaveStringSetting below reaches the
			// next ProcessJobs without a new registry.
			IConfig job = config.GetListSetting("1071988035", "1071988049")[0];
			var registry = new ProviderRegistry(config);
			// Due at once, then kept with its last run; a renamed job is new; a changed setting reaches the kept job.
			Assert.Equal(2, registry.ProcessJobs(false, true));
			// With interval 3600 the job that just ran is not due again, so this call returns 0.
			Assert.Equal(0, registry.ProcessJobs(false, true));
			job.SaveStringSetting("1071988031", "job1071988687b");
			Assert.Equal(2, registry.ProcessJobs(false, true));
			Assert.Equal(0, registry.ProcessJobs(false, true));
			job.SaveStringSetting("1072005110", "0");
			Assert.Equal(2, registry.ProcessJobs(false, true));
		}

		[Theory]
		[InlineData(null, "1071988547")]
		[InlineData("", "1071988615")]
		[InlineData("job", "1071988688")]
		[InlineData("job1071988687a", "1071988242")]
		[InlineData("job1071988687x", "1071987916job1071988687x1071987940")]
		public void OneBadJobStopsTheWholeRegistration(string name, string error)
		{
			using var dir = new TempDir();
			// bad is one of: an entry without a name, one with an empty name, one named job, a
			// duplicate of job1071988687a, or an XML import entry holding only a name.
			string bad = name == null ? Cfg.Section(1071988094, Cfg.Section(1071988083)) : name == "job1071988687x"
				? Cfg.Section(1071987736, Cfg.Section(1071987753, Cfg.Setting(1071988031, name)))
				: Cfg.Section(1071988094, Cfg.Section(1071988083, Cfg.Setting(1071988031, name)));
			var registry = new ProviderRegistry(Cfg.Load(dir, Cfg.Section(1071988035, Job(dir, "job1071988687a")), bad));
			using var log = new LogCapture();
			// Any one bad entry makes ProcessJobs return 4 before the valid job starts, as the
			// missing start message shows.
			Assert.Equal(4, registry.ProcessJobs(true, true));
			Assert.Contains("ERROR " + error, log.Text);
			Assert.DoesNotContain("Prozess wird gestartet", log.Text);
		}

		[Fact]
		public void JobsTakeSectionDefaultsBeforeGlobalDefaults()
		{
			using var dir = new TempDir();
			string s = Path.Combine(dir.Path, "s"), g = Path.Combine(dir.Path, "g"), gErr = Path.Combine(dir.Path, "gerr");
			// The global defaults set the input, done g and error gErr. The section defaults
			// inside 1071988035 override done with s, so the run creates s and gErr but never g.
			var registry = new ProviderRegistry(Cfg.Load(dir,
				Cfg.Section(1071987874, Cfg.Setting(1071978280, dir.Sub("in")), Cfg.Setting(1071983432, g), Cfg.Setting(1071983448, gErr)),
				Cfg.Section(1071988035, Cfg.Section(1071987874, Cfg.Setting(1071983432, s)),
					Cfg.Section(1071988049, Cfg.Setting(1071988031, "job1071988687a"), Cfg.Setting(1071987311, ".*")))));
			Assert.Equal(2, registry.ProcessJobs(true, true));
			Assert.True(Directory.Exists(s));
			Assert.True(Directory.Exists(gErr));
			Assert.False(Directory.Exists(g));
		}

		[Theory]
		[InlineData("ABC-1", null, "ABC-1")]
		[InlineData(null, "123456789", "CBF43926")]
		[InlineData(null, null, "F4DA8742")]
		public void ClientIdIsConfiguredOrTheCrc32OfTheStoredOrDefaultValue(string configured, string stored, string expected)
		{
			// XDG_CONFIG_HOME and the current hash are saved because ClientID is static and shared
			// with other tests. The finally block restores both.
			string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), key = Constants.CFGPARAM_COMPUARSFOLDER, before = Program.GetConfigHash();
			using var dir = new TempDir();
			// ApplicationData is $XDG_CONFIG_HOME under Mono.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir.Path);
			if (stored != null)
				dir.Write(Path.Combine(UtilityFunctions.ApplicationCompany, CommandLine.AppBaseName, key + ".ini"), $"[c]\n{key}={stored}\n");
			IConfig config = configured == null ? Cfg.Load(dir) : Cfg.Load(dir, Cfg.Setting(Constants.CFGPARAM_CLIENTID, configured));
			const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
			try
			{
				// DetectIdFromConfig is private and static, hence the reflection call. It sets
				// ClientID, which GetConfigHash returns.
				typeof(Program).GetMethod("DetectIdFromConfig", Private).Invoke(null, new object[] { config });
				Assert.Equal(expected, Program.GetConfigHash());
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
				typeof(Program).GetProperty("ClientID", Private).SetValue(null, before);
			}
		}

		[Fact]
		public void ListenerSuspenderRestoresListenersAfterAFailingAction()
		{
			using var log = new LogCapture();
			// The action logs a line and then throws. The info line stays hidden, while the
			// exception appears as ERROR boom, so RunWithoutListeners logs it with listeners back
			// rather than letting it escape.
			ListenerSuspender.RunWithoutListeners(() => { Logging.WriteInfo("hidden"); throw new InvalidOperationException("boom"); });
			Assert.DoesNotContain("hidden", log.Text);
			Assert.Contains("ERROR boom", log.Text);
		}
	}
}
