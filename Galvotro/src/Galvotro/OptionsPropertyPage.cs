/*
 * Outlook options tab with three checkboxes for logging and message flagging. The constructor
 * loads the current global settings into the boxes. Their CheckedChanged handlers copy each box
 * into a private field and mark the page dirty. Apply then writes only the settings that changed
 * back to Connect's globals and config store.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Galvotro;

namespace Galvotro
{
    public class OptionsPropertyPage : System.Windows.Forms.UserControl, Microsoft.Office.Interop.Outlook.PropertyPage
    {
		private bool		isDirty			= false;
		/// <summary>
		/// These stay false until a checkbox actually changes, which matches an unchecked box, so
		/// Apply compares correctly even for settings the user never touched.
		/// </summary>
		private bool		isLogfileEnabled;
		private bool		isImportanceEnabled;
		private bool		isUnreadEnabled;

		private System.Windows.Forms.CheckBox logfileCheckbox;
		private System.Windows.Forms.GroupBox flagGroup;
		private System.Windows.Forms.CheckBox importanceCheckbox;
		private System.Windows.Forms.CheckBox unreadCheckbox;

		private Microsoft.Office.Interop.Outlook.PropertyPageSite ppSite;

		/// <summary>
		/// -518 is the standard OLE caption dispatch id, through which the host reads the tab
		/// title.
		/// </summary>
		[System.Runtime.InteropServices.DispId(-518)]
		public string Caption
		{
			get { return "Galvotro"; }
		}

        public OptionsPropertyPage()
		{
			this.Load += new System.EventHandler(this.GalvotroPropPage_Load);

			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Setting Checked here fires CheckedChanged for each box that becomes true, filling
			// the fields; ppSite is still null, so no status change is sent.
			InitializeValues();

			// initialize this state in order to prevent the prop page from appearing
			// greyed out until some user event causes it to get marked as dirty.
			isDirty = false;
        }

		private void InitializeValues()
		{
			logfileCheckbox.Checked		= Connect.gbLogEnabled;
			unreadCheckbox.Checked		= Connect.gbTrackItemUnread;
			importanceCheckbox.Checked	= Connect.gbTrackItemImportance;
		}

		public void GetPageInfo(ref string HelpFile, ref int HelpContext)
		{
			// nothing to see here
		}

		public bool Dirty
		{
			get { return isDirty; }
			// Only marking the page dirty is reported to the site; clearing it is silent.
			set {
				isDirty = value;
				if (value && (ppSite != null))
					ppSite.OnStatusChange();
			}
		}

		public void Apply()
		{
			// Both boundary lines get logged: the disabled line before logging is switched off,
			// the enabled line after it is switched on.
			if (Connect.gbLogEnabled && (isLogfileEnabled == false))
			{
				Connect.logMessage("-------------Logfile Disabled-------------");
				Connect.gbLogEnabled = false;
				Connect.db.SetConfigInfo("LogEnabled", "n");
			}
			else if (isLogfileEnabled && (Connect.gbLogEnabled == false))
			{
				Connect.gbLogEnabled = true;
				Connect.logMessage("-------------Logfile Enabled--------------");
				Connect.db.SetConfigInfo("LogEnabled", "y");
			}

			if (Connect.gbTrackItemImportance != isImportanceEnabled)
			{
				Connect.gbTrackItemImportance = isImportanceEnabled;
				Connect.db.SetConfigInfo("TrackImportance", (isImportanceEnabled) ? "y" : "n");
			}

			if (Connect.gbTrackItemUnread != isUnreadEnabled)
			{
				Connect.gbTrackItemUnread = isUnreadEnabled;
				Connect.db.SetConfigInfo("TrackUnread", (isUnreadEnabled) ? "y" : "n");
			}
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.logfileCheckbox = new System.Windows.Forms.CheckBox();
			this.flagGroup = new System.Windows.Forms.GroupBox();
			this.unreadCheckbox = new System.Windows.Forms.CheckBox();
			this.importanceCheckbox = new System.Windows.Forms.CheckBox();
			this.flagGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// logfileCheckbox
			// 
			this.logfileCheckbox.Location = new System.Drawing.Point(16, 24);
			this.logfileCheckbox.Name = "logfileCheckbox";
			this.logfileCheckbox.Size = new System.Drawing.Size(112, 24);
			this.logfileCheckbox.TabIndex = 2;
			this.logfileCheckbox.Text = "Log File Enabled";
			this.logfileCheckbox.CheckedChanged += new System.EventHandler(this.logfileCheckbox_CheckedChanged);
			// 
			// flagGroup
			// 
			this.flagGroup.Controls.Add(this.unreadCheckbox);
			this.flagGroup.Controls.Add(this.importanceCheckbox);
			this.flagGroup.Location = new System.Drawing.Point(16, 64);
			this.flagGroup.Name = "flagGroup";
			this.flagGroup.Size = new System.Drawing.Size(224, 64);
			this.flagGroup.TabIndex = 3;
			this.flagGroup.TabStop = false;
			this.flagGroup.Text = "Message Flagging";
			// 
			// unreadCheckbox
			// 
			this.unreadCheckbox.Location = new System.Drawing.Point(16, 40);
			this.unreadCheckbox.Name = "unreadCheckbox";
			this.unreadCheckbox.Size = new System.Drawing.Size(144, 16);
			this.unreadCheckbox.TabIndex = 1;
			this.unreadCheckbox.Text = "Flag with UnRead";
			this.unreadCheckbox.CheckedChanged += new System.EventHandler(this.unreadCheckbox_CheckedChanged);
			// 
			// importanceCheckbox
			// 
			this.importanceCheckbox.Location = new System.Drawing.Point(16, 16);
			this.importanceCheckbox.Name = "importanceCheckbox";
			this.importanceCheckbox.Size = new System.Drawing.Size(144, 16);
			this.importanceCheckbox.TabIndex = 0;
			this.importanceCheckbox.Text = "Flag with Importance";
			this.importanceCheckbox.CheckedChanged += new System.EventHandler(this.importanceCheckbox_CheckedChanged);
			// 
			// OptionsPropertyPage
			// 
			this.Controls.Add(this.flagGroup);
			this.Controls.Add(this.logfileCheckbox);
			this.Name = "OptionsPropertyPage";
			this.Size = new System.Drawing.Size(360, 280);
			this.flagGroup.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		private void GalvotroPropPage_Load(object sender, System.EventArgs e)
		{
			// Until Load runs, ppSite is null and Dirty notifications are dropped.
			ppSite = Connect.FindPropertyPageSite(this);
		}

		private void logfileCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			isLogfileEnabled = logfileCheckbox.Checked;
			this.Dirty = true;
		}

		private void importanceCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			isImportanceEnabled = importanceCheckbox.Checked;
			this.Dirty = true;
		}

		private void unreadCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			isUnreadEnabled = unreadCheckbox.Checked;
			this.Dirty = true;
		}
    }
}
