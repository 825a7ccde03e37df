/*
 * Runs WiRNSMon.exe under mono as a separate process with a command-line verb, then checks the
 * registry, the files it leaves and the server processes. Each test gets its own copy of the
 * program folder and its own registry folder, so no test sees another's files or settings. The
 * update tests serve a folder with Python's http.server and point the monitor's updates key at it.
 * Joining the Monitor collection keeps these tests from running alongside the tray tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace WiRNSMon.Tests
{
	// WiRNSMon.exe run with its command-line arguments, in a program folder of its own.
	[Collection("Monitor")]
	public class CommandTests
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so these initializers give every test a fresh
		/// folder and registry.
		/// </summary>
		private readonly string folder = Monitor.NewProgramFolder();
		private readonly string registry = Monitor.NewFolder("registry");

		private Process Run(string args)
		{
			Process monitor = Monitor.Start(folder, registry, "mono", "WiRNSMon.exe " + args);
			// A run still going after 60 seconds fails the test.
			Assert.True(monitor.WaitForExit(60000));
			return monitor;
		}

		private string Read(string file)
		{
			return File.ReadAllText(Path.Combine(folder, file));
		}

		/// <summary>
		/// The optional time back-dates a file. The update tests use it to make one copy older than
		/// the other, because a file written without it carries the current time.
		/// </summary>
		private static void Write(string root, string file, string text, DateTime? written = null)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file)));
			File.WriteAllText(Path.Combine(root, file), text);
			if (written.HasValue)
			{
				File.SetLastWriteTime(Path.Combine(root, file), written.Value);
			}
		}

		// Serves the folder over HTTP, with Last-Modified headers, as the update server, and points the updates key at it.
		private Process UpdateServer(string files)
		{
			int port = Monitor.FreePort();
			// http.server sends each file's modification time as Last-Modified, which is what the
			// monitor compares with the local copy.
			Process server = Process.Start(new ProcessStartInfo("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory \"" + files + "\"") { UseShellExecute = false, RedirectStandardError = true });
			// Waits until the port accepts connections, so the monitor does not meet a refused
			// connection.
			Monitor.WaitFor(() => Monitor.Listening(port));
			// The last check lies more than a minute back, or the monitor does not check again.
			Monitor.Seed(registry, "updates", "UpdateServerPath", "http://127.0.0.1:" + port + "/", "LastCheck", "1/1/2020 1:00:00 AM");
			return server;
		}

		[Fact]
		public void StartWritesTheDefaultsAndKeepsRunning()
		{
			// Runs in the shared build folder rather than a copy, but still with a fresh registry,
			// so the values checked are the ones the monitor writes on first start.
			Process monitor = Monitor.Start(Monitor.Folder, registry, "mono", "WiRNSMon.exe");
			try
			{
				Monitor.WaitFor(() => Monitor.Value(registry, "configuration", "running") != null && Monitor.Value(registry, "updates", "TimeToCheck") != null);
				Assert.Equal("0", Monitor.Value(registry, "configuration", "running"));
				Assert.Equal("10:15", Monitor.Value(registry, "configuration", "GuideTimer"));
				Assert.NotEmpty(Monitor.Value(registry, "configuration", "wirnsip"));
				Assert.Equal("02:00", Monitor.Value(registry, "updates", "TimeToCheck"));
				// Without a verb the monitor keeps running, so it must not exit within two
				// seconds.
				Assert.False(monitor.WaitForExit(2000));
			}
			finally
			{
				monitor.Kill();
			}
		}

		[Fact]
		public void RestartStopsAndStartsTheServer()
		{
			// Gives the server a free port, so that StartServer and the later checks know where it
			// listens.
			Monitor.Seed(registry, "configuration", "wirnsip", "127.0.0.1:" + Monitor.FreePort());
			Monitor.StartServer(folder, registry);
			// Single also asserts that exactly one server runs before the restart.
			int server = Monitor.Servers().Single();
			try
			{
				Monitor.WaitFor(() => Monitor.Value(registry, "configuration", "running") == "1");
				Run("restart");
				// One server with a different process id shows that the old one ended and a new
				// one took its place.
				Monitor.WaitFor(() => Monitor.Servers().Length == 1 && Monitor.Servers()[0] != server);
			}
			finally
			{
				Monitor.KillServers();
			}
		}

		[Fact]
		public void UpdateInstallsNewerFilesBacksUpAndDeletes()
		{
			string files = Monitor.NewFolder("updates");
			Write(files, "files.txt", "# manifest\nNotes.txt\nPlugins/Extra.dll\noption Optional.txt\noption Missing.txt\ndelete Old.txt\n");
			foreach (string file in new[] { "Notes.txt", "Plugins/Extra.dll", "Optional.txt" })
			{
				Write(files, file, "new");
				// Back-dates the local copies so the served ones, written just now, count as
				// newer.
				Write(folder, file, "old", new DateTime(2020, 1, 1));
			}
			Write(files, "Missing.txt", "new");
			Write(folder, "Old.txt", "old");
			using (Process server = UpdateServer(files))
			{
				Run("update");
				server.Kill();
			}
			Assert.Equal("new", Read("Notes.txt"));
			Assert.Equal("new", Read("Plugins/Extra.dll"));
			Assert.Equal("new", Read("Optional.txt"));
			Assert.False(File.Exists(Path.Combine(folder, "Missing.txt")));
			Assert.False(File.Exists(Path.Combine(folder, "Old.txt")));
			// Single asserts that the run made exactly one backup folder. It must hold the old
			// text of every replaced or deleted file under its relative path, Plugins/Extra.dll
			// included.
			string backup = Directory.GetDirectories(folder, "Backup *").Single();
			foreach (string file in new[] { "Notes.txt", "Plugins/Extra.dll", "Optional.txt", "Old.txt" })
			{
				Assert.Equal("old", File.ReadAllText(Path.Combine(backup, file)));
			}
		}

		[Fact]
		public void RefreshFetchesAFileThatIsNotNewer()
		{
			string files = Monitor.NewFolder("updates");
			Write(files, "files.txt", "Notes.txt\n");
			// The served copy is older than the local one, so only refresh, not update, would
			// fetch it.
			Write(files, "Notes.txt", "served", new DateTime(2020, 1, 1));
			Write(folder, "Notes.txt", "local");
			using (Process server = UpdateServer(files))
			{
				Run("refresh");
				server.Kill();
			}
			Assert.Equal("served", Read("Notes.txt"));
		}

		[Fact]
		public void DowngradeRestoresTheBackup()
		{
			Monitor.Seed(registry, "configuration", "wirnsip", "127.0.0.1:" + Monitor.FreePort());
			// The folder name follows the "Backup " pattern that update's own backups match.
			string backup = Path.Combine(folder, "Backup 2020-01-01 00.00.00");
			foreach (string file in new[] { "Notes.txt", "Plugins/Extra.dll" })
			{
				Write(backup, file, "old");
				Write(folder, file, "new");
			}
			try
			{
				// The path is quoted because the folder name contains spaces.
				Run("downgrade \"" + backup + "\"");
				Assert.Equal("old", Read("Notes.txt"));
				Assert.Equal("old", Read("Plugins/Extra.dll"));
				// The server is started again afterwards.
				Monitor.WaitFor(() => Monitor.Servers().Length == 1);
			}
			finally
			{
				// Kills the restarted server and waits until it is reaped, so the next test starts
				// with none.
				Monitor.KillServers();
			}
		}
	}
}
