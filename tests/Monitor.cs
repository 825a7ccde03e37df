using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using WiRNS;
using Xunit;

namespace WiRNSMon.Tests
{
	// Starts the monitor before the first test and ends it after the last, so that the test run ends.
	public class MonitorFixture : IDisposable
	{
		public MonitorFixture()
		{
			Monitor.Start();
		}

		public void Dispose()
		{
			Monitor.Stop();
		}
	}

	[CollectionDefinition("Monitor")]
	public class MonitorCollection : ICollectionFixture<MonitorFixture>
	{
	}

	// Runs the monitor's own Main on a thread of the test process, with the program folder as its
	// Application.StartupPath, and clicks its tray menu there. Main runs again whenever Exit ends it.
	// Also runs WiRNSMon.exe itself, in a copy of the program folder with a registry of its own.
	public static class Monitor
	{
		public static readonly string Folder = Application.StartupPath;
		public static int Runs;
		private static Control ui;
		private static bool stopping;

		public static void Start()
		{
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("registry"));
			Environment.SetEnvironmentVariable("PATH", Folder + ":" + Environment.GetEnvironmentVariable("PATH"));
			ManualResetEvent ready = new ManualResetEvent(false);
			Thread thread = new Thread(delegate()
			{
				ui = new Control();
				ui.CreateControl();
				ready.Set();
				while (!stopping)
				{
					modMain.Main(new string[0]);
					Runs++;
				}
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			ready.WaitOne();
			WaitForTray();
			// On a fresh registry the tray shows the Stopped icon from the start.
			WaitFor(() => Invoke(() => ((NotifyIcon)Field("mobNotifyIcon")).Icon != null));
			Config("wirnsip", "127.0.0.1:" + FreePort());
		}

		public static void Stop()
		{
			stopping = true;
			Click("Exit");
		}

		// Waits until Main has shown the tray icon and runs its message loop.
		public static void WaitForTray()
		{
			WaitFor(() => Invoke(() => Field("mobNotifyIcon") != null && ((NotifyIcon)Field("mobNotifyIcon")).Visible));
		}

		public static T Invoke<T>(Func<T> action)
		{
			return (T)ui.Invoke(action);
		}

		public static void Click(params string[] path)
		{
			Invoke(() => { Item(path).PerformClick(); return 0; });
		}

		public static IAsyncResult BeginClick(params string[] path)
		{
			return ui.BeginInvoke((MethodInvoker)delegate { Item(path).PerformClick(); });
		}

		public static MenuItem Item(params string[] path)
		{
			Menu menu = (Menu)Field("mobContextMenu");
			foreach (string text in path)
			{
				menu = menu.MenuItems.Cast<MenuItem>().First(i => i.Text == text);
			}
			return (MenuItem)menu;
		}

		public static object Field(string name)
		{
			return typeof(modMain).GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
		}

		public static void SetField(string name, object value)
		{
			typeof(modMain).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
		}

		// The configuration as the monitor sees it; Flush writes it out for the other processes.
		public static string Config(string name, string value = null)
		{
			RegistryKey regKey = (RegistryKey)Field("regKey");
			if (value != null)
			{
				regKey.SetValue(name, value);
				regKey.Flush();
			}
			return Convert.ToString(regKey.GetValue(name));
		}

		public static void WaitFor(Func<bool> condition, int seconds = 15)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < end, "timed out");
				Thread.Sleep(200);
			}
		}

		// The server's processes, dead ones not yet reaped among them. Mono names the processes that
		// it starts itself by their path and others by their file name, so they are found in /proc.
		public static int[] Servers()
		{
			return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(pid => pid.All(char.IsDigit) && ProcFile(pid, "comm") == "WiRNS\n").Select(int.Parse).ToArray();
		}

		private static string ProcFile(string pid, string name)
		{
			try
			{
				return File.ReadAllText("/proc/" + pid + "/" + name);
			}
			catch (IOException)
			{
				return "";
			}
		}

		public static bool Listening(int port)
		{
			try
			{
				new TcpClient("127.0.0.1", port).Close();
				return true;
			}
			catch (SocketException)
			{
				return false;
			}
		}

		// Starts the server in the program folder as a process of its own, not a child of this one,
		// as the monitor finds it when somebody else started it, and waits until it answers.
		public static void StartServer(string folder, string registry)
		{
			ProcessStartInfo info = new ProcessStartInfo("/bin/sh", "-c \"./StartWirnsMinimized.bat &\"") { WorkingDirectory = folder, UseShellExecute = false };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			Process.Start(info).WaitForExit();
			WaitFor(() => Listening(int.Parse(Value(registry, "configuration", "wirnsip").Split(':')[1])));
		}

		// Kills the servers and waits until they are reaped, so that the next test's monitor finds
		// no dead one.
		public static void KillServers()
		{
			foreach (int pid in Servers())
			{
				try
				{
					Process.GetProcessById(pid).Kill();
				}
				catch (Exception)
				{
				}
			}
			WaitFor(() => Servers().Length == 0);
		}

		// The file that the viewer program started by the monitor shows, or null.
		public static string Shown(string viewer)
		{
			foreach (Process p in Process.GetProcesses())
			{
				string[] args = ProcFile(p.Id.ToString(), "cmdline").Split('\0');
				if (args.Length > 2 && Path.GetFileName(args[0]) == viewer)
				{
					p.Kill();
					return args[2];
				}
			}
			return null;
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static string NewFolder(string name)
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wirnsmon-" + name + "-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		// A program folder of its own, with the monitor and the server's stand-ins.
		public static string NewProgramFolder()
		{
			string folder = NewFolder("program");
			foreach (string file in new[] { "WiRNSMon.exe", "WiRNS.exe", "Wirns_Main.dll", "StartWirnsMinimized.bat" })
			{
				File.Copy(Path.Combine(Folder, file), Path.Combine(folder, file));
			}
			return folder;
		}

		// Runs a program of the program folder as its users do, with the registry in the folder given.
		public static Process Start(string folder, string registry, string fileName, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo(fileName, args) { WorkingDirectory = folder, UseShellExecute = false };
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
			return Process.Start(info);
		}

		// Mono keeps each registry key in a values.xml file under the registry folder.
		private static string ValuesFile(string registry, string key)
		{
			return Path.Combine(registry, "LocalMachine/software/wirns/" + key + "/values.xml");
		}

		public static string Value(string registry, string key, string name)
		{
			string file = ValuesFile(registry, key);
			if (!File.Exists(file))
			{
				return null;
			}
			XDocument values;
			try
			{
				values = XDocument.Load(file);
			}
			catch (System.Xml.XmlException)
			{
				// Mono is writing the file just now.
				return null;
			}
			XElement value = values.Root.Elements("value").FirstOrDefault(v => (string)v.Attribute("name") == name);
			return value == null ? null : value.Value;
		}

		public static void Seed(string registry, string key, params string[] namesAndValues)
		{
			XElement values = new XElement("values");
			for (int i = 0; i < namesAndValues.Length; i += 2)
			{
				values.Add(new XElement("value", new XAttribute("name", namesAndValues[i]), new XAttribute("type", "string"), namesAndValues[i + 1]));
			}
			Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile(registry, key)));
			values.Save(ValuesFile(registry, key));
		}
	}
}
