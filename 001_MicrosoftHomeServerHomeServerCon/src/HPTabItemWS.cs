/*
 * Shows whether Webshare email is configured, judging by the type key in the email section of an
 * ini file. It also offers a link whose text switches between configure and modify. The ini file
 * is created and first read in the Load handler, and ConfigChanged rereads it, moving the work to
 * the UI thread with a blocking Invoke when needed. Clicking the link opens the Webshare settings
 * page through the console services. When none are attached, it shows the email wizard as a modal
 * dialog instead.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using System.Security.Permissions;
using HPConfiguration;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
	public class HPTabItemWS: HPTabItem, IConfigChangeListener
	{
		private System.Windows.Forms.LinkLabel configureWebshare;
        public Label lblWebshareTitle;
		private System.Windows.Forms.Label lblTitle;
		private IniFile iniFile;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public HPTabItemWS()
		{
			InitializeComponent();
		}

		private void InitializeMembers()
		{
			iniFile		= new IniFile(this);
			// ConfigChanged ignores its argument, so null is passed. The first read then goes
			// through the same thread check as later change events.
			ConfigChanged(null);
		}
		
		private void loadWebshareInfo()
		{
			iniFile.WorkingSection = "email";
			iniFile.Load();
			string emailType = iniFile.GetString("type");
            // Both a missing type and the value "none" count as not configured.
            if (!string.IsNullOrEmpty(emailType) && emailType!="none")
            {
                lblWebshareTitle.Text = Properties.Resources.Configured;
                configureWebshare.Text = Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.ModifyWebshare;
            }
            else
            {
                lblWebshareTitle.Text = Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.NotConfigured;
                configureWebshare.Text = Properties.Resources.ConfigureWebshare;
            }
		}

		private void configureWebshare_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			if (this.ConsoleServices != null)
			{
				this.ConsoleServices.OpenSettings(Microsoft.HomeServer.HomeServerConsoleTab.HPWebshare.HomeServerSettingsExtender.GUID);
			}
            else
	        {
                // The using block disposes the wizard once its modal dialog closes.
                using (HPWebshare.WebshareEmailWizard newEmail = new HPWebshare.WebshareEmailWizard())
                    newEmail.ShowDialog();
	        }
		}

		public void ConfigChanged(ConfigChangeEvent ce)
		{
			if (this.InvokeRequired)
				this.Invoke(new ConfigChangedDelegate(this.loadWebshareInfo));
			else
                loadWebshareInfo();
		}

		/// <summary>
		/// loadWebshareInfo depends on iniFile, which is created only here on Load, not in the
		/// constructor.
		/// </summary>
		private void HPTabItemWS_Load(object sender, System.EventArgs e)
		{
			InitializeMembers();
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemWS));
			this.configureWebshare = new System.Windows.Forms.LinkLabel();
			this.lblWebshareTitle = new System.Windows.Forms.Label();
			this.lblTitle = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
			this.controlPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// itemImage
			// 
			this.itemImage.Image = ((System.Drawing.Image)(Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.sharesite));
			// 
			// itemTitle
			// 
			resources.ApplyResources(this.itemTitle, "itemTitle");
			// 
			// controlPanel
			// 
			this.controlPanel.Controls.Add(this.configureWebshare);
			this.controlPanel.Controls.Add(this.lblWebshareTitle);
			this.controlPanel.Controls.Add(this.lblTitle);
			// 
			// itemDescription
			// 
			resources.ApplyResources(this.itemDescription, "itemDescription");
			// 
			// configureWebshare
			// 
			resources.ApplyResources(this.configureWebshare, "configureWebshare");
			this.configureWebshare.Name = "configureWebshare";
			this.configureWebshare.TabStop = true;
			this.configureWebshare.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.configureWebshare_LinkClicked);
			// 
			// lblWebshareTitle
			// 
			resources.ApplyResources(this.lblWebshareTitle, "lblWebshareTitle");
			this.lblWebshareTitle.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblWebshareTitle.Name = "lblWebshareTitle";
			// 
			// lblTitle
			// 
			resources.ApplyResources(this.lblTitle, "lblTitle");
			this.lblTitle.Name = "lblTitle";
			// 
			// HPTabItemWS
			// 
			resources.ApplyResources(this, "$this");
			this.Name = "HPTabItemWS";
			this.Load += new System.EventHandler(this.HPTabItemWS_Load);
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
			this.controlPanel.ResumeLayout(false);
			this.controlPanel.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
