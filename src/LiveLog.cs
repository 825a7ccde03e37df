/*
 * A log viewer window that shows several log files, one per read-only rich text box on its own
 * tab. Boxes reload when the Refresh button is clicked or when a file watcher sees a .log file in
 * modMain.aPath change size. A box's Name picks its file: "wirns" reads wirns.log, and any other
 * name X reads wirns.X.log. Each load copies the log to a .wtmp file, loads that copy as plain
 * text, deletes it and scrolls to the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace WiRNS
{
	public class LiveLog : Form
	{
	
		[DllImport("user32.dll", CharSet=CharSet.Auto)]
		private static extern int SendMessage(IntPtr hWnd, int wMsg, IntPtr wParam, IntPtr lParam);
	
		//WM_VSCROLL is the windows message for scrolling
		private const int WM_VSCROLL        = 277;
	
		//SB_BOTTOM is the windows message for scrolling to the end of the textbox
		private const int SB_BOTTOM          = 7;
		private const int SB_LINEDOWN 		 = 1;
		private const int SB_LINEUP 		 = 0;

		/// <summary>
		/// Stays null if the constructor's setup threw, which is why Dispose checks it.
		/// </summary>
		private FileSystemWatcher watcher;
		private Button refresh;
		private RichTextBox jit;
		private RichTextBox debug;
		private RichTextBox sql;
		private TabPage tabPage4;
		private TabPage tabPage3;
		private RichTextBox wirns;
		private TabPage tabPage2;
		private TabPage tabPage1;
		private TabControl tabControl1;

		public LiveLog()
		{
			InitializeComponent();

			Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("WiRNSController.Running.ico"));

			// Any error here, such as a bad folder path, is swallowed and the form runs without
			// live updates.
			try
			{
				// Watch for changes in the size of the log files.
				watcher = new FileSystemWatcher(modMain.aPath, "*.log");
				// Only size changes raise Changed, so appends to a log trigger a reload.
				watcher.NotifyFilter = NotifyFilters.Size;
				watcher.Changed     += new FileSystemEventHandler(OnChanged);
				watcher.EnableRaisingEvents = true;
			}
			catch {}
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing && watcher != null)
				watcher.Dispose();
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.refresh = new System.Windows.Forms.Button();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage1 = new System.Windows.Forms.TabPage();
			this.wirns = new System.Windows.Forms.RichTextBox();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.debug = new System.Windows.Forms.RichTextBox();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.jit = new System.Windows.Forms.RichTextBox();
			this.tabPage4 = new System.Windows.Forms.TabPage();
			this.sql = new System.Windows.Forms.RichTextBox();
			this.tabControl1.SuspendLayout();
			this.tabPage1.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.tabPage4.SuspendLayout();
			this.SuspendLayout();
			// 
			// refresh
			// 
			this.refresh.Location = new System.Drawing.Point(258, 307);
			this.refresh.Name = "refresh";
			this.refresh.Size = new System.Drawing.Size(75, 21);
			this.refresh.TabIndex = 4;
			this.refresh.Text = "Refresh";
			this.refresh.Click += new System.EventHandler(this.RefreshClick);
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.Add(this.tabPage1);
			this.tabControl1.Controls.Add(this.tabPage2);
			this.tabControl1.Controls.Add(this.tabPage3);
			this.tabControl1.Controls.Add(this.tabPage4);
			this.tabControl1.HotTrack = true;
			this.tabControl1.Location = new System.Drawing.Point(12, 6);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(482, 98);
			this.tabControl1.TabIndex = 5;
			// 
			// tabPage1
			// 
			this.tabPage1.AutoScroll = true;
			this.tabPage1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.tabPage1.Controls.Add(this.wirns);
			this.tabPage1.Location = new System.Drawing.Point(4, 22);
			this.tabPage1.Name = "tabPage1";
			this.tabPage1.Size = new System.Drawing.Size(474, 72);
			this.tabPage1.TabIndex = 0;
			this.tabPage1.Text = "WiRNS Log";
			// 
			// wirns
			// 
			this.wirns.BackColor = System.Drawing.SystemColors.Window;
			this.wirns.Location = new System.Drawing.Point(1, 3);
			this.wirns.Name = "wirns";
			this.wirns.ReadOnly = true;
			this.wirns.Size = new System.Drawing.Size(468, 56);
			this.wirns.TabIndex = 7;
			this.wirns.Text = "";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.Add(this.debug);
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(474, 72);
			this.tabPage2.TabIndex = 1;
			this.tabPage2.Text = "WiRNS.debug.log";
			// 
			// debug
			// 
			this.debug.BackColor = System.Drawing.SystemColors.Window;
			this.debug.Location = new System.Drawing.Point(3, 3);
			this.debug.Name = "debug";
			this.debug.ReadOnly = true;
			this.debug.Size = new System.Drawing.Size(468, 67);
			this.debug.TabIndex = 8;
			this.debug.Text = "";
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.Add(this.jit);
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(474, 72);
			this.tabPage3.TabIndex = 2;
			this.tabPage3.Text = "JIT Log";
			// 
			// jit
			// 
			this.jit.BackColor = System.Drawing.SystemColors.Window;
			this.jit.Location = new System.Drawing.Point(3, 3);
			this.jit.Name = "jit";
			this.jit.ReadOnly = true;
			this.jit.Size = new System.Drawing.Size(468, 67);
			this.jit.TabIndex = 8;
			this.jit.Text = "";
			// 
			// tabPage4
			// 
			this.tabPage4.AutoScroll = true;
			this.tabPage4.Controls.Add(this.sql);
			this.tabPage4.Location = new System.Drawing.Point(4, 22);
			this.tabPage4.Name = "tabPage4";
			this.tabPage4.Size = new System.Drawing.Size(474, 72);
			this.tabPage4.TabIndex = 3;
			this.tabPage4.Text = "SQL Log";
			// 
			// sql
			// 
			this.sql.BackColor = System.Drawing.SystemColors.Window;
			this.sql.Location = new System.Drawing.Point(0, 0);
			this.sql.Name = "sql";
			this.sql.ReadOnly = true;
			this.sql.Size = new System.Drawing.Size(468, 40);
			this.sql.TabIndex = 6;
			this.sql.Text = "";
			// 
			// LiveLog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.CausesValidation = false;
			this.ClientSize = new System.Drawing.Size(602, 486);
			this.Controls.Add(this.tabControl1);
			this.Controls.Add(this.refresh);
			this.Name = "LiveLog";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WiRNS Log Viewer";
			this.Resize += new System.EventHandler(this.LiveLogResize);
			this.tabControl1.ResumeLayout(false);
			this.tabPage1.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.tabPage4.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void RefreshClick(object sender, EventArgs e)
		{
			RefreshDisplay();
		}

		/// <summary>
		/// Reloads every box on every tab, whichever file changed.
		/// </summary>
		public void RefreshDisplay()
		{
			foreach (Control c in tabControl1.Controls)
			{
				foreach (Control c2 in c.Controls)
				{
					if (c2 is RichTextBox)
						ProcessLogFile((RichTextBox)c2);
				}
			}
		}

		private void ProcessLogFile(RichTextBox log)
		{
			log.Hide();
			log.ResetText();

			// Example: box "debug" gives aPath\wirns.debug.log, copied to wirns.debug.log.wtmp.
			string fileName = log.Name;
			if (fileName != "wirns")
				fileName = "wirns." + fileName;

			string filePath = modMain.aPath + "\\" + fileName + ".log";
			string tempFileName = filePath + ".wtmp";

			try
			{
				// A leftover copy is removed first because File.Copy without overwrite fails when
				// the target exists.
				if (File.Exists(tempFileName))
				{
					File.Delete(tempFileName);
				}

				if (File.Exists(filePath))
				{
					File.Copy(filePath, tempFileName);
				}

				if (File.Exists(tempFileName))
				{
					log.LoadFile(tempFileName, RichTextBoxStreamType.PlainText);
				}
			}
			catch(Exception)
			{
				// The box was already cleared, so on failure it shows only this retry message.
				log.AppendText(Environment.NewLine + "Unable to view " + fileName + " at this time.  Please try again in a few seconds.");
			}

			// Runs outside the try so the copy is removed even after a load error.
			if (File.Exists(tempFileName))
			{
				File.Delete(tempFileName);
			}

			log.Show();
			log.BringToFront();
			log.Refresh();
			ScrollToBottom(log);
		}

		private void LiveLogResize(object sender, EventArgs e)
		{
			AllResize();
		}

		public void AllResize()
		{
			// This centres the button and keeps it 60 px above the bottom edge.
			refresh.Location = new Point((Width - refresh.Width) / 2, Height - 60);

			// Example: a 600 by 500 window puts the button at y 440, the tabs at 575 by 425 and
			// each box at 555 by 385.
			tabControl1.Width = Width - 25;
			tabControl1.Height = refresh.Location.Y - 15;
			
			foreach (Control c in tabControl1.Controls)
			{
				foreach (Control c2 in c.Controls)
				{
					if (c2 is RichTextBox)
					{
						c2.Width = tabControl1.Width - 20;
						c2.Height = tabControl1.Height - 40;
						ScrollReset(c2);
					}
				}
			}
		}

		// Define the event handlers. 
		private void OnChanged(Object source, FileSystemEventArgs e)
		{
			watcher.EnableRaisingEvents = false;
			// Events stay off during this five-second wait on the watcher's thread, so further
			// writes raise no extra reloads.
			Thread.Sleep(5000);
			// A window closed during the wait has no boxes left to reload.
			if (IsDisposed)
				return;
			// Drops the four-character ".log" suffix, so "wirns.sql.log" becomes "wirns.sql" and
			// is matched to the "sql" box.
			string fileName = e.Name.Substring(0, e.Name.Length - 4);

			// The watcher raises this on a thread of its own: the boxes are reloaded on the window's thread.
			Invoke((MethodInvoker)delegate
			{
				foreach (Control c in tabControl1.Controls)
				{
					foreach (Control c2 in c.Controls)
					{
						if (c2 is RichTextBox)
						{
							string logName = c2.Name;
							if (logName != "wirns")
								logName = "wirns." + logName;

							if (string.Equals(logName, fileName, StringComparison.OrdinalIgnoreCase))
								ProcessLogFile((RichTextBox)c2);

							// Runs on every box, not just the reloaded one.
							ScrollReset(c2);
						}
					}
				}
			});
			watcher.EnableRaisingEvents = true;
		}
		
		/// <summary>
		/// scroll the txtbox to the bottom
		/// </summary>
		private void ScrollToBottom(System.Windows.Forms.Control controlToScroll)
		{
	
			//uses windows messaging to scroll the control by sending it messages
			SendMessage(controlToScroll.Handle, WM_VSCROLL, (System.IntPtr) SB_BOTTOM, (System.IntPtr) 0);
		}

		/// <summary>
		/// One line up then one line down leaves the position unchanged, except at the very top,
		/// where it ends one line lower.
		/// </summary>
		private void ScrollReset(Control controlToScroll)
		{
			SendMessage(controlToScroll.Handle, WM_VSCROLL, (System.IntPtr) SB_LINEUP, (System.IntPtr) 0);
            SendMessage(controlToScroll.Handle, WM_VSCROLL, (System.IntPtr) SB_LINEDOWN, (System.IntPtr) 0);
		}
	}
}
