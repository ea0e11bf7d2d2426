/*
 * Shows whether the MCPC feature is enabled, using the Enabled key in the MCPC section of an ini
 * file, and offers a link to its settings page in the console. The status is read once during
 * construction and again on every ConfigChanged call. When a call arrives off the UI thread, the
 * reload is moved onto that thread with a blocking Invoke.
 */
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
	public class HPTabItemMCPC: HPTabItem, IConfigChangeListener
	{
		private System.Windows.Forms.LinkLabel linkMCPC;
		private System.Windows.Forms.Label mcpcStatus;
		private System.Windows.Forms.Label label8;

		private IniFile iniFile;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public HPTabItemMCPC()
		{
			InitializeComponent();
			// This must follow InitializeComponent because loadMCPCInfo writes to mcpcStatus,
			// which exists only after the designer code has run.
			InitializeMembers();
		}

		private void InitializeMembers()
		{
			iniFile		= new IniFile(this);
			loadMCPCInfo();
		}
		
		private void loadMCPCInfo()
		{
			// The section is set before every Load so that each reload triggered by ConfigChanged
			// reads the MCPC keys.
			iniFile.WorkingSection = "MCPC";
			iniFile.Load();
			if (iniFile.GetBoolean("Enabled"))
				mcpcStatus.Text = Properties.Resources.Enabled;
			else
				mcpcStatus.Text = Properties.Resources.Disabled;
		}

		public void ConfigChanged(ConfigChangeEvent ce)
		{
			if (this.InvokeRequired)
				this.Invoke(new ConfigChangedDelegate(this.loadMCPCInfo));
			else loadMCPCInfo();
		}

		private void linkMCPC_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// With no console services attached, clicking the link does nothing.
			if (this.ConsoleServices != null)
			{
				this.ConsoleServices.OpenSettings(Microsoft.HomeServer.HomeServerConsoleTab.HPMCPC.HomeServerSettingsExtender.GUID);
			}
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemMCPC));
			this.linkMCPC = new System.Windows.Forms.LinkLabel();
			this.mcpcStatus = new System.Windows.Forms.Label();
			this.label8 = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
			this.controlPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// itemImage
			// 
			this.itemImage.Image = ((System.Drawing.Image)(Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.MCPC));
			// 
			// itemTitle
			// 
			resources.ApplyResources(this.itemTitle, "itemTitle");
			// 
			// controlPanel
			// 
			this.controlPanel.Controls.Add(this.linkMCPC);
			this.controlPanel.Controls.Add(this.mcpcStatus);
			this.controlPanel.Controls.Add(this.label8);
			// 
			// itemDescription
			// 
			resources.ApplyResources(this.itemDescription, "itemDescription");
			// 
			// linkMCPC
			// 
			resources.ApplyResources(this.linkMCPC, "linkMCPC");
			this.linkMCPC.Name = "linkMCPC";
			this.linkMCPC.TabStop = true;
			this.linkMCPC.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkMCPC_LinkClicked);
			// 
			// mcpcStatus
			// 
			resources.ApplyResources(this.mcpcStatus, "mcpcStatus");
			this.mcpcStatus.Name = "mcpcStatus";
			// 
			// label8
			// 
			resources.ApplyResources(this.label8, "label8");
			this.label8.Name = "label8";
			// 
			// HPTabItemMCPC
			// 
			resources.ApplyResources(this, "$this");
			this.Name = "HPTabItemMCPC";
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
			this.controlPanel.ResumeLayout(false);
			this.controlPanel.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
