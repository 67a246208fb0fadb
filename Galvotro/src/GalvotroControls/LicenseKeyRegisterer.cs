/*
 * Registration panel that joins four key boxes into one code, hands it with the email to the
 * license store, and closes its host form afterwards.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Galvotro;

namespace GalvotroControls
{
	public class LicenseKeyRegisterer : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button RegisterButton;
		private System.Windows.Forms.Button CancelButton;
		private System.Windows.Forms.Label label2;
		private Connect _parentConnect;
		private System.Windows.Forms.TextBox emailTextBox;
		private System.Windows.Forms.TextBox key1TextBox;
		private System.Windows.Forms.TextBox key2TextBox;
		private System.Windows.Forms.TextBox key3TextBox;
		private System.Windows.Forms.TextBox key4TextBox;
		private LicenseKeyUserControlHost m_ContainingHost = null;
		private System.ComponentModel.Container components = null;

		//
		// constructor
		//
		public LicenseKeyRegisterer(Connect inConnect,  LicenseKeyUserControlHost ContainingHost)
		{
			// The host is kept so either button can dispose the whole dialog, not just this
			// control.
			m_ContainingHost = ContainingHost;

			_parentConnect = inConnect;

			InitializeComponent();
		}

		//
		// dispose
		//
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
            this.label1 = new System.Windows.Forms.Label();
            this.key1TextBox = new System.Windows.Forms.TextBox();
            this.RegisterButton = new System.Windows.Forms.Button();
            this.CancelButton = new System.Windows.Forms.Button();
            this.emailTextBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.key2TextBox = new System.Windows.Forms.TextBox();
            this.key3TextBox = new System.Windows.Forms.TextBox();
            this.key4TextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(24, 48);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(104, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "License Key:";
            // 
            // key1TextBox
            // 
            this.key1TextBox.Location = new System.Drawing.Point(136, 48);
            this.key1TextBox.MaxLength = 4;
            this.key1TextBox.Name = "key1TextBox";
            this.key1TextBox.Size = new System.Drawing.Size(72, 20);
            this.key1TextBox.TabIndex = 1;
            this.key1TextBox.Text = "";
            // 
            // RegisterButton
            // 
            this.RegisterButton.Location = new System.Drawing.Point(336, 80);
            this.RegisterButton.Name = "RegisterButton";
            this.RegisterButton.TabIndex = 5;
            this.RegisterButton.Text = "Register";
            this.RegisterButton.Click += new System.EventHandler(this.RegisterButton_Click);
            // 
            // CancelButton
            // 
            this.CancelButton.Location = new System.Drawing.Point(424, 80);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.TabIndex = 6;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // emailTextBox
            // 
            this.emailTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.emailTextBox.Location = new System.Drawing.Point(136, 16);
            this.emailTextBox.Name = "emailTextBox";
            this.emailTextBox.Size = new System.Drawing.Size(352, 20);
            this.emailTextBox.TabIndex = 0;
            this.emailTextBox.Text = "";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(24, 16);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(104, 23);
            this.label2.TabIndex = 5;
            this.label2.Text = "Email:";
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // key2TextBox
            // 
            this.key2TextBox.Location = new System.Drawing.Point(224, 48);
            this.key2TextBox.MaxLength = 4;
            this.key2TextBox.Name = "key2TextBox";
            this.key2TextBox.Size = new System.Drawing.Size(72, 20);
            this.key2TextBox.TabIndex = 2;
            this.key2TextBox.Text = "";
            // 
            // key3TextBox
            // 
            this.key3TextBox.Location = new System.Drawing.Point(320, 48);
            this.key3TextBox.MaxLength = 4;
            this.key3TextBox.Name = "key3TextBox";
            this.key3TextBox.Size = new System.Drawing.Size(72, 20);
            this.key3TextBox.TabIndex = 3;
            this.key3TextBox.Text = "";
            // 
            // key4TextBox
            // 
            this.key4TextBox.Location = new System.Drawing.Point(416, 48);
            this.key4TextBox.MaxLength = 4;
            this.key4TextBox.Name = "key4TextBox";
            this.key4TextBox.Size = new System.Drawing.Size(72, 20);
            this.key4TextBox.TabIndex = 4;
            this.key4TextBox.Text = "";
            // 
            // LicenseKeyRegisterer
            // 
            this.Controls.Add(this.key4TextBox);
            this.Controls.Add(this.key3TextBox);
            this.Controls.Add(this.key2TextBox);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.emailTextBox);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.RegisterButton);
            this.Controls.Add(this.key1TextBox);
            this.Controls.Add(this.label1);
            this.Name = "LicenseKeyRegisterer";
            this.Size = new System.Drawing.Size(528, 120);
            this.ResumeLayout(false);

        }
		#endregion

		private void RegisterButton_Click(object sender, System.EventArgs e)
		{
			// Four boxes of at most four characters give a key of up to 16 characters, the length
			// checkHash compares against; short or empty boxes give a shorter key that saveLicense
			// rejects.
			string key = key1TextBox.Text + key2TextBox.Text + key3TextBox.Text + key4TextBox.Text;

			if (_parentConnect.LicenseReg.saveLicense(emailTextBox.Text, key) == false)
			{
				MessageBox.Show("Sorry, that key is invalid.", "License Failure");
			}
			else
			{
				ExplorerEventHandler.ToolbarRegistrationUpdate();
			}

			// The dialog closes after a single attempt, whether or not the key was accepted.
			this.m_ContainingHost.Dispose();
		}

        private void CancelButton_Click(object sender, System.EventArgs e)
		{
			this.m_ContainingHost.Dispose();
		}

		private void label2_Click(object sender, System.EventArgs e)
		{
		
		}
	}
}
