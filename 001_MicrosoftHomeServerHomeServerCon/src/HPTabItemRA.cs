/*
 * Shows the domain address from the Website Manager registry key, plus a link whose text switches
 * between modify and configure depending on whether an address is set. Reading and monitoring the
 * registry start in the Load handler, not the constructor. A registry monitor reports changes
 * through OnRegChanged, which reloads the address on the UI thread. Dispose stops the monitor. The
 * link opens the remote-access settings page through the console services, if any are attached.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using HPConfiguration;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
	public class HPTabItemRA : HPTabItem
	{
		private System.Windows.Forms.LinkLabel linkConfigure;
		private RegistryMonitor nameMon;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox lblWebAddress;

		/// <summary>
		/// This is the settings page id passed to OpenSettings. It is static so that the static
		/// OpenRemoteAccessSettings can use it without an instance.
		/// </summary>
		private static Guid MS_Remote_Access_GUID = new Guid("{57AF2708-5B34-44C3-9920-73BA3DC61D89}");

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public HPTabItemRA()
		{
			InitializeComponent();
		}

		void InitializeMembers( )
		{
			nameMon			= RegistryHelper.MonitorKey(@"SOFTWARE\Microsoft\Windows Home Server\Website Manager", new EventHandler(OnRegChanged));
			loadDDNSName();
		}

		void loadDDNSName()
		{
			lblWebAddress.Text = RegistryHelper.GetStringValue(@"SOFTWARE\Microsoft\Windows Home Server\Website Manager", "DomainUrl", string.Empty);
			// A missing or empty DomainUrl falls back to string.Empty. Its length is then 0, so
			// the box shows the not-configured text instead of staying blank.
			if (lblWebAddress.Text.Length > 0)
			{
				linkConfigure.Text = Properties.Resources.Modify;
			}
			else
			{
				lblWebAddress.Text = Properties.Resources.NotConfigured;
				linkConfigure.Text = Properties.Resources.Configure;
			}
		}

	   /// <summary>
	   /// This is public and static so other callers can open the same page. If svc is null,
	   /// nothing happens.
	   /// </summary>
	   public static void OpenRemoteAccessSettings(IConsoleServices svc)
	   {		  
		   if (svc != null)
		   {
			   svc.OpenSettings(HPTabItemRA.MS_Remote_Access_GUID);
		   }
	   }

	   private void linkConfigure_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
		   OpenRemoteAccessSettings(this.ConsoleServices);
		}

		private void HPTabItemRA_Load(object sender, System.EventArgs e)
		{
			InitializeMembers();
		}

		private void OnRegChanged(Object sender, EventArgs e)
		{
			// BeginInvoke, not Invoke: Dispose waits for the monitor's thread to end.
			if (this.InvokeRequired)
				this.BeginInvoke(new ConfigChangedDelegate(loadDDNSName));
			else loadDDNSName();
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
				// nameMon is still null if the control is disposed before Load runs, which is why
				// it is checked.
				if(nameMon != null)
					nameMon.Stop();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemRA));
			this.label1 = new System.Windows.Forms.Label();
			this.linkConfigure = new System.Windows.Forms.LinkLabel();
			this.lblWebAddress = new System.Windows.Forms.TextBox();
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
			this.controlPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// itemImage
			// 
			this.itemImage.Image = ((System.Drawing.Image)(Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.RemoteAccess));
			// 
			// itemTitle
			// 
			resources.ApplyResources(this.itemTitle, "itemTitle");
			// 
			// controlPanel
			// 
			this.controlPanel.Controls.Add(this.lblWebAddress);
			this.controlPanel.Controls.Add(this.linkConfigure);
			this.controlPanel.Controls.Add(this.label1);
			// 
			// itemDescription
			// 
			resources.ApplyResources(this.itemDescription, "itemDescription");
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			// 
			// linkConfigure
			// 
			resources.ApplyResources(this.linkConfigure, "linkConfigure");
			this.linkConfigure.Name = "linkConfigure";
			this.linkConfigure.TabStop = true;
			this.linkConfigure.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkConfigure_LinkClicked);
			// 
			// lblWebAddress
			// 
			this.lblWebAddress.BackColor = System.Drawing.SystemColors.Window;
			this.lblWebAddress.BorderStyle = System.Windows.Forms.BorderStyle.None;
			resources.ApplyResources(this.lblWebAddress, "lblWebAddress");
			this.lblWebAddress.ForeColor = System.Drawing.SystemColors.ActiveCaption;
			this.lblWebAddress.Name = "lblWebAddress";
			this.lblWebAddress.ReadOnly = true;
			// 
			// HPTabItemRA
			// 
			resources.ApplyResources(this, "$this");
			this.Name = "HPTabItemRA";
			this.Load += new System.EventHandler(this.HPTabItemRA_Load);
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
			this.controlPanel.ResumeLayout(false);
			this.controlPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
