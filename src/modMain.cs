/*
 * Runs a single tray-icon monitor that starts, stops and restarts the WiRNS server, either as a
 * Windows service or as a plain process launched through a batch file, and it also works as a
 * command-line updater. Main seeds registry defaults and picks service or process mode. It then
 * either runs one command-line action and exits, or builds the tray menu and a one-second timer.
 * Every tick re-reads the shared "running" registry value (0, -1 or 1) and swaps the icon and menu
 * enablement when it changes; the stop and start handlers write that same value. Updates read a
 * files.txt manifest, download newer files into a temp folder by HTTP Last-Modified, optionally
 * back up the current files, then stop WiRNS, move the new files into place and restart it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Globalization;
using System.ServiceProcess;
using System.IO;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Diagnostics;
using System.Collections;
using System.Net;
using Microsoft.Win32;
using System.Timers;

namespace WiRNS
{
	/// <summary>
	/// All state is static and shared between the menu handlers, the timer callback and the update
	/// routines, which all run on the UI thread once the timer is synchronized to it.
	/// </summary>
	public class modMain
	{
		/// <summary>
		/// Its image reflects the last running value seen; it is created only when no command-line
		/// action ran.
		/// </summary>
		private static NotifyIcon mobNotifyIcon;
		private static ContextMenu mobContextMenu;
		private static System.Timers.Timer mobTimer;
		private static ServiceController mobServiceController;
		/// <summary>
		/// True when the service controller should be used. CheckServiceAllowed sets it, and Main
		/// clears it again when the WiRNS service cannot be queried.
		/// </summary>
		private static bool iDoService;
		/// <summary>
		/// Both values are read from the updates key by CheckForUpdates before DoUpdates uses them;
		/// a MaxBackup of 0 keeps every backup folder.
		/// </summary>
		private static bool DoBackup;
		private static int MaxBackup;
		/// <summary>
		/// Set by StopService to record whether the last stop went through the service.
		/// StartService starts the service only when this is true; otherwise it launches the batch
		/// file.
		/// </summary>
		private static bool iWasService;
		private static string sAppPath;
		private static string vbCrLf = "\r\n";
		/// <summary>
		/// Used in process mode; Main points its StartInfo at the minimizing batch file so that
		/// StartService can launch it.
		/// </summary>
		private static Process WiRNSProcess;
		public static string aPath = Application.StartupPath;
		/// <summary>
		/// Defaults to the startup folder. GetWiRNSPath replaces it with the registry StartupPath
		/// when one exists, and Downgrade writes top-level files here.
		/// </summary>
		public static string WiRNSPath = aPath;
		private static RegistryKey regKey;
		private static RegistryKey regKeyUpdates;
		/// <summary>
		/// Starts at 2, a value the running flag never takes, so the first CheckIsRunning always
		/// sets the icon and menu.
		/// </summary>
		private static int LastisRunning = 2;
		private static string UpdateServerPath;
		/// <summary>
		/// Staging folder for downloads. The trailing backslash lets file names be appended
		/// directly, and its subfolders mirror the install layout one level deep.
		/// </summary>
		private static string tempPath = aPath + "\\temp\\";
		/// <summary>
		/// Holds full local paths taken from "delete" manifest lines by CheckForUpdates; DoUpdates
		/// removes them after a successful check.
		/// </summary>
		private static ArrayList DeleteList = new ArrayList();
		/// <summary>
		/// A fixed culture, so date strings written to and read from the registry parse the same
		/// way whatever the user's regional settings.
		/// </summary>
		private static CultureInfo culture = new CultureInfo("en-US");
		/// <summary>
		/// Baseline timestamp used when a local file is missing or a full refresh is requested; any
		/// server file modified after it counts as new.
		/// </summary>
		private static DateTime startDate = new DateTime(2005,7,10);
		private static string fileViewer;
		private static string httpGet;
		/// <summary>
		/// Kept in a static field so the named mutex stays owned for the life of the process.
		/// </summary>
		private static System.Threading.Mutex objMutex;
		/// <summary>
		/// Indices into the top-level menu built by CreateMenu: Stop, Restart, Configuration,
		/// Administration and the eight web-page items from Channel Guide to Index. Separators and
		/// the local-file items are left out, so those stay usable while WiRNS is down.
		/// </summary>
		private static int[] MenuList = {0,2,4,6,16,17,18,19,20,21,22,23};
		private static Process process;
		
		/// <summary>
		/// Windows Forms and the tray menu need a single-threaded apartment.
		/// </summary>
		[STAThread()]

		public static void Main(String[] args)
		{
			//Modified so that only one instance of the Service Monitor is loaded per User

			if (args.GetLength(0) == 0)
			{
				// Only the tray instance takes the named mutex, so command-line runs such as
				// update or restart can work while the tray monitor is open. Passing false leaves
				// the mutex unowned until WaitOne.
				objMutex = new System.Threading.Mutex(false, "WiRNS_Service_Monitor");
				// A zero timeout tests ownership without blocking; false means another instance
				// already holds the mutex.
				if (!objMutex.WaitOne(0, false))
				{
					objMutex.Close();
					objMutex = null;
					MessageBox.Show("WiRNS Service Monitor is already running");
					System.Environment.Exit(0);
				}
			}
			
			// Must run first. It creates the WiRNS keys and default values that the OpenSubKey
			// calls below rely on, because OpenSubKey returns null for a missing key.
			CheckReg();

			regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
			regKeyUpdates = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\updates", true);
			// A registry value overrides the default update location. The next line forces a
			// different location whenever the RDDNSServer plugin DLL is present.
			UpdateServerPath = Convert.ToString(regKeyUpdates.GetValue("UpdateServerPath","http://updates.example/WiRNSUpdater/"));
			if (System.IO.File.Exists(aPath+"\\Plugins\\RDDNSServer.dll"))UpdateServerPath = "http://updates.example/RDDNSUpdater/";
			// fileViewer opens the log files. An empty httpGet means every web action goes through
			// the shell URL handler (see openURL).
			fileViewer = Convert.ToString(regKey.GetValue("fileViewer","notepad.exe"));
			httpGet = Convert.ToString(regKey.GetValue("httpGet",""));
			// Settles iDoService before the service controller is touched.
			CheckServiceAllowed();
			// Status code: 1 is running, 0 is stopped and -1 is a pending start or stop, matching
			// the registry running flag.
			string isNormal = "0";
			try
			{
				if (iDoService)
				{
					mobServiceController = new ServiceController("WiRNS");
					// Any exception from the status query switches to process mode, for example
					// when no WiRNS service is installed.
					try
					{
						mobServiceController.Refresh();
						if (mobServiceController.Status == ServiceControllerStatus.Running)
						{
							isNormal = "1";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.Stopped)
						{
							isNormal = "0";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.StartPending)
						{
							isNormal = "-1";
						}
						else if (mobServiceController.Status == ServiceControllerStatus.StopPending)
						{
							isNormal = "-1";
						}
					}
					catch (Exception)
					{
						//
						// The WiRNS Service doesn't exist.  Use the process
						//
						iDoService = false;
					}
				}
				// Process mode. An existing WiRNS process is reused if one is found; otherwise a
				// new Process is prepared. Either way StartInfo is set so StartService can launch
				// the batch file later. isNormal ends as 1 when a process was found and 0 when
				// not.
				if (!iDoService || isNormal == "0")
				{
					//
					// If the WiRNS Service doesn't exist, or is stopping, then run it as a process
					//
					isNormal = "1";
					Process[] WiRNSProcesses = Process.GetProcessesByName("WiRNS");
					if (WiRNSProcesses.GetLength(0) > 0)
					{
						WiRNSProcess = WiRNSProcesses[0];
					}
					else
					{
						isNormal = "0";
						WiRNSProcess = new Process();
					}
					// The batch file is launched rather than the executable, with the startup
					// folder as working directory and a minimized window.
					sAppPath = Application.StartupPath + "\\StartWirnsMinimized.bat";
					WiRNSProcess.StartInfo.FileName = sAppPath;
					WiRNSProcess.StartInfo.UseShellExecute = true;
					WiRNSProcess.StartInfo.CreateNoWindow = false;
					WiRNSProcess.StartInfo.WorkingDirectory = Application.StartupPath;
					WiRNSProcess.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
				}
				
				// Command-line actions run once and exit before the tray icon exists. update and
				// refresh show progress, updatequiet closes its form at the end, downgrade needs a
				// folder in args[1], and restart stops then starts.
				if (args.GetLength(0) > 0)
				{
					if (args[0].ToLower() == "update")
					{
						// The arguments are ForeGround and allComponents; refresh passes
						// allComponents true so every file is compared against startDate.
						DoUpdates(true,false);
						ExitController();
						Application.Exit();
						System.Environment.Exit(0);
					}
					else if (args[0].ToLower() == "refresh")
					{
						DoUpdates(true, true);
						ExitController();
						Application.Exit();
						System.Environment.Exit(0);
					}
					else if (args[0].ToLower() == "updatequiet")
					{
						DoUpdates(false,false);
						ExitController();
						Application.Exit();
						System.Environment.Exit(0);
					}
					else if (args[0].ToLower() == "downgrade")
					{
						// args[1] must be a backup folder laid out like the install folder; a
						// missing argument throws and ends in the error box below.
						Downgrade(args[1]);
						ExitController();
						Application.Exit();
						System.Environment.Exit(0);
					}
					else if (args[0].ToLower() == "restart")
					{
						// RestartService ignores its arguments, so placeholder values are enough.
						RestartService(new object(), new EventArgs());
						ExitController();
						Application.Exit();
						System.Environment.Exit(0);
					}
				}
				
				mobNotifyIcon = new NotifyIcon();
				mobNotifyIcon.Text = "WiRNS Service Controller";
				
				// CreateMenu fills this menu in a fixed order that SetMenuState and CheckIsRunning
				// address by index.
				mobContextMenu = new ContextMenu();
				// Create Menu
				CreateMenu();
				mobNotifyIcon.ContextMenu = mobContextMenu;
				mobNotifyIcon.Visible = true;
				// The timer keeps the icon current every second from now on.
				SetUpTimer();
				// An immediate check gives the icon an image before the first tick.
				CheckIsRunning();
				if (isNormal == "0")
				{
					//Set flag here so that a non-service version can start without using the WiRNSMon
					regKey.SetValue("running", isNormal);
				}
				// Message loop with no main form; it ends when ExitController calls
				// Application.Exit.
				Application.Run();
			}
			catch (Exception e)
			{
				// Any startup failure, such as an unreadable registry key, is shown in full and
				// ends the program.
				MessageBox.Show(e.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
				System.Environment.Exit(0);
			}
		}
		/// <summary>
		/// Called once from Main in tray mode; AutoReset keeps the timer firing every 1000 ms until
		/// ExitController stops it.
		/// </summary>
		private static void SetUpTimer()
		{
			try
			{
				mobTimer = new System.Timers.Timer();
				mobTimer.AutoReset = true;
				mobTimer.Interval = 1000;
				//Raise Elapsed on this thread, which owns the tray icon and its menu
				Control timerControl = new Control();
				// CreateControl forces the window handle to exist now, on this thread, because the
				// timer invokes through that handle.
				timerControl.CreateControl();
				mobTimer.SynchronizingObject = timerControl;
				mobTimer.Elapsed += new System.Timers.ElapsedEventHandler(mobTimer_Elapsed);
				mobTimer.Start();
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
		}
		/// <summary>
		/// Top-level positions matter: Stop is 0, Start 1, Restart 2, Configuration 4,
		/// Administration 6, the local-file items 8 to 12, Security 14, the web pages 16 to 23, the
		/// two update items 25 and 26, then About and Exit. Inserting or reordering items shifts
		/// the indices used by MenuList, SetMenuState and CheckIsRunning.
		/// </summary>
		private static void CreateMenu()
		{
			try
			{
				//Service Controls
				mobContextMenu.MenuItems.Add(new MenuItem("Stop", new EventHandler(StopService)));
				mobContextMenu.MenuItems.Add(new MenuItem("Start", new EventHandler(StartService)));
				mobContextMenu.MenuItems.Add(new MenuItem("Restart", new EventHandler(RestartService)));
				mobContextMenu.MenuItems.Add("-");

				//Various Interfaces
				MenuItem miWirns = new MenuItem("WiRNS",new EventHandler(openURL));
				MenuItem miReplays = new MenuItem("Replays",new EventHandler(openURL));
				MenuItem miDataDirect = new MenuItem("DataDirect",new EventHandler(openURL));
				MenuItem miPPV = new MenuItem("PPV",new EventHandler(openURL));
				MenuItem miRemap = new MenuItem("Channel Remap",new EventHandler(openURL));
				MenuItem miUpdater = new MenuItem("Updater",new EventHandler(openURL));
				mobContextMenu.MenuItems.Add("Configuration", new MenuItem[]{miWirns,miReplays,miDataDirect,miPPV,miRemap,miUpdater});
				mobContextMenu.MenuItems.Add("-");
				MenuItem miWirnsServer = new MenuItem("Restart WiRNS Server",new EventHandler(openURL));
				MenuItem miConfigServer = new MenuItem("Restart Config",new EventHandler(openURL));
				MenuItem miRotateLogs = new MenuItem("Rotate Logs",new EventHandler(openURL));
				MenuItem miViewLog = new MenuItem("View Log",new EventHandler(openURL));
				MenuItem miUpdateGuide = new MenuItem("Update Guide",new EventHandler(openURL));
				MenuItem miForceNetConnect = new MenuItem("Force Net Connect(s)",new EventHandler(openURL));
				MenuItem miRebuildToDo = new MenuItem("Rebuild ToDo",new EventHandler(openURL));
				MenuItem miRebuildReplay = new MenuItem("Rebuild ReplayGuide",new EventHandler(openURL));
				mobContextMenu.MenuItems.Add("Administration", new MenuItem[]{miWirnsServer,miConfigServer,miRotateLogs,miViewLog,miUpdateGuide,miForceNetConnect,miRebuildToDo,miRebuildReplay});
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Edit shellcmds",new EventHandler(EditShellCmds)));
				mobContextMenu.MenuItems.Add(new MenuItem("Edit IVSProvider.conf",new EventHandler(EditIVSProviderConf)));
				mobContextMenu.MenuItems.Add(new MenuItem("View DEBUG Logfile",new EventHandler(ShowDebugLog)));
				mobContextMenu.MenuItems.Add(new MenuItem("View Logfile",new EventHandler(ShowLog)));
				mobContextMenu.MenuItems.Add(new MenuItem("Live Logfile Viewer",new EventHandler(LiveLog)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Security",new EventHandler(DoSecurity)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Channel Guide",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Replay Guide",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("To Do",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Show Search",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("ISN Lookup",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Remote Control",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("IVSTracker",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add(new MenuItem("Index",new EventHandler(openURL)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("Check for Updates",new EventHandler(RequestUpdate)));
				mobContextMenu.MenuItems.Add(new MenuItem("Refresh All Components",new EventHandler(RequestRefresh)));
				mobContextMenu.MenuItems.Add("-");
				mobContextMenu.MenuItems.Add(new MenuItem("About",new EventHandler(AboutBox)));
				mobContextMenu.MenuItems.Add(new MenuItem("Exit",new EventHandler(ExitController)));
			}
			catch (Exception Ex)
			{
				throw Ex;
			}
		}
		/// <summary>
		/// Reads the running flag through its own read-only key on each call. It touches the icon
		/// and menu only when the value differs from LastisRunning, so the once-a-second tick does
		/// no work while the state is steady.
		/// </summary>
		private static void CheckIsRunning()
		{
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration",false);
			// A missing value counts as 0; a non-numeric value throws, and the timer's error box
			// reports it.
			int thisIsRunning = Convert.ToInt16(regKey.GetValue("running","0"));
			regKey.Close();
			if (thisIsRunning != LastisRunning)
			{
				LastisRunning = thisIsRunning;
				//0 == NOT_RUNNING
				//-1 = STARTING
				//1 = RUNNING
				if (thisIsRunning == 1)
				{
					// The icon resource names must match the embedded icons exactly.
					mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));
					SetMenuState(true);
				}
				else if (thisIsRunning == 0)
				{
					mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Stopped.ico"));
					SetMenuState(false);
				}
				else if (thisIsRunning == -1)
				{
					mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Starting.ico"));
					// SetMenuState(false) would leave Start enabled, hence the two overrides after
					// it.
					SetMenuState(false);
					//Disallow a Start request when server is Starting
					mobContextMenu.MenuItems[1].Enabled = false;
					//Allow a stop request when Starting
					mobContextMenu.MenuItems[0].Enabled = true;
				}
				mobNotifyIcon.Visible = true;
			}
		}
		/// <summary>
		/// Opens a WiRNS web page chosen by the caption of the clicked item. The host comes from
		/// the wirnsip registry value and the path from the switch; a caption with no case falls
		/// back to the index page. By default rundll32 hands the URL to the shell's URL handler.
		/// For the five action items, a configured httpGet program is run instead, with the bare
		/// URL as its only argument.
		/// </summary>
		private static void openURL(Object sender, EventArgs e)
		{
			process = new Process();
			process.StartInfo.FileName = "rundll32.exe";
			process.StartInfo.UseShellExecute = true;
			MenuItem mi = (MenuItem)sender;
			string fn = "/manage/index";
			
			switch (mi.Text.ToLower())
			{
				case "wirns" :
					fn = "/manage/ConfigureWirns";
					break;
				case "replays" :
					fn = "/manage/ConfigureReplays";
					break;
				case "datadirect" :
					fn = "/manage/ConfigureDataDirect";
					break;
				case "ppv" :
					fn = "/manage/ConfigurePPV";
					break;
				case "channel remap" :
					fn = "/manage/ConfigureRemap";
					break;
				case "updater" :
					fn = "/manage/ConfigureUpdater";
					break;
				case "restart wirns server" :
					fn = "/manage/RestartWirnsServer";
					break;
				case "restart config" :
					fn = "/manage/RestartConfigServer";
					break;
				case "rotate logs" :
					fn = "/manage/RotateLogs";
					// These action items only trigger work on the server, so they can use the
					// httpGet helper instead of a browser window.
					if (httpGet != "") process.StartInfo.FileName=httpGet;
					break;
				case "view log" :
					fn = "/manage/ViewLogFile";
					break;
				case "update guide" :
					fn = "/manage/GuideUpdate";
					if (httpGet != "") process.StartInfo.FileName=httpGet;
					break;
				case "force net connect(s)" :
					fn = "/manage/ForceNetConnects";
					if (httpGet != "") process.StartInfo.FileName=httpGet;
					break;
				case "rebuild todo" :
					fn = "/manage/RebuildToDo";
					if (httpGet != "") process.StartInfo.FileName=httpGet;
					break;
				case "rebuild replayguide" :
					fn = "/manage/ReplayGuideUpdate";
					if (httpGet != "") process.StartInfo.FileName=httpGet;
					break;
				case "channel guide" :
					fn = "/manage/GuideServer";
					break;
				case "replay guide" :
					fn = "/manage/ReplayGuide";
					break;
				case "to do" :
					fn = "/manage/ToDoList";
					break;
				case "show search" :
					fn = "/manage/DoShowSearch";
					break;
				case "isn lookup" :
					fn = "/manage/RddnsLookup";
					break;
				case "remote control" :
					fn = "/remote/ShowRemote";
					break;
				case "ivstracker" :
					fn = "/manage/DoIVSTracker";
					break;
				case "index" :
					fn = "/manage/index";
					break;
			}

			try
			{
				// The argument form depends on the program chosen above, because url.dll needs its
				// entry name before the URL. Example: Rotate Logs with httpGet empty and wirnsip
				// set to host1 runs rundll32 with "url.dll,FileProtocolHandler", then the http
				// scheme, host1 and /manage/RotateLogs.
				if (process.StartInfo.FileName != "rundll32.exe")
				{
					process.StartInfo.Arguments = "http://" + getwiRNSip() + fn;
				}
				else
				{
					process.StartInfo.Arguments = "url.dll,FileProtocolHandler http://" + getwiRNSip() + fn;
				}
				// A launch failure is ignored without any message.
				process.Start();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Opens wirns.log from the startup folder in the configured fileViewer; nothing happens
		/// when the log does not exist yet.
		/// </summary>
		private static void ShowLog(Object sender, EventArgs e)
		{
			try
			{
				if (System.IO.File.Exists(aPath + "\\wirns.log"))
				{
					System.Diagnostics.Process.Start(fileViewer,aPath + "\\wirns.log");
				}		
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Same as ShowLog, but for the debug log.
		/// </summary>
		private static void ShowDebugLog(Object sender, EventArgs e)
		{
			try
			{
				if (System.IO.File.Exists(aPath + "\\wirns.debug.log"))
				{
					System.Diagnostics.Process.Start(fileViewer, aPath + "\\wirns.debug.log");
				}	
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Unlike the log viewers, this always uses notepad. It creates an empty shellcmds file
		/// first, so the editor opens an existing file.
		/// </summary>
		private static void EditShellCmds(Object sender, EventArgs e)
		{
			try
			{
				if (System.IO.File.Exists(aPath+"\\shellcmds"))
				{
					System.Diagnostics.Process.Start("notepad.exe",aPath+"\\shellcmds");
				}
				else
				{
					// Close releases the handle returned by Create so that notepad can write the
					// file.
					System.IO.File.Create(aPath+"\\shellcmds").Close();
					System.Diagnostics.Process.Start("notepad.exe",aPath+"\\shellcmds");
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// The same create-then-edit steps as EditShellCmds, applied to IVSProvider.conf.
		/// </summary>
		private static void EditIVSProviderConf(Object sender, EventArgs e)
		{
			try
			{
				if (System.IO.File.Exists(aPath+"\\IVSProvider.conf"))
				{
					System.Diagnostics.Process.Start("notepad.exe",aPath+"\\IVSProvider.conf");
				}
				else
				{
					System.IO.File.Create(aPath+"\\IVSProvider.conf").Close();
					System.Diagnostics.Process.Start("notepad.exe",aPath+"\\IVSProvider.conf");
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Stops WiRNS and records how it was stopped. In service mode, a service that is already
		/// stopped or stopping means any remaining WiRNS process is killed. Otherwise it waits for
		/// CanStop, then either stops the service and polls until no WiRNS process remains, or
		/// kills the process if the service never became stoppable. In process mode it kills only
		/// when the flag reads 1. All errors are swallowed, including finding no WiRNS process to
		/// kill.
		/// </summary>
		private static void StopService(Object sender,EventArgs e)
		{
			try
			{
				// The snapshot is taken before stopping; the kill branches always act on its first
				// entry.
				Process[]WiRNSProcesses = Process.GetProcessesByName("WiRNS");
				if (iDoService)
				{
					mobServiceController.Refresh();
					// Stopped or StopPending means the service is already down or going down, so
					// the process is killed directly.
					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped) | mobServiceController.Status.Equals(ServiceControllerStatus.StopPending))
					{
						//
						//Check if service stopped manually
						//
						regKey.SetValue("running","-1"); //Let WiRNS Know we are shutting down
						WiRNSProcesses[0].Kill();
						// Gives the killed process a moment to exit before the flag reports it
						// stopped.
						Thread.Sleep(1000);
						regKey.SetValue("running","0");
						iWasService = false;
					}
					else
					{
						// Flashes between the running and starting icons while waiting. 25 rounds
						// of two 100 ms sleeps cap the wait at about 5 seconds, and the UI thread
						// is blocked meanwhile.
						for (int i = 0; (mobServiceController.CanStop == false && i < 25); i++)
						{
							mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));
							System.Threading.Thread.Sleep(100);
							mobNotifyIcon.Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Starting.ico"));
							System.Threading.Thread.Sleep(100);
						}
				
						if (mobServiceController.CanStop == true)
						{
							regKey.SetValue("running","-1"); //Let WiRNS Know we are shutting down
							mobServiceController.Stop();
							// Polls once a second until GetProcessesByName returns no WiRNS
							// process.
							while (WiRNSProcesses.GetLength(0) > 0)
							{
								WiRNSProcesses = Process.GetProcessesByName("WiRNS");
								System.Threading.Thread.Sleep(1000);
							}
							regKey.SetValue("running","0");
							mobServiceController.Refresh();
							// Marks this as a service stop, so the next StartService starts the
							// service rather than the batch file.
							iWasService = true;
						}
						else
						{
							regKey.SetValue("running","-1"); //Let WiRNS Know we are shutting down
							WiRNSProcesses[0].Kill();
							Thread.Sleep(1000);
							regKey.SetValue("running","0");
							iWasService = false;
						}
					}
				}
				else
				{
					// Process mode stops only a WiRNS that reports itself running (1); a starting
					// (-1) or stopped process is left alone.
					if (Convert.ToInt16(regKey.GetValue("running","0")) == 1)
					{
						regKey.SetValue("running","-1"); //Let WiRNS Know we are shutting down
						WiRNSProcesses[0].Kill();
						Thread.Sleep(1000);
						regKey.SetValue("running","0");
						iWasService = false;
					}
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Starts WiRNS the same way it was last stopped. After a service stop, it starts the
		/// service if it is Stopped and sets the flag to -1; nothing in this class writes 1.
		/// Otherwise it acts only when the flag reads 0: it sets -1 and launches the batch file
		/// through WiRNSProcess. iWasService starts false and only StopService changes it, so a
		/// start before any stop takes the process branch.
		/// </summary>
		private static void StartService(Object sender, EventArgs e)
		{
			try
			{
				if (iDoService && iWasService)
				{
					mobServiceController.Refresh();
					if (mobServiceController.Status.Equals(ServiceControllerStatus.Stopped))
					{
						mobServiceController.Start();
						regKey.SetValue("running","-1");
						mobServiceController.Refresh();
					}
				}
				else if (Convert.ToInt16(regKey.GetValue("running","0")) == 0)
				{
					regKey.SetValue("running","-1"); //Let WiRNS Know we are starting
					WiRNSProcess.Refresh();
					if (!WiRNSProcess.Start())
					{
                        MessageBox.Show("Not started");
						// The retry re-enters with the flag already at -1, so its process branch
						// is skipped unless the flag has been reset to 0 meanwhile.
						StartService(sender, e);
					}
				}
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Stop must finish first. StartService's process branch only acts once the flag is back at
		/// 0, and its service branch relies on the iWasService value set by the stop.
		/// </summary>
		private static void RestartService(Object sender, EventArgs e)
		{
			try
			{
				StopService(sender,e);
				StartService(sender,e);
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Builds the about text from the version of Wirns_Main.dll in the startup folder and from
		/// the monitor's own entry assembly. If the DLL cannot be loaded, nothing is shown.
		/// </summary>
		private static void AboutBox(Object sender, EventArgs e)
		{
			try
			{
                //wirns_main
				Assembly assy = Assembly.LoadFrom(aPath + "\\Wirns_Main.dll");
				string wirnsVersion = assy.GetName().Version.ToString();
				StringBuilder strBuilder = new StringBuilder();
				strBuilder.Append("WiRNS Service Controller/Monitor");
				strBuilder.Append(vbCrLf);
				strBuilder.Append(vbCrLf);
				strBuilder.Append("© 2005 brirovo");
				strBuilder.Append(vbCrLf);
				strBuilder.Append(vbCrLf);
				strBuilder.Append("http://www.wirns.example");
				strBuilder.Append(vbCrLf);
				strBuilder.Append(vbCrLf);
				strBuilder.Append("WiRNS Version: ");
				strBuilder.Append(wirnsVersion);
				strBuilder.Append(vbCrLf);
				strBuilder.Append(vbCrLf);
				strBuilder.Append("WiRNSMon Version: ");
				strBuilder.Append(Assembly.GetEntryAssembly().GetName().Version);
				MessageBox.Show(strBuilder.ToString(), "About WiRNSMon",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Opens a new modeless Security form on each click, so several can be open at once; a
		/// failure is shown in an error box.
		/// </summary>
		private static void DoSecurity(Object sender, EventArgs e)
		{
			try
			{
				Form frm3 = new Security();
				frm3.Show();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(),"Error",MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
			}
		}
		/// <summary>
		/// Adapts the menu's event signature to the parameterless ExitController that the
		/// command-line paths call.
		/// </summary>
		private static void ExitController(Object sender, EventArgs e)
		{
			ExitController();
		}
		/// <summary>
		/// Stops and disposes the timer first, then hides the icon so it leaves the tray before it
		/// is disposed, and finally ends the message loop started in Main. Exceptions are
		/// swallowed.
		/// </summary>
		private static void ExitController()
		{
			try
			{
				mobTimer.Stop();
				mobTimer.Dispose();
				mobNotifyIcon.Visible = false;
				mobNotifyIcon.Dispose();
				if (iDoService)
				{
					mobServiceController.Dispose();
				}
				Application.Exit();
			}
			catch (Exception)
			{
			}
		}
		private static void LiveLog(Object sender, EventArgs e)
		{
			DoLiveLog();
		}
		/// <summary>
		/// Reuses the LiveLog form while its window handle exists. A closed form, whose handle is
		/// gone, gets a fresh instance; so does a null LL1, whose property access throws and lands
		/// in the catch. The form is then refreshed and shown.
		/// </summary>
		private static void DoLiveLog()
		{
			try
			{
				if (!LL1.IsHandleCreated)
				{
					LL1 = new LiveLog();
				}
			}
			catch
			{
				LL1 = new LiveLog();
			}
			

			LL1.ControlBox = true;
			LL1.AllResize();
			LL1.RefreshDisplay();
			LL1.Show();
		}
		/// <summary>
		/// frm1 is the progress form shared by DoUpdates and Downgrade, and LL1 is the single live
		/// log window.
		/// </summary>
		private static Thread showFormThread;
		private static Updates frm1;
		private static LiveLog LL1;
		/// <summary>
		/// Creates an Updates form on a separate thread and stores it in frm1.
		/// </summary>
		private static void LoadFormThread()
		{
			showFormThread = new Thread(new ThreadStart(TriggerLoadForm));
			showFormThread.Start();
		}
		private static void TriggerLoadForm()
		{
			frm1 = new Updates();
		}
		/// <summary>
		/// Check for Updates menu item: runs in the foreground and fetches only changed files.
		/// </summary>
		private static void RequestUpdate(Object sender, EventArgs e)
		{
			DoUpdates(true,false);
		}
		/// <summary>
		/// Refresh All Components menu item: runs in the foreground and compares every manifest
		/// file against startDate.
		/// </summary>
		private static void RequestRefresh(Object sender, EventArgs e)
		{
			DoUpdates(true, true);
		}
		/// <summary>
		/// Runs at most one update pass per minute. If CheckForUpdates staged anything, it stops a
		/// running WiRNS and optionally backs up the files listed in files.txt. It then prunes old
		/// backups, deletes the files marked by the manifest, moves the staged files from tempPath
		/// into place, and restarts WiRNS if it stopped it. ForeGround keeps the progress form open
		/// with Close disabled until the pass is done.
		/// </summary>
		private static void DoUpdates(bool ForeGround, bool allComponents)
		{
			DateTime lastCheck = getRegistryDate("LastCheck");
			// Proceeds only if LastCheck is at least a minute old. Example: LastCheck 10:00:30
			// with now 10:01:00 gives 10:00:00, which is earlier than LastCheck, so the whole call
			// does nothing.
			if (DateTime.Compare(DateTime.Now.AddMinutes(-1), lastCheck) >= 0)
			{
				// Written before the check runs, so even a failed pass blocks another one for a
				// minute.
				regKeyUpdates.SetValue("LastCheck",DateTime.Now.ToString(culture.DateTimeFormat));
				bool wasStopped=false;
				// Created in quiet mode too: status lines go to a form that is never shown and is
				// closed at the end.
				frm1 = new Updates();	
				if (ForeGround)
				{
					frm1.Show();
					frm1.MaximizeBox = false;
					frm1.MinimizeBox = false;
					frm1.ControlBox = false;
					frm1.EnableClose(false);
					frm1.Enabled = true;
				}
				
				if (allComponents)
				{
					frm1.UpdateStatus("REFRESHING ALL COMPONENTS");
				}
				else
				{
					frm1.UpdateStatus("CHECKING FOR UPDATES");
				}
				frm1.UpdateStatus("Updater Version: " + Assembly.GetEntryAssembly().GetName().Version.ToString());
				frm1.UpdateStatus(".Net Version: " + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion().ToString());
				frm1.UpdateStatus("Last Update Check: " + lastCheck.ToString("G",culture.DateTimeFormat));
				frm1.Refresh();
				
				try
				{
					if (CheckForUpdates(frm1, allComponents))
					{
						frm1.UpdateStatus("New Updates Found");
						frm1.Refresh();
						// Only a WiRNS that reports 1 is stopped, and wasStopped makes sure only
						// that one is restarted afterwards.
						int iStarted=Convert.ToInt16(regKey.GetValue("running","0"));
						if (iStarted == 1)
						{
							frm1.UpdateStatus("Stopping WiRNS");
							frm1.Refresh();
							StopService(null, EventArgs.Empty);
							wasStopped = true;
						}
						
						//Backup current version if required
						if (DoBackup)
						{
							// The timestamp format sorts lexically in time order, which the
							// pruning below depends on, and it avoids colons in the folder name.
							string backupFolder = aPath + "\\Backup " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") +  "\\";
							Directory.CreateDirectory(backupFolder);
							string srcFileList = aPath+"\\files.txt";
							if (File.Exists(srcFileList))
							{
								StreamReader sReader = new StreamReader(srcFileList);
								try
								{
									string result;
									frm1.UpdateStatus("Backing up current installation");
									frm1.Refresh();
									result = sReader.ReadLine();
									do
									{
										if (result.Length > 0 && !result.StartsWith("#"))
										{
											string strFileName;
											// delete and option lines carry their path after a
											// seven-character prefix, the keyword plus one
											// separator. Example: "option plugins/x.dll" becomes
											// "plugins/x.dll". Other lines are already paths.
											if (result.ToLower().IndexOf("delete") == 0 | result.ToLower().IndexOf("option") == 0)
											{
												strFileName = result.Substring(7);
											}
											else
											{
												strFileName = result;
											}										
											string fileSource = strFileName.Replace("/","\\");
											string fullSource = aPath+"\\"+fileSource;
											string fullTarget = backupFolder+fileSource;
											if (File.Exists(fullSource))
											{
												// Creates only the folder named by the first path
												// segment, matching the one-level layout used
												// elsewhere in the updater. Any copy error ends the
												// whole backup loop through the catch below.
												if (strFileName.IndexOf("/") > 0)
												{
													string targetDir = backupFolder+strFileName.Substring(0,strFileName.IndexOf("/"));
													if (!Directory.Exists(targetDir))
													{
														Directory.CreateDirectory(targetDir);
													}
												}
												// Copies only files that exist locally; manifest
												// entries that are not installed yet are skipped.
												File.Copy(fullSource,fullTarget);
											}
										}
										result = sReader.ReadLine();
									} while (result != null);
								}
								catch (Exception ex)
								{
									frm1.UpdateStatus("ERROR Backing up current installation: " + vbCrLf + ex.Message);
									frm1.Refresh();
								}
								sReader.Close();
							}

							if (MaxBackup > 0)
							{
								// Keyed by full path, so GetByIndex walks the backups oldest
								// first. Example: five backups with MaxBackup 3 deletes indices 0
								// and 1 and keeps the three newest, including the one just made.
								SortedList result = new SortedList();
								foreach (string dir in Directory.GetDirectories(aPath))
								{
									// Picks out the folders created by the backup step; the test
									// is > 0 because the name follows the install path.
									if (dir.IndexOf("Backup 20") > 0)
									{
										result.Add(dir,dir);
									}
								}
								for (int idx=0;idx<result.Count - MaxBackup;idx++)
								{
									frm1.UpdateStatus("Deleting old backup " + result.GetByIndex(idx));
									frm1.Refresh();
									Directory.Delete((string)result.GetByIndex(idx),true);
								}
							}
						}
						
						// Delete any files that the files.txt requires being deleted

						if (DeleteList.Count > 0) 
						{
							// Each deletion is tried on its own, so a failure is reported and the
							// remaining files are still processed.
							for (int i=0;i<=DeleteList.Count;i++)
							{
								if (i < DeleteList.Count)
								{
									frm1.UpdateStatus("Deleting: "+ DeleteList[i]);
									frm1.Refresh();
									try
									{
										File.Delete(DeleteList[i].ToString());
									}
									catch (Exception ex)
									{
										frm1.UpdateStatus("ERROR Deleting "+DeleteList[i]+" : " + vbCrLf + ex.Message);
										frm1.Refresh();
									}
								}
							}
						}

					
						// Staged files in subfolders of tempPath go to the subfolder of the same
						// name in the install folder; only one level of subfolders is walked.
						foreach (string folder in Directory.GetDirectories(tempPath))
						{
							//Update WiRNS Files

							DirectoryInfo di = new DirectoryInfo(folder);				
							
							foreach (FileInfo fi in di.GetFiles("*.*")) 
							{
								string strFile = aPath+"\\" + di.Name + "\\" + fi.Name;
								if (File.Exists(strFile))
								{
									bool result = false;
									// Waits for the installed file to become writable, trying up
									// to 20 times at 500 ms intervals (about 10 s). Opening it for
									// append succeeds only when nothing blocks writing. After the
									// last try, the delete is attempted anyway.
									for (int i = 0; (!result && i < 20); i++)
									{
										//Make sure the file is in Read/Write mode
										try 
										{
											FileStream fs = new FileStream(strFile,FileMode.Append,FileAccess.Write);
											fs.Close();
											result =true;						
										}
										catch 
										{
											Thread.Sleep(500);
										}
									}
								}
								try
								{
									// The old file is deleted first because File.Move does not
									// overwrite an existing target.
									if (File.Exists(strFile)) File.Delete(strFile);
								}
								catch (Exception ex)
								{
									frm1.UpdateStatus("ERROR deleting "+strFile+" : " + vbCrLf + ex.Message);
									frm1.Refresh();
								}

								

								try
								{
									frm1.UpdateStatus("Updating " + strFile);
									frm1.Refresh();
									// The staged file's write time becomes the installed file's
									// creation and write times, and it is recorded in the updates
									// key under folder/name. The next CheckForUpdates compares the
									// installed write time with the server's Last-Modified.
									DateTime fLastWrite = getFileDate(fi.FullName);
									File.Move(fi.FullName,strFile);
									regKeyUpdates.SetValue(di.Name+"/"+fi.Name,fLastWrite.ToString(culture.DateTimeFormat));
									try
									{
										File.SetCreationTime(strFile,fLastWrite);
										File.SetLastWriteTime(strFile,fLastWrite);
									}
									catch (Exception ex)
									{
										frm1.UpdateStatus("ERROR setting file dates for "+strFile+" : " + vbCrLf + ex.Message);
									}
								}
								catch (Exception ex)
								{
									frm1.UpdateStatus("ERROR updating "+strFile+" : " + vbCrLf + ex.Message);
									frm1.Refresh();
								}
							}
						}
						//Update WiRNSMon Files
						DirectoryInfo diNew = new DirectoryInfo(tempPath);
						
						foreach (FileInfo fi in diNew.GetFiles("*.*")) 
						{
							string strFile;
							// Top-level staged files go straight into the install folder.
							if (fi.Name == "WiRNSMon.exe")
							{
								//The running monitor can't be overwritten, so the new one is stored under a temporary name
								strFile = aPath + "\\WiRNSMon.ex~";
							}
							else
							{
								strFile = aPath+"\\" + fi.Name;
							}
							//Delete file to make room for new one
							if (fi.Name == "WiRNSMon.pdb") 
							{
								// The debug symbols get the same temporary name as the monitor
								// executable.
								strFile = aPath+"\\WiRNSMon.pd~";
							}				
							try
							{
								if (File.Exists(strFile)) File.Delete(strFile);
							}
							catch (Exception ex)
							{
								frm1.UpdateStatus("ERROR deleting "+strFile+" : " + vbCrLf + ex.Message);
								frm1.Refresh();
							}
							frm1.UpdateStatus("Updating " + strFile);
							frm1.Refresh();
							try
							{
								DateTime fLastWrite = getFileDate(fi.FullName);
								File.Move(fi.FullName,strFile);
								regKeyUpdates.SetValue(fi.Name,fLastWrite.ToString(culture.DateTimeFormat));
								File.SetCreationTime(strFile,fLastWrite);
								File.SetLastWriteTime(strFile,fLastWrite);
							}
							catch (Exception ex)
							{
								frm1.UpdateStatus("ERROR updating "+strFile+" : " + vbCrLf + ex.Message);
							}
						}
					}
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR in doUpdates - ABORTING : " + vbCrLf + ex.Message);
				}
				// Restarts only what this call stopped, even if an earlier step failed and was
				// caught.
				if (wasStopped)
				{
					frm1.UpdateStatus("Starting WiRNS");
					StartService(null, EventArgs.Empty);
				}
				frm1.UpdateStatus("UPDATE CHECK COMPLETE");
				frm1.EnableClose(true);
				// A quiet run closes the form itself; a foreground run leaves it to the user with
				// Close enabled again.
				if (!ForeGround) frm1.Close();
			}
		}
		/// <summary>
		/// Restores an installation from a folder with the backup layout. It stops WiRNS, copies
		/// subfolder files over the matching install subfolders, and copies top-level files into
		/// WiRNSPath, with the monitor executable and symbols under temporary names. It records
		/// each file's time in the updates key and restarts WiRNS. Files are copied, not moved, so
		/// the backup stays intact.
		/// </summary>
		private static void Downgrade(string folder)
		{
			frm1 = new Updates();	
			frm1.UpdateStatus("Attempting to restore WiRNS from " + folder);
			frm1.UpdateStatus("Stopping WiRNS...");
			System.Threading.Thread.Sleep(1000);
			// In service mode this stops WiRNS whatever the running flag says; in process mode
			// StopService acts only when the flag is 1.
			StopService(null, EventArgs.Empty);
			foreach (string folderName in Directory.GetDirectories(folder))
			{
				//Update WiRNS Files
				string strFile;
				DateTime fLastWrite;
				DirectoryInfo di = new DirectoryInfo(folderName);				
						
				foreach (FileInfo fi in di.GetFiles("*.*")) 
				{
					// Subfolder files go under aPath, while the top-level files below use
					// WiRNSPath; the two differ when the StartupPath registry value points
					// elsewhere.
					strFile = aPath+"\\" + di.Name + "\\" + fi.Name;
					if (File.Exists(strFile))
					{
						bool result = false;
						for (int i = 0; (!result && i < 20); i++)
						{
							//Make sure the file is in Read/Write mode
							try 
							{
								FileStream fs = new FileStream(strFile,FileMode.Append,FileAccess.Write);
								fs.Close();
								result =true;						
							}
							catch 
							{
								Thread.Sleep(500);
							}
						}
					}
					try
					{
						if (File.Exists(strFile)) File.Delete(strFile);
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR deleting "+strFile+" : " + vbCrLf + ex.Message);
					}

					

					try
					{
						frm1.UpdateStatus("Updating " + strFile);
						fLastWrite = getFileDate(fi.FullName);
						// Copy rather than Move, so the backup folder can be used again.
						File.Copy(fi.FullName,strFile);
						regKeyUpdates.SetValue(di.Name+"/"+fi.Name,fLastWrite.ToString(culture.DateTimeFormat));
						try
						{
							File.SetCreationTime(strFile,fLastWrite);
							File.SetLastWriteTime(strFile,fLastWrite);
						}
						catch (Exception ex)
						{
							frm1.UpdateStatus("ERROR setting file dates for "+strFile+" : " + vbCrLf + ex.Message);
						}
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR updating "+strFile+" : " + vbCrLf + ex.Message);
					}
				}
			}
			{
				//Update WiRNSMon Files
				DirectoryInfo diNew = new DirectoryInfo(folder);
				foreach (FileInfo fi in diNew.GetFiles("*.*")) 
				{
					string strFile;
					if (fi.Name == "WiRNSMon.exe")
					{
						//The running monitor can't be overwritten, so the restored one is stored under a temporary name
						strFile = WiRNSPath + "\\WiRNSMon.ex~";
					}
					else
					{
						strFile = WiRNSPath+"\\" + fi.Name;
					}
					//Delete file to make room for new one
					if (fi.Name == "WiRNSMon.pdb") 
					{
						strFile = WiRNSPath+"\\WiRNSMon.pd~";
					}				
					try
					{
						if (File.Exists(strFile)) File.Delete(strFile);
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR deleting "+strFile+" : " + vbCrLf + ex.Message);
					}
					frm1.UpdateStatus("Restoring " + strFile);
					try
					{
						DateTime fLastWrite = getFileDate(fi.FullName);
						File.Copy(fi.FullName,strFile);
						regKeyUpdates.SetValue(fi.Name,fLastWrite.ToString(culture.DateTimeFormat));
						File.SetCreationTime(strFile,fLastWrite);
						File.SetLastWriteTime(strFile,fLastWrite);
					}
					catch (Exception ex)
					{
						frm1.UpdateStatus("ERROR Restoring "+strFile+" : " + vbCrLf + ex.Message);
					}
				}
				frm1.UpdateStatus("Starting WiRNS");
				// WiRNS starts here only if the stop went through the service or left the flag at
				// 0.
				StartService(null, EventArgs.Empty);
				frm1.UpdateStatus("RESTORE COMPLETE");
				frm1.Close();
			}
		}
		/// <summary>
		/// The host used in every web URL. A missing value yields a single space, but CheckReg
		/// fills it with this machine's first address at startup.
		/// </summary>
		private static string getwiRNSip()
		{
			return Convert.ToString(regKey.GetValue("wirnsip"," "));
		}
		/// <summary>
		/// Enables or disables every MenuList item together and sets Start to the opposite, so only
		/// one of Stop and Start is usable. Example: Running false disables Stop, Restart, both
		/// submenus and the web pages, and enables Start.
		/// </summary>
		private static void SetMenuState(bool Running)
		{
			for (int i=0;i<=MenuList.GetUpperBound(0);i++)
			{
				mobContextMenu.MenuItems[MenuList[i]].Enabled = Running;
			}
			if (Running)
			{
				mobContextMenu.MenuItems[1].Enabled = false;
			}
			else
			{
				mobContextMenu.MenuItems[1].Enabled = true;
			}
		}
		/// <summary>
		/// Service mode is tried only on NT-family Windows. It needs write access to the
		/// machine-wide PerfProc key; if that key cannot be opened or written, iDoService falls
		/// back to false.
		/// </summary>
		private static void CheckServiceAllowed()
		{
			iDoService = false;
			OperatingSystem os = System.Environment.OSVersion;
			PlatformID Plat = os.Platform;
			try
			{
				if (Plat == System.PlatformID.Win32NT)
				{
					iDoService = true;
					RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\PerfProc\\Performance",true);
					regKey.SetValue("Disable Performance Counters", 0);
				}
			}
			catch (Exception)
			{
				iDoService = false;
			}
		}
		//
		// Timer event - do a status every second
		//
		public static void mobTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
		{
			// Runs on the UI thread every second, refreshing the cached service status and
			// re-reading the running flag. An error is shown in a message box and may appear again
			// on later ticks while it persists.
			try
			{
				if (iDoService)
				{
					mobServiceController.Refresh();
				}
				CheckIsRunning();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message,"Error",MessageBoxButtons.OK,MessageBoxIcon.Error,MessageBoxDefaultButton.Button1);
			}
		}

		/// <summary>
		/// Replaces WiRNSPath with the StartupPath registry value when one exists. It is called
		/// from CheckReg after the configuration key has been created, which it relies on.
		/// </summary>
		public static void GetWiRNSPath()
		{
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration");
			if ((string)regKey.GetValue("StartupPath") != null)
			{
				WiRNSPath = (string)regKey.GetValue("StartupPath",aPath);
			}
		}
		/// <summary>
		/// Creates the WiRNS registry keys if they are absent. It writes a default for each setting
		/// only when the value is missing, so existing settings are kept; the ntpip comparison is
		/// the one exception.
		/// </summary>
		private static void CheckReg()
		{
			//
			// See if we need any registry or folder changes
			//
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS",true);

			if (regKey == null)
			{
				regKey = Registry.LocalMachine.CreateSubKey("Software\\WiRNS");
			}
			
			RegistryKey regKeyConfig = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration",true);
			if (regKeyConfig == null)
			{
				regKeyConfig = Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\configuration");
				regKeyConfig.SetValue("configured","false");
			}
			GetWiRNSPath();
			// This machine's first resolved address becomes the default WiRNS host.
			string IP = GetIP();
			if ((string)regKeyConfig.GetValue("wirnsip") == null)
			{
				regKeyConfig.SetValue("wirnsip",IP);
			}
			if ((string)regKeyConfig.GetValue("ntpip") == null)
			{
				regKeyConfig.SetValue("ntpip","ntp-production.replaytv.net");
			}
			// ntpip must differ from wirnsip; if the two match, ntpip is reset to its default
			// host.
			if (Convert.ToString(regKeyConfig.GetValue("ntpip","")) == Convert.ToString(regKeyConfig.GetValue("wirnsip","")))
			{
				regKeyConfig.SetValue("ntpip","ntp-production.replaytv.net");
			}
			if ((string)regKeyConfig.GetValue("doNTP") == null)
			{
				regKeyConfig.SetValue("doNTP","1");
			}
			if ((string)regKeyConfig.GetValue("doDNS") == null)
			{
				regKeyConfig.SetValue("doDNS","1");
			}
			if ((string)regKeyConfig.GetValue("SerialControl") == null)
			{
				regKeyConfig.SetValue("SerialControl","false");
			}
			if ((string)regKeyConfig.GetValue("GuideTimer") == null)
			{
				regKeyConfig.SetValue("GuideTimer","10:15");
			}
			if ((string)regKeyConfig.GetValue("DownloadTimer") == null)
			{
				regKeyConfig.SetValue("DownloadTimer","23:00");
			}
			if ((string)regKeyConfig.GetValue("DownloadPowerOff") == null)
			{
				regKeyConfig.SetValue("DownloadPowerOff","true");
			}
			if ((string)regKeyConfig.GetValue("DownloadAll") == null)
			{
				regKeyConfig.SetValue("DownloadAll","false");
			}
			if ((string)regKeyConfig.GetValue("ConfirmDelete") == null)
			{
				regKeyConfig.SetValue("ConfirmDelete","true");
			}
			if ((string)regKeyConfig.GetValue("ispport") == null)
			{
				regKeyConfig.SetValue("ispport","0");
			}
			if ((string)regKeyConfig.GetValue("DoLogin") == null)
			{
				regKeyConfig.SetValue("DoLogin","false");
			}
			if ((string)regKeyConfig.GetValue("allowRemoteSecurity") == null)
			{
				regKeyConfig.SetValue("allowRemoteSecurity","true");
			}
			if ((string)regKeyConfig.GetValue("backupDB") == null)
			{
				regKeyConfig.SetValue("backupDB","false");
			}
			if ((string)regKeyConfig.GetValue("NetConnect") == null)
			{
				regKeyConfig.SetValue("NetConnect","false");
			}
			if ((string)regKeyConfig.GetValue("NetConnectTime") == null)
			{
				regKeyConfig.SetValue("NetConnectTime","1|01:15");
			}
			if ((string)regKeyConfig.GetValue("awayMode") == null)
			{
				regKeyConfig.SetValue("awayMode","false");
			}
			if ((string)regKeyConfig.GetValue("upnpServer") == null)
			{
				regKeyConfig.SetValue("upnpServer","false");
			}
			if ((string)regKeyConfig.GetValue("serialNumber") == null)
			{
				// A zero-padded random seven-digit suffix follows a fixed prefix. Next's upper
				// bound is exclusive, so the suffix runs from 0000000 to 9999998.
				Random random = new Random();
				string SerialNumber = "RTV5516A5AA" + random.Next(0,9999999).ToString("0000000");
				regKeyConfig.SetValue("serialNumber",SerialNumber.ToUpper());
			}
			if ((string)regKeyConfig.GetValue("uuid") == null)
			{
				// Generated once and then kept, so the serial number and uuid stay the same across
				// runs.
				regKeyConfig.SetValue("uuid",System.Guid.NewGuid().ToString());
			}
			if ((string)regKeyConfig.GetValue("upnpHost") == null)
			{
				regKeyConfig.SetValue("upnpHost",System.Net.Dns.GetHostName());
			}
			if ((string)regKeyConfig.GetValue("fileViewer") == null)
			{
				regKeyConfig.SetValue("fileViewer","notepad.exe");
			}
			if ((string)regKeyConfig.GetValue("httpGet") == null)
			{
				regKeyConfig.SetValue("httpGet","");
			}
			RegistryKey regKeyPPV = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\ppv",true);
			if (regKeyPPV == null)
			{
				regKeyPPV = Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\ppv");
			}
			
			RegistryKey regKeyUpdates = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\updates",true);
			if (regKeyUpdates == null)
			{
				regKeyUpdates = Registry.LocalMachine.CreateSubKey("Software\\WiRNS\\updates");
			}
			// Seeding LastCheck with the current time means a DoUpdates within a minute of the
			// very first run does nothing.
			if ((string)regKeyUpdates.GetValue("LastCheck") == null)
			{
				regKeyUpdates.SetValue("LastCheck",DateTime.Now.ToString(culture.DateTimeFormat));
			}
			if ((string)regKeyUpdates.GetValue("CheckInterval") == null)
			{
				regKeyUpdates.SetValue("CheckInterval","0");
			}
			if ((string)regKeyUpdates.GetValue("TimeToCheck") == null)
			{
				regKeyUpdates.SetValue("TimeToCheck","02:00");
			}
			if ((string)regKeyUpdates.GetValue("DoBackup") == null)
			{
				regKeyUpdates.SetValue("DoBackup","true");
			}
			if ((string)regKeyUpdates.GetValue("SuppressStatus") == null)
			{
				regKeyUpdates.SetValue("SuppressStatus","false");
			}
		}
		/// <summary>
		/// Returns the first address the resolver lists for this host name, or an empty string if
		/// the list is empty; the loop returns on its first pass.
		/// </summary>
		private static string GetIP()
		{
			//Get the Ip address of this system
			string myIP = "";
			string hostName = Dns.GetHostName();
			IPHostEntry ipEnty = Dns.GetHostByName(hostName);
			IPAddress [] addr = ipEnty.AddressList;
			foreach (IPAddress ipAddress in addr)
			{
				myIP=ipAddress.ToString();
				return myIP;
			}
			return myIP;
		}
		/// <summary>
		/// First refreshes files.txt itself, moving a newer copy into the install folder, then
		/// reads it line by line. Blank and # lines are skipped, and "delete" lines queue existing
		/// local files in DeleteList. "option" lines are fetched only when the local file exists,
		/// and any other line is a path fetched when the server copy is newer. Returns true when
		/// something was staged or queued, and false after any error while reading the manifest.
		/// </summary>
		private static bool CheckForUpdates(Updates frm1, bool allComponents)
		{
			bool updateAvailable = false;
			if (!Directory.Exists(tempPath)) Directory.CreateDirectory(tempPath);
			// Loaded here for DoUpdates, which reads them after this method returns.
			DoBackup = Convert.ToBoolean(regKeyUpdates.GetValue("DoBackup","true"));
			MaxBackup = Convert.ToInt32(regKeyUpdates.GetValue("MaxBackup",0));
			// Check File Manifest first
			frm1.UpdateStatus("Checking File Manifest");
			string FileName = "files.txt";
			string FileRequested = FileName.Replace("/","\\");
			string fileStat = aPath + "\\" + FileName;
			//Get time stamp from file if it exists
			DateTime lastCheck;
			// With no local manifest, or on a full refresh, startDate is the baseline, so any
			// server copy modified later counts as new.
			if (!File.Exists(fileStat))
			{
				//Don't have file then run the startdate
				lastCheck = startDate;
			}
			else
			{
				if (allComponents)
				{
					lastCheck = startDate;
				}
				else
				{
					lastCheck = getFileDate(fileStat);
				}
			}
			updateAvailable = GetUpdatedFile(FileName,ref lastCheck,frm1);
			if (updateAvailable)
			{
				// A new manifest alone is not an update; the flag is recomputed from the entries
				// below.
				updateAvailable = false;
				frm1.UpdateStatus("New File Manifest found");
				frm1.Refresh();
				try
				{
					if (File.Exists(fileStat))
					{
						File.Delete(fileStat);
					}
					File.Move(tempPath + FileName,fileStat);
				}
				catch (Exception ex) 
				{
					frm1.UpdateStatus("ERROR Getting File Manifest: " + vbCrLf + ex.Message);
					frm1.Refresh();
				}
				// Stores the server time plus one minute, which GetUpdatedFile wrote back into
				// lastCheck.
				regKeyUpdates.SetValue(FileName,lastCheck.ToString(culture.DateTimeFormat));
			}
			if (File.Exists(fileStat))
			{
				StreamReader sReader = new StreamReader(fileStat);
				try
				{
					string result;
					int myControl = 0;
					result = sReader.ReadLine();
					// The first line is read before the loop test, so an empty manifest leaves
					// result null; Length then throws and the catch reports an abort.
					do
					{
						if (result.Length > 0 && !result.StartsWith("#"))
						{
							if (result.ToLower().IndexOf("delete") == 0)
							{
								//It stated a "Delete /xxx/xxx.xxx" file
								string LocalPath = aPath+"\\" + result.Substring(7).Replace("/","\\") ; //xxx/xxx.xxx
								if (File.Exists(LocalPath))
								{
									//Add to a list of files to be deleted after Connection to server is sucessful
									DeleteList.Add(LocalPath);
									frm1.UpdateStatus(LocalPath + " marked for DELETE");
									frm1.Refresh();
									myControl++;
									updateAvailable = true;
								}
							}
							else
							{
								if (result.ToLower().IndexOf("option") == 0)
								{
									//It stated an "Option /xxx/xxx.xxx" file
									string LocalPath = aPath+"\\" + result.Substring(7).Replace("/","\\") ; //xxx/xxx.xxx
									// An option entry is only kept up to date, never newly
									// installed: a missing local file turns the line into the skip
									// marker.
									if (File.Exists(LocalPath))
									{
										result = result.Substring(7);
									}
									else
									{
										result = "skip";
									}
								}
								if (result != "skip")
								{
									FileName = result;
									FileRequested = FileName.Replace("/","\\");
									fileStat = aPath + "\\" + FileRequested;
									frm1.UpdateStatus("Checking " + FileRequested);
									frm1.Refresh();
									//Get the last write time for the file to see if it has been updated.
									if (allComponents)
									{
										lastCheck = startDate;
									}
									else
									{
										// A missing file does not fail here; getFileDate returns
										// the library's early placeholder time, so a file that is
										// not installed yet gets fetched.
										lastCheck = getFileDate(fileStat);
									}
									
									if (GetUpdatedFile(FileName,ref lastCheck,frm1))
									{
										frm1.UpdateStatus("New Version of "+FileRequested+" received");
										frm1.Refresh();
										// The staged copy's creation time is set to the server
										// time plus one minute; DoUpdates later stamps installed
										// files with the staged file's write time.
										File.SetCreationTime(tempPath+FileRequested,lastCheck);
										updateAvailable = true;
									}
								}

							}
						}
						result = sReader.ReadLine();
					} while (result != null);
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR during Update.  ABORTING : " + vbCrLf + ex.Message);
					frm1.Refresh();
					updateAvailable = false;
				}
				sReader.Close();
			}
			return updateAvailable;
		}
		/// <summary>
		/// Fetches one manifest path relative to UpdateServerPath when the server's Last-Modified
		/// is later than lastCheck. The first request is closed without reading its body. When the
		/// file is newer, lastCheck becomes Last-Modified plus one minute, and a WebClient
		/// downloads the file into the matching place under tempPath, replacing any earlier staged
		/// copy. Returns true only when the download succeeded; any request error, including a 404
		/// response, returns false.
		/// </summary>
		private static bool GetUpdatedFile(string FileName,ref DateTime lastCheck,Updates frm1)
		{
			bool checkPass = false;
			Uri myUri = new Uri(UpdateServerPath + FileName);
			HttpWebRequest myWebRequest = (HttpWebRequest)WebRequest.Create(myUri);
			myWebRequest.Method = "GET";
			myWebRequest.UserAgent = "Mozilla/5.0 (X11; U; Linux i786; en-US; rv:1.5) Gecko/20040130 Firebox/0.8";
			myWebRequest.Accept = "text/html";
			myWebRequest.KeepAlive = false;
			myWebRequest.Headers.Add("Cache-Control","no-cache");

			
			HttpWebResponse myWebResponse;
			try
			{
				myWebResponse = (HttpWebResponse)myWebRequest.GetResponse();
				if (DateTime.Compare(lastCheck,myWebResponse.LastModified)<0) 
				{
					// Example: a Last-Modified of 12:00 passes a baseline of 11:59 and hands 12:01
					// back to the caller.
					lastCheck=myWebResponse.LastModified.AddMinutes(1);
					checkPass = true;
				}
				myWebResponse.Close();
			}
			catch
			{
				checkPass=false;
			}

			if (checkPass)
			{
				try
				{
					WebClient myWebClient = new WebClient();
					myWebClient.BaseAddress = UpdateServerPath;
					// Only the first folder segment is created under tempPath, matching the
					// one-level layout that DoUpdates walks.
					if (FileName.IndexOf("/") > 0)
					{
						string newPath = tempPath +FileName.Substring(0,FileName.IndexOf("/"));
						if (!Directory.Exists(newPath))
						{
							Directory.CreateDirectory(newPath);
						}
					}
					string FileRequested = tempPath+FileName.Replace("/","\\");
					if (File.Exists(FileRequested))
					{
						File.Delete(FileRequested);
					}
					frm1.UpdateStatus("Downloading: "+FileName);
					frm1.Refresh();
					// The relative name resolves against BaseAddress, which gives the same URL as
					// the header check when UpdateServerPath ends with a slash.
					myWebClient.DownloadFile(FileName,FileRequested);
				}
				catch (Exception ex)
				{
					frm1.UpdateStatus("ERROR Downloading: " + FileName + " : "+ vbCrLf + ex.Message);
					frm1.Refresh();
					checkPass = false;
				}
			}
			return checkPass;
		}
		/// <summary>
		/// Reads the lowercased command registered for the HTTP open verb. When the command ends
		/// with something other than exe, such as arguments, it is cut after the last ".exe".
		/// Example: a quoted browser.exe path followed by a %1 argument becomes the text up to
		/// ".exe", keeping the opening quote. Any failure gives an empty string. Unlike the rest of
		/// the class, this is an instance method.
		/// </summary>
		private string getDefaultBrowser() 
		{
			string p_path = string.Empty;
			try
			{
				RegistryKey browserKey = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);
				p_path = Convert.ToString(browserKey.GetValue(null)).ToLower();
				if(!p_path.EndsWith("exe"))
				{
					p_path = p_path.Substring(0, p_path.LastIndexOf(".exe") + 4);
				}
				browserKey.Close();
			}
			catch
			{
				p_path = "";
			}
			return p_path;
		}
		
		/// <summary>
		/// Parses a date stored in the updates key. It tries the fixed en-US format first, then the
		/// current culture twice, and falls back to startDate. A missing value is parsed from the
		/// built-in default string.
		/// </summary>
		private static DateTime getRegistryDate(string regValue)
		{
			DateTime workingDate = DateTime.Now;
			string regResult = (string)regKeyUpdates.GetValue(regValue,"2005-07-10 23:59:59");
			try
			{
				workingDate = Convert.ToDateTime(regResult,culture.DateTimeFormat);
			}
			catch
			{
				try
				{
					workingDate = Convert.ToDateTime(regResult);
				}
				catch
				{
					try
					{
						workingDate = DateTime.Parse(regResult);
					}
					catch
					{
						workingDate = startDate;
					}
				}
			}
			return workingDate;
		}
		/// <summary>
		/// Returns a file's last write time, or startDate if reading it throws, for example on an
		/// invalid path. A missing file does not throw; the library returns its early placeholder
		/// time instead.
		/// </summary>
		private static DateTime getFileDate(string file)
		{
			DateTime workingDate = startDate;
			try
			{
				workingDate = File.GetLastWriteTime(file);
			}
			catch{}
			return workingDate;
		}
	}
}
