/*
 * Clicks the tray menu of the monitor that Monitor runs inside this test process and checks what
 * each item does. The checks use the shared build folder, the process-wide registry and the
 * monitor's own static fields. Settings are read and written through Monitor.Config, which uses
 * the monitor's open key handle. Since the monitor and its settings outlive each test, tests set
 * the values they need first and reset what they change, such as httpGet and the running servers.
 * Menu clicks run on the monitor's thread through Invoke, so a test goes on only once the click
 * handler has returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WiRNS;
using Xunit;

namespace WiRNSMon.Tests
{
	// The tray menu's jobs, clicked on the monitor that Monitor runs.
	[Collection("Monitor")]
	public class TrayTests
	{
		private static string FileIn(string name)
		{
			return Path.Combine(Monitor.Folder, name);
		}

		[Fact]
		public void MenuFollowsTheRunningValue()
		{
			// Each running value sets a menu state. With 1 (running), Stop, Administration and
			// Index are on and Start is off. With -1 (starting), Stop is on and Start, Restart and
			// Index are off. With 0 (stopped), Start and Security are on and Stop and Channel
			// Guide are off. WaitFor is needed because the menu changes only after the monitor has
			// read the new value.
			Monitor.Config("running", "1");
			Monitor.WaitFor(() => Monitor.Item("Stop").Enabled && !Monitor.Item("Start").Enabled && Monitor.Item("Administration").Enabled && Monitor.Item("Index").Enabled);
			Monitor.Config("running", "-1");
			Monitor.WaitFor(() => Monitor.Item("Stop").Enabled && !Monitor.Item("Start").Enabled && !Monitor.Item("Restart").Enabled && !Monitor.Item("Index").Enabled);
			Monitor.Config("running", "0");
			Monitor.WaitFor(() => !Monitor.Item("Stop").Enabled && Monitor.Item("Start").Enabled && !Monitor.Item("Channel Guide").Enabled && Monitor.Item("Security").Enabled);
		}

		[Fact]
		public void StopKillsTheServer()
		{
			// Starts the server with the same registry folder the monitor uses, so both see one
			// configuration.
			Monitor.StartServer(Monitor.Folder, Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
			// The server sets running to 1 itself, but Mono does not show this process a value that
			// another process writes while the monitor holds the key open.
			Monitor.Config("running", "1");
			Monitor.Click("Stop");
			Monitor.WaitFor(() => Monitor.Servers().Length == 0);
			// Stop must also reset running to 0 in the monitor's key.
			Assert.Equal("0", Monitor.Config("running"));
		}

		[Fact]
		public void StartRunsTheStartScript()
		{
			Monitor.Config("running", "0");
			Monitor.Click("Start");
			// Start marks the state as starting (-1) before the click returns, without waiting for
			// the server to answer.
			Assert.Equal("-1", Monitor.Config("running"));
			Monitor.WaitFor(() => Monitor.Listening(int.Parse(Monitor.Config("wirnsip").Split(':')[1])));
			// The monitor started the server as its child: it is killed and reaped through the monitor's own Process.
			Process server = (Process)Monitor.Field("WiRNSProcess");
			// WaitForExit reaps the child, so Servers finds no dead process in later tests.
			server.Kill();
			server.WaitForExit();
		}

		[Fact]
		public void PagesReachTheServer()
		{
			// The server logs each request to wirns.log in the build folder, which is how the test
			// sees what reached it.
			Monitor.StartServer(Monitor.Folder, Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));
			try
			{
				// With httpGet set, the admin actions go to it and the pages still to rundll32's URL handler.
				Monitor.SetField("httpGet", "curl");
				Monitor.Click("Channel Guide");
				Monitor.Click("Administration", "Rotate Logs");
				Monitor.WaitFor(() => File.ReadAllText(FileIn("wirns.log")).Contains("GET /manage/GuideServer"));
				Monitor.WaitFor(() => File.ReadAllText(FileIn("wirns.log")).Contains("GET /manage/RotateLogs"));
			}
			finally
			{
				// Resets httpGet and kills the server, so later tests see neither.
				Monitor.SetField("httpGet", "");
				Monitor.KillServers();
			}
		}

		[Fact]
		public void EditShellcmdsCreatesAndOpensTheFile()
		{
			// Deleting the file first shows that the click itself creates it.
			File.Delete(FileIn("shellcmds"));
			Monitor.Click("Edit shellcmds");
			Assert.True(File.Exists(FileIn("shellcmds")));
			string shown = null;
			// Shown finds the xmessage process, returns the file it was given and kills it, so no
			// viewer is left open.
			Monitor.WaitFor(() => (shown = Monitor.Shown("xmessage")) != null);
			Assert.Equal(FileIn("shellcmds"), shown);
		}

		[Fact]
		public void ViewLogfileOpensTheLogInTheFileViewer()
		{
			// Appending makes sure the log exists before the viewer opens it.
			File.AppendAllText(FileIn("wirns.log"), "a line\n");
			Monitor.Click("View Logfile");
			string shown = null;
			Monitor.WaitFor(() => (shown = Monitor.Shown("xmessage")) != null);
			Assert.Equal(FileIn("wirns.log"), shown);
		}

		[Fact]
		public void LiveLogShowsEachLogAndReloadsIt()
		{
			string[] boxes = { "wirns", "debug", "jit", "sql" };
			// Maps a tab to its file; "wirns" maps to wirns.log and "sql" to wirns.sql.log.
			Func<string, string> logOf = box => FileIn(box == "wirns" ? "wirns.log" : "wirns." + box + ".log");
			foreach (string box in boxes)
			{
				File.WriteAllText(logOf(box), box + " first\n");
			}
			Monitor.Click("Live Logfile Viewer");
			// LL1 holds the window that the click opened.
			LiveLog window = (LiveLog)Monitor.Field("LL1");
			Func<string, string> textOf = box => Monitor.Invoke(() => window.Controls.Find(box, true)[0].Text);
			foreach (string box in boxes)
			{
				Assert.Contains(box + " first", textOf(box));
			}
			// A change of size reloads the tab after five seconds, on the window's thread.
			int loadedOn = 0;
			// Records which thread raised TextChanged, so the test can check that the reload ran
			// on the window's thread.
			Monitor.Invoke(() => { window.Controls.Find("wirns", true)[0].TextChanged += delegate { loadedOn = Environment.CurrentManagedThreadId; }; return 0; });
			File.AppendAllText(logOf("wirns"), "wirns second\n");
			Monitor.WaitFor(() => textOf("wirns").Contains("wirns second"));
			// Compares that thread with the one that runs the monitor's windows.
			Assert.Equal(Monitor.Invoke(() => Environment.CurrentManagedThreadId), loadedOn);
			File.AppendAllText(logOf("sql"), "sql second\n");
			// Refresh reloads inside the Invoke, so the sql text is checked right away with no
			// wait.
			Monitor.Invoke(() => { ((Button)window.Controls.Find("refresh", true)[0]).PerformClick(); return 0; });
			Assert.Contains("sql second", textOf("sql"));
			Monitor.Invoke(() => { window.Close(); return 0; });
		}

		[Fact]
		public void SecurityOkWritesBothSettings()
		{
			// Starts from the opposite of what the click sets, so both writes can be seen.
			Monitor.Config("DoLogin", "false");
			Monitor.Config("allowRemoteSecurity", "true");
			Monitor.Click("Security");
			Monitor.Invoke(() =>
			{
				// Last picks the newest Security window, in case an earlier one is still open.
				Form window = Application.OpenForms.OfType<Security>().Last();
				((CheckBox)window.Controls.Find("doLogin", true)[0]).Checked = true;
				((CheckBox)window.Controls.Find("allowRemoteSecurity", true)[0]).Checked = false;
				((Button)window.Controls.Find("ok", true)[0]).PerformClick();
				return 0;
			});
			// OkClick stores lowercase strings, so exact matches on "true" and "false" hold.
			Assert.Equal("true", Monitor.Config("DoLogin"));
			Assert.Equal("false", Monitor.Config("allowRemoteSecurity"));
		}

		[Fact]
		public void AboutShowsTheServerVersion()
		{
			// BeginClick leaves the monitor's thread free to run the About box, which Invoke would
			// block on until the box closes.
			IAsyncResult clicked = Monitor.BeginClick("About");
			Form box = null;
			Monitor.WaitFor(() => (box = Monitor.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "About WiRNSMon"))) != null);
			// The box keeps its text in private string fields, so all of them are joined and
			// searched.
			string text = string.Join("\n", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(box)));
			Monitor.Invoke(() => { box.Close(); return 0; });
			// Waits until the box's own message loop has ended: under Mono, an Exit handled inside it does not end the monitor.
			Assert.True(clicked.AsyncWaitHandle.WaitOne(15000));
			// The version shown must be the assembly version of the server's Wirns_Main.dll.
			Assert.Contains("WiRNS Version: " + AssemblyName.GetAssemblyName(FileIn("Wirns_Main.dll")).Version, text);
		}

		[Fact]
		public void ExitEndsTheProgram()
		{
			// Keeps the icon before Exit, so its Visible state can be checked after Main has
			// ended.
			NotifyIcon icon = (NotifyIcon)Monitor.Field("mobNotifyIcon");
			int runs = Monitor.Runs;
			Monitor.Click("Exit");
			// Runs rises when Main returns, which shows that Exit ended it.
			Monitor.WaitFor(() => Monitor.Runs > runs);
			Assert.False(icon.Visible);
			// Monitor runs Main again for the other tests.
			Monitor.WaitForTray();
		}
	}
}
