/*
 * Shows software-update state from a MediaSmartUpdater: the last update date, whether updates are
 * never applied, applied automatically or only notified, and links to check, install or uninstall.
 * UpdateLabels refreshes all of this on Load, after the check, install and uninstall link actions,
 * and on ConfigChanged. The install link depends on a .notify file in the .updates folder under
 * HP_DATA_DIR from the ini env section. A FileSystemWatcher on that folder, started in the
 * constructor, toggles the link as the file is created or deleted. Failures are logged, not
 * thrown.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using System.Security.Permissions;
using HPConfiguration;
using HPControls;

using System.IO;
using MediaSmartUpdate;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
	public class HPTabItemSU: HPTabItem, IConfigChangeListener
	{
		/// <summary>
		/// This is the log source name used by every HpAppLog in this class.
		/// </summary>
		static string src = "HomeServerConsoleTab.TORRALIO";

		private HpAppLog appLog;
		private IniFile ini;

		private MediaSmartUpdater msu;
		FileSystemWatcher updateNotify_watcher;

		private System.Windows.Forms.LinkLabel lnkConfigure;
		private System.Windows.Forms.LinkLabel lnkInstall;
		private System.Windows.Forms.Label lblSetting;
		private System.Windows.Forms.Label lblLastUpdate;
		private System.Windows.Forms.Label lblCurrent;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.LinkLabel configTORRALIOLink;
		private System.Windows.Forms.LinkLabel lblDate;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.LinkLabel linkLabelRevoke;

		public HPTabItemSU()
		{
			appLog	= new HpAppLog(HPTabItemSU.src);
			msu		= new MediaSmartUpdater(false);
			ini		= new IniFile(this);
			InitializeComponent();
			// The watcher is installed after InitializeComponent because its events are
			// synchronized through this control and set lnkInstall.
			InstallLinkWatcher();
		}

		void UpdateLabels(object sender, System.EventArgs e)
		{
			UpdateLabels();
		}

		public void UpdateLabels()
		{
			try
			{
				// All updates sit in one try, so an exception logs a warning and leaves any labels
				// not yet reached unchanged.
				MediaSmartUpdate.MediaSmartUpdater.Settings settings = msu.GetSettingsValues();

				if (String.IsNullOrEmpty(settings.date))
				{
					lblDate.Text = Properties.Resources.UnknownString;
				}else{
					lblDate.Text = settings.date;
				}

				// never takes precedence over notify. When never is false, notify false shows
				// automatic and notify true shows notify.
				if (settings.never)
				{
					lblSetting.Text = Properties.Resources.Never;
				}else{
					if (settings.notify==false)
					{
						lblSetting.Text = Properties.Resources.Automatically;
					}else{
						lblSetting.Text = Properties.Resources.Notify;
					}
				}


				ini.WorkingSection = "env";
				ini.Load();
				// With HP_DATA_DIR unset this gives "D:\IXVEVO\.updates\", and the notify file
				// path then carries a doubled backslash, which Windows path handling accepts.
				string hp_data_dir = ini.GetString("HP_DATA_DIR", "D:\\IXVEVO") + "\\.updates\\";
				// This sets the initial state, which UpdateNotifyChanged later switches as the
				// file appears or disappears.
				lnkInstall.Enabled = (Directory.Exists(hp_data_dir) && File.Exists(hp_data_dir+"\\.notify"));

				try
				{
					// A registry failure is logged as an error and leaves the revoke link in its
					// previous state.
					linkLabelRevoke.Enabled = !string.IsNullOrEmpty(RegistryHelper.GetStringValue("LatestRevision", ""));
				}
				catch (Exception e2)
				{
					new HpAppLog(src).Error("Error occurred checking enable for latest revision.", e2);
				}


			}
			catch(Exception e)
			{
				appLog.Warn(e.Message, e);
			}
		}

		void InstallLinkWatcher()
		{
			try
			{
				ini.WorkingSection = "env";
				ini.Load();
				string hp_data_dir = ini.GetString("HP_DATA_DIR", "D:\\IXVEVO") + "\\.updates\\";
				// If the folder does not exist, the constructor throws ArgumentException. The
				// catch below then logs a warning, and the link changes only through UpdateLabels.
				updateNotify_watcher				= new FileSystemWatcher(hp_data_dir);
				// Only file-name changes raise events, so writes to the contents of .notify do not
				// toggle the link.
				updateNotify_watcher.NotifyFilter	= NotifyFilters.FileName;
				// Events are delivered on the UI thread through this control, so the handler can
				// set lnkInstall directly.
				updateNotify_watcher.SynchronizingObject	= this;
				updateNotify_watcher.Created		+= new FileSystemEventHandler(UpdateNotifyChanged);
				updateNotify_watcher.Deleted		+= new FileSystemEventHandler(UpdateNotifyChanged);
				updateNotify_watcher.EnableRaisingEvents = true;
			}
			catch(Exception e)
			{
				appLog.Warn(e.Message, e);
			}
		}

		private void UpdateNotifyChanged(object sender, System.IO.FileSystemEventArgs e)
		{
			appLog.Info("File: " + e.FullPath + "(" + e.Name + ") " + e.ChangeType);

			// This evaluates to "NOTIFY~1", so the link also reacts when the change is reported
			// under the file's short 8.3 name.
			string tildeNotify = ".NOTIFY".Substring(1) + "~1";
			if (e.Name==".notify" || e.Name==tildeNotify)
			{
				// Only Created and Deleted are subscribed. Created enables the link and Deleted
				// disables it.
				lnkInstall.Enabled = (e.ChangeType==WatcherChangeTypes.Created);
			}
		}


		public void ConfigChanged(ConfigChangeEvent ce)
		{
			// Invoke blocks the caller until the labels have been refreshed on the UI thread.
			if (this.InvokeRequired)
				this.Invoke(new ConfigChangedDelegate(this.UpdateLabels));
			else UpdateLabels();
		}


		public void InstallUpdates()
		{
            try
            {
                msu.CheckForSoftwareUpdate(new URLs().MSU_INSTALL_DOWNLOADED);
            }
            catch (Exception e)
            {
                new HpAppLog(src).Error(e.Message, e);
            }
		}


		public void CheckForUpdates()
		{
			try
			{
                msu.CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK);
			}
			catch(Exception e){new HpAppLog(src).Warn(e.Message, e);}
		}


		private void lnkInstall_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			InstallUpdates();	
			// The labels are refreshed once the install call returns or its error has been logged.
			UpdateLabels();
		}

		private void lnkConfigure_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			if (this.ConsoleServices!=null)
			{
                this.ConsoleServices.OpenSettings(TORRALIO.HomeServerSettingsExtender.GUID);
			}
		}

		private void configTORRALIOLink_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			CheckForUpdates();
			UpdateLabels();
		}



		private void lblDate_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			if (this.ConsoleServices!=null)
			{
				string host = System.Net.Dns.GetHostName();
				string url = "http://"+host+"/"+Properties.Resources.ReadMeURL;
				this.ConsoleServices.OpenUrl(url);
			}
		}

		private void linkLabelRevoke_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// The id is read again on click, because the registry value can change after the link
			// was enabled.
			string id = RegistryHelper.GetStringValue("LatestRevision", "");
			if (string.IsNullOrEmpty(id))
			{
				appLog.Warn("Could not find product id for latest revision. Aborting uninstall request.");
				return;
			}

			try
			{
				try
				{
					string sysdir = Environment.GetFolderPath(Environment.SpecialFolder.System);
					// Double quotes are removed from the id before it is wrapped in quotes, so it
					// reaches msiexec's /x switch as one argument.
					ProcessStartInfo lv_StartInfo = new ProcessStartInfo(sysdir + "\\msiexec.exe", "/x \"" + id.Replace("\"", string.Empty) + "\"");
					// Process.Start returns without waiting for msiexec to finish.
					System.Diagnostics.Process.Start(lv_StartInfo);
				}
				catch (Exception e2)
				{
					appLog.Error("Error invoking uninstall.", e2);
				}
			}
			finally
			{
				UpdateLabels();
				// UpdateLabels may re-enable the link while the LatestRevision value still exists
				// during the uninstall, so it is disabled afterwards.
				linkLabelRevoke.Enabled = false;	//until the labels are updated.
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
				// The watcher is null when InstallLinkWatcher failed.
				if(updateNotify_watcher != null)
					updateNotify_watcher.Dispose();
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemSU));
            this.lnkConfigure = new System.Windows.Forms.LinkLabel();
            this.lnkInstall = new System.Windows.Forms.LinkLabel();
            this.lblSetting = new System.Windows.Forms.Label();
            this.lblLastUpdate = new System.Windows.Forms.Label();
            this.lblCurrent = new System.Windows.Forms.Label();
            this.configTORRALIOLink = new System.Windows.Forms.LinkLabel();
            this.lblDate = new System.Windows.Forms.LinkLabel();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.linkLabelRevoke = new System.Windows.Forms.LinkLabel();
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
            this.controlPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // itemImage
            // 
            this.itemImage.AccessibleDescription = null;
            this.itemImage.AccessibleName = null;
            resources.ApplyResources(this.itemImage, "itemImage");
            this.itemImage.BackgroundImage = null;
            this.itemImage.Font = null;
            this.itemImage.Image = ((System.Drawing.Image)(Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.hp_software_updates));
            this.itemImage.ImageLocation = null;
            this.toolTip1.SetToolTip(this.itemImage, resources.GetString("itemImage.ToolTip"));
            // 
            // itemTitle
            // 
            this.itemTitle.AccessibleDescription = null;
            this.itemTitle.AccessibleName = null;
            resources.ApplyResources(this.itemTitle, "itemTitle");
            this.itemTitle.BackgroundImage = null;
            this.toolTip1.SetToolTip(this.itemTitle, resources.GetString("itemTitle.ToolTip"));
            // 
            // controlPanel
            // 
            this.controlPanel.AccessibleDescription = null;
            this.controlPanel.AccessibleName = null;
            resources.ApplyResources(this.controlPanel, "controlPanel");
            this.controlPanel.BackgroundImage = null;
            this.controlPanel.Controls.Add(this.lnkInstall);
            this.controlPanel.Controls.Add(this.linkLabelRevoke);
            this.controlPanel.Controls.Add(this.lblDate);
            this.controlPanel.Controls.Add(this.configTORRALIOLink);
            this.controlPanel.Controls.Add(this.lnkConfigure);
            this.controlPanel.Controls.Add(this.lblSetting);
            this.controlPanel.Controls.Add(this.lblLastUpdate);
            this.controlPanel.Controls.Add(this.lblCurrent);
            this.controlPanel.Font = null;
            this.toolTip1.SetToolTip(this.controlPanel, resources.GetString("controlPanel.ToolTip"));
            // 
            // itemDescription
            // 
            this.itemDescription.AccessibleDescription = null;
            this.itemDescription.AccessibleName = null;
            resources.ApplyResources(this.itemDescription, "itemDescription");
            this.toolTip1.SetToolTip(this.itemDescription, resources.GetString("itemDescription.ToolTip"));
            // 
            // lnkConfigure
            // 
            this.lnkConfigure.AccessibleDescription = null;
            this.lnkConfigure.AccessibleName = null;
            resources.ApplyResources(this.lnkConfigure, "lnkConfigure");
            this.lnkConfigure.Font = null;
            this.lnkConfigure.Name = "lnkConfigure";
            this.lnkConfigure.TabStop = true;
            this.toolTip1.SetToolTip(this.lnkConfigure, resources.GetString("lnkConfigure.ToolTip"));
            this.lnkConfigure.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkConfigure_LinkClicked);
            // 
            // lnkInstall
            // 
            this.lnkInstall.AccessibleDescription = null;
            this.lnkInstall.AccessibleName = null;
            resources.ApplyResources(this.lnkInstall, "lnkInstall");
            this.lnkInstall.Font = null;
            this.lnkInstall.Name = "lnkInstall";
            this.lnkInstall.TabStop = true;
            this.toolTip1.SetToolTip(this.lnkInstall, resources.GetString("lnkInstall.ToolTip"));
            this.lnkInstall.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lnkInstall_LinkClicked);
            // 
            // lblSetting
            // 
            this.lblSetting.AccessibleDescription = null;
            this.lblSetting.AccessibleName = null;
            resources.ApplyResources(this.lblSetting, "lblSetting");
            this.lblSetting.Font = null;
            this.lblSetting.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.lblSetting.Name = "lblSetting";
            this.toolTip1.SetToolTip(this.lblSetting, resources.GetString("lblSetting.ToolTip"));
            // 
            // lblLastUpdate
            // 
            this.lblLastUpdate.AccessibleDescription = null;
            this.lblLastUpdate.AccessibleName = null;
            resources.ApplyResources(this.lblLastUpdate, "lblLastUpdate");
            this.lblLastUpdate.Font = null;
            this.lblLastUpdate.Name = "lblLastUpdate";
            this.toolTip1.SetToolTip(this.lblLastUpdate, resources.GetString("lblLastUpdate.ToolTip"));
            // 
            // lblCurrent
            // 
            this.lblCurrent.AccessibleDescription = null;
            this.lblCurrent.AccessibleName = null;
            resources.ApplyResources(this.lblCurrent, "lblCurrent");
            this.lblCurrent.Font = null;
            this.lblCurrent.Name = "lblCurrent";
            this.toolTip1.SetToolTip(this.lblCurrent, resources.GetString("lblCurrent.ToolTip"));
            // 
            // configTORRALIOLink
            // 
            this.configTORRALIOLink.AccessibleDescription = null;
            this.configTORRALIOLink.AccessibleName = null;
            resources.ApplyResources(this.configTORRALIOLink, "configTORRALIOLink");
            this.configTORRALIOLink.Font = null;
            this.configTORRALIOLink.Name = "configTORRALIOLink";
            this.configTORRALIOLink.TabStop = true;
            this.toolTip1.SetToolTip(this.configTORRALIOLink, resources.GetString("configTORRALIOLink.ToolTip"));
            this.configTORRALIOLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.configTORRALIOLink_LinkClicked);
            // 
            // lblDate
            // 
            this.lblDate.AccessibleDescription = null;
            this.lblDate.AccessibleName = null;
            resources.ApplyResources(this.lblDate, "lblDate");
            this.lblDate.Font = null;
            this.lblDate.Name = "lblDate";
            this.lblDate.TabStop = true;
            this.toolTip1.SetToolTip(this.lblDate, resources.GetString("lblDate.ToolTip"));
            this.lblDate.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblDate_LinkClicked);
            // 
            // linkLabelRevoke
            // 
            this.linkLabelRevoke.AccessibleDescription = null;
            this.linkLabelRevoke.AccessibleName = null;
            resources.ApplyResources(this.linkLabelRevoke, "linkLabelRevoke");
            this.linkLabelRevoke.Font = null;
            this.linkLabelRevoke.Name = "linkLabelRevoke";
            this.linkLabelRevoke.TabStop = true;
            this.toolTip1.SetToolTip(this.linkLabelRevoke, resources.GetString("linkLabelRevoke.ToolTip"));
            this.linkLabelRevoke.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelRevoke_LinkClicked);
            // 
            // HPTabItemSU
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.BackgroundImage = null;
            this.Name = "HPTabItemSU";
            this.toolTip1.SetToolTip(this, resources.GetString("$this.ToolTip"));
            this.Load += new System.EventHandler(this.UpdateLabels);
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion
	}
}
