/*
 * Shows a tile with a media server's configured name, whether its service is running, and a link
 * to the media server settings. On Load it creates an IniFile and then runs loadDAAPInfo. That
 * method reads servername from the general section of a conf file under Program Files and sets the
 * link text, the name label and the status label. ConfigChanged, the IConfigChangeListener
 * callback, repeats that read on the UI thread.
 */
using System;
using System.Text;
using Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.HomeServerConsoleTab.HPiTunes;
using HPConfiguration;
using System.ServiceProcess;
using Microsoft.HomeServer.Controls;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class HPTabItemDAAP : HPControls.HPTabItem, HPConfiguration.IConfigChangeListener
    {
        /// <summary>
        /// Service name passed to HPServiceController when setServerStatus reads the service state.
        /// </summary>
        private const string DAAPSERVICENAME = "Firefly Media Server";

        private IniFile iniFile ;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.LinkLabel serverConfigLink;
        private System.Windows.Forms.Label serverStatus;
        private System.Windows.Forms.Label lbliTunesStatus;
        private System.Windows.Forms.Label serverName;
        private System.Windows.Forms.Label label1;

        public HPTabItemDAAP()
        {
            InitializeComponent();
        }

        #region Init Functions
        private void InitializeMembers()
        {
            iniFile = new IniFile(this);

            loadDAAPInfo();
        }

        /// <summary>
        /// The path is set and the file reloaded on every call, so each ConfigChanged sees the
        /// current file contents. A name that is empty or only whitespace counts as unset and shows
        /// the "not configured" text with the "configure" link. Calling s.Trim() requires GetString
        /// to return a non-null string.
        /// </summary>
        private void loadDAAPInfo()
        {
            iniFile.ConfigFileName = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Firefly Media Server\\mt-daapd.conf";
            iniFile.WorkingSection = "general";
            iniFile.Load();

            string s = iniFile.GetString("servername");
            
            if (s.Trim() != string.Empty)
            {
                serverConfigLink.Text = Resources.Modify;
                serverName.Text = s;
            }
            else
            {
                serverConfigLink.Text = Resources.Configure;
                serverName.Text = Resources.NotConfigured;
            }
            setServerStatus();

        }
        #endregion Init Functions

        #region Intro Functions
        private void serverConfigLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (base.ConsoleServices != null)
                base.ConsoleServices.OpenSettings(HomeServerSettingsExtender.GUID);
        }

        /// <summary>
        /// Any exception while creating the controller or reading Status is caught and shown as
        /// disabled. Every state other than Running, including pending states, also shows disabled.
        /// </summary>
        private void setServerStatus()
        {
            HPServiceController sc = null;
            try
            {
                sc = new HPServiceController(DAAPSERVICENAME);
                if (sc.Status == ServiceControllerStatus.Running)
                serverStatus.Text = Resources.Enabled;
                else
                    serverStatus.Text = Resources.Disabled;
            }

            catch
            {
                serverStatus.Text = Resources.Disabled;
            }
        }

        /// <summary>
        /// Invoke blocks the calling thread until loadDAAPInfo has run on the UI thread, so the
        /// labels match the file when the call returns.
        /// </summary>
        public void ConfigChanged(ConfigChangeEvent ce)
        {
            if (this.InvokeRequired)
                this.Invoke((ConfigChangedDelegate) delegate { loadDAAPInfo(); });
            else
                loadDAAPInfo();
        }

        private void HPTabItemDAAP_Load(object sender, EventArgs e)
        {
            InitializeMembers();
        }
        #endregion Intro Functions

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemDAAP));
            this.serverConfigLink = new System.Windows.Forms.LinkLabel();
            this.serverStatus = new System.Windows.Forms.Label();
            this.lbliTunesStatus = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.serverName = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
            this.controlPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // itemImage
            // 
            resources.ApplyResources(this.itemImage, "itemImage");
            this.itemImage.Image = Resources.earphones;
            // 
            // itemTitle
            // 
            resources.ApplyResources(this.itemTitle, "itemTitle");
            // 
            // controlPanel
            // 
            this.controlPanel.Controls.Add(this.serverName);
            this.controlPanel.Controls.Add(this.label1);
            this.controlPanel.Controls.Add(this.serverConfigLink);
            this.controlPanel.Controls.Add(this.serverStatus);
            this.controlPanel.Controls.Add(this.lbliTunesStatus);
            // 
            // itemDescription
            // 
            resources.ApplyResources(this.itemDescription, "itemDescription");
            // 
            // serverConfigLink
            // 
            resources.ApplyResources(this.serverConfigLink, "serverConfigLink");
            this.serverConfigLink.Name = "serverConfigLink";
            this.serverConfigLink.TabStop = true;
            this.serverConfigLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.serverConfigLink_LinkClicked);
            // 
            // serverStatus
            // 
            resources.ApplyResources(this.serverStatus, "serverStatus");
            this.serverStatus.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.serverStatus.Name = "serverStatus";
            // 
            // lbliTunesStatus
            // 
            resources.ApplyResources(this.lbliTunesStatus, "lbliTunesStatus");
            this.lbliTunesStatus.Name = "lbliTunesStatus";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // serverName
            // 
            resources.ApplyResources(this.serverName, "serverName");
            this.serverName.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.serverName.Name = "serverName";
            // 
            // HPTabItemDAAP
            // 
            resources.ApplyResources(this, "$this");
            this.Name = "HPTabItemDAAP";
            this.Load += new System.EventHandler(this.HPTabItemDAAP_Load);
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }

}
