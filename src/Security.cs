/*
 * Shows a fixed-size dialog with two check boxes whose states come from the WiRNS configuration
 * key in the local machine registry and go back there as strings. The key is opened writable when
 * the form is built, so the constructor can read both settings once the controls exist. OK writes
 * both settings and closes the form. Cancel, the Escape key and the close box write nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WiRNS
{
	public class Security : Form
	{
		// Left open, as the monitor's own keys are: on Mono, closing a writable key cuts off the
		// monitor's other handles on the same key.
		private RegistryKey regKey = Registry.LocalMachine.OpenSubKey("Software\\WiRNS\\configuration", true);
		private CheckBox doLogin;
		private CheckBox allowRemoteSecurity;
		private Button ok;
		private Button cancel;

		/// <summary>
		/// Lays out the controls inside SuspendLayout and ResumeLayout, then loads both settings
		/// from the key.
		/// </summary>
		public Security()
		{
			this.doLogin = new System.Windows.Forms.CheckBox();
			this.allowRemoteSecurity = new System.Windows.Forms.CheckBox();
			this.ok = new System.Windows.Forms.Button();
			this.cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// doLogin
			// 
			this.doLogin.Location = new System.Drawing.Point(12, 12);
			this.doLogin.Name = "doLogin";
			this.doLogin.Size = new System.Drawing.Size(260, 20);
			this.doLogin.Text = "Require a login";
			// 
			// allowRemoteSecurity
			// 
			this.allowRemoteSecurity.Location = new System.Drawing.Point(12, 38);
			this.allowRemoteSecurity.Name = "allowRemoteSecurity";
			this.allowRemoteSecurity.Size = new System.Drawing.Size(260, 20);
			this.allowRemoteSecurity.Text = "Allow remote security changes";
			// 
			// ok
			// 
			this.ok.Location = new System.Drawing.Point(60, 70);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.Text = "OK";
			this.ok.Click += new System.EventHandler(this.OkClick);
			// 
			// cancel
			// 
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(150, 70);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.Text = "Cancel";
			this.cancel.Click += new System.EventHandler(this.CancelClick);
			// 
			// Security
			// 
			this.AcceptButton = this.ok;
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(284, 105);
			this.Controls.Add(this.doLogin);
			this.Controls.Add(this.allowRemoteSecurity);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "Security";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WiRNS Security";
			this.ResumeLayout(false);

			// A missing DoLogin leaves the box unchecked, while a missing allowRemoteSecurity
			// checks it. Convert.ToBoolean accepts "true" or "false" in any case and throws
			// FormatException on any other text. The value names keep their differing case, and
			// OkClick writes back under the same names.
			doLogin.Checked = Convert.ToBoolean(regKey.GetValue("DoLogin", "false"));
			allowRemoteSecurity.Checked = Convert.ToBoolean(regKey.GetValue("allowRemoteSecurity", "true"));
		}

		private void OkClick(object sender, EventArgs e)
		{
			// bool.ToString gives "True" or "False". Lowering it stores "true" or "false", the
			// form the defaults above use and the tray tests expect.
			regKey.SetValue("DoLogin", doLogin.Checked.ToString().ToLower());
			regKey.SetValue("allowRemoteSecurity", allowRemoteSecurity.Checked.ToString().ToLower());
			Close();
		}

		private void CancelClick(object sender, EventArgs e)
		{
			Close();
		}
	}
}
