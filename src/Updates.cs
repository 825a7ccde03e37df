/*
 * Shows a resizable window with a growing list of status lines and a Close button. Code outside
 * this class appends the lines through UpdateStatus and turns the button on or off through
 * EnableClose. The list cannot be selected and stretches with the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WiRNS
{
	public class Updates : Form
	{
		private ListBox status;
		private Button close;

		public Updates()
		{
			this.status = new System.Windows.Forms.ListBox();
			this.close = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// status
			// 
			this.status.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.status.HorizontalScrollbar = true;
			// Without this, the list would snap its height to whole rows and drift off its bottom
			// anchor.
			this.status.IntegralHeight = false;
			this.status.Location = new System.Drawing.Point(8, 8);
			this.status.Name = "status";
			this.status.SelectionMode = System.Windows.Forms.SelectionMode.None;
			this.status.Size = new System.Drawing.Size(476, 300);
			// 
			// close
			// 
			this.close.Anchor = AnchorStyles.Bottom;
			this.close.Location = new System.Drawing.Point(208, 318);
			this.close.Name = "close";
			this.close.Size = new System.Drawing.Size(75, 23);
			this.close.Text = "Close";
			this.close.Click += new System.EventHandler(this.CloseClick);
			// 
			// Updates
			// 
			this.ClientSize = new System.Drawing.Size(492, 350);
			this.Controls.Add(this.status);
			this.Controls.Add(this.close);
			this.Name = "Updates";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "WiRNS Updates";
			this.ResumeLayout(false);
		}

		public void UpdateStatus(string text)
		{
			status.Items.Add(text);
			// Scrolls the newest line into view; after the first line Count is 1 and TopIndex is
			// 0.
			status.TopIndex = status.Items.Count - 1;
		}

		public void EnableClose(bool enable)
		{
			close.Enabled = enable;
		}

		private void CloseClick(object sender, EventArgs e)
		{
			Close();
		}
	}
}
