/*
 * Form that hosts a LicenseKeyRegisterer docked to fill a bordered panel, passing itself so the
 * control's buttons can dispose it.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Galvotro;

namespace GalvotroControls
{
	public class LicenseKeyUserControlHost : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel panel1;
		private LicenseKeyRegisterer	m_KeyRegisterer;
        //----------------------------------------

		public LicenseKeyUserControlHost(Connect inConnect)
		{
			InitializeComponent(inConnect);
		}

        //----------------------------------------

		private void InitializeComponent(Connect inConnect)
		{
			this.panel1 = new System.Windows.Forms.Panel();
			this.m_KeyRegisterer = new LicenseKeyRegisterer(inConnect, this);
			this.m_KeyRegisterer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Size = new System.Drawing.Size(636, 156);
			this.panel1.Location = new System.Drawing.Point(5, 5);
			this.panel1.Controls.Add(m_KeyRegisterer);
		
			this.Size = new System.Drawing.Size(676, 216);
			Text = "Register License";
            this.Controls.Add(this.panel1);
		}
	}
}
