/*
 * Shows a tile with the counts of ready and installed add-ins, and a link into the add-ins
 * settings page. On Load, InitializeMembers fills both status labels from
 * HPAssistant.AddIns.Diagnostic and subscribes to its OnChanged event, so later changes redraw the
 * labels; Dispose removes that subscription. Clicking the link tries to preselect the second page
 * of the settings tab registered under AddInsGuid, then asks the console to open that entry.
 */
using System;
using Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties;
using System.Windows.Forms;
using Microsoft.HomeServer.Controls;
using Microsoft.HomeServer.Extensibility;
using System.IO;
using HPAssistant.Diagnostics;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class HPTabItemAI : HPControls.HPTabItem
    {
        /// <summary>
        /// Key of the settings entry. The link handler uses it both to look up the settings tab and
        /// to open it.
        /// </summary>
        private Guid AddInsGuid = new Guid("{f9979845-1b26-445b-955c-bc8d6b2280fa}");

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.LinkLabel addinsLink;
        private System.Windows.Forms.Label statusNew;
        private System.Windows.Forms.Label statusInstalled;

        public HPTabItemAI()
        {
            InitializeComponent();
        }

        #region Init Functions
        /// <summary>
        /// When Diagnostic is null, no subscription is made and the labels keep the zero texts.
        /// </summary>
        private void InitializeMembers()
        {
            loadAIInfo();

            if (HPAssistant.AddIns.Diagnostic != null)
                HPAssistant.AddIns.Diagnostic.OnChanged += new HPAssistant.Diagnostics.AddIns.AddInsChangedHandler(Diagnostic_OnChanged);
        }

        void Diagnostic_OnChanged()
        {
            // The package watcher raises this on a worker thread; the labels are set on the tile's.
            if (this.InvokeRequired)
                this.BeginInvoke(new MethodInvoker(loadAIInfo));
            else loadAIInfo();
        }

        #endregion Init Functions

        #region Intro Functions
        /// <summary>
        /// Both counts start at zero, so a null Diagnostic yields the "none" texts. Each count
        /// picks one of three resource strings: 0 and 1 have their own texts, and any other value
        /// is passed to string.Format as {0}. For example, 3 gives the plural text with 3 filled
        /// in.
        /// </summary>
        private void loadAIInfo()
        {
            int newAddIns = 0,installedAddIns = 0;

            if (HPAssistant.AddIns.Diagnostic != null)
            {
                newAddIns = HPAssistant.AddIns.Diagnostic.New;
                installedAddIns = HPAssistant.AddIns.Diagnostic.Installed;
            }

            if (newAddIns == 0)
                statusNew.Text = Resources.NoAddInsReady;
            else if (newAddIns == 1)
                statusNew.Text = Resources.OneAddInReady;
            else
                statusNew.Text = string.Format(Resources.MultipleAddInsReady, newAddIns);

            if (installedAddIns == 0)
                statusInstalled.Text = Resources.NoAddInsInstalled;
            else if (installedAddIns == 1)
                statusInstalled.Text = Resources.OneAddInInstalled;
            else
                statusInstalled.Text = string.Format(Resources.MultipleAddInsInstalled, installedAddIns);
        }

        /// <summary>
        /// Does nothing when no console services were given to the tile. Only the first
        /// CustomTabControl among the direct children of the settings tab control is used. Index 1
        /// is selected before OpenSettings so the settings open on that page.
        /// </summary>
        private void addInsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            if (base.ConsoleServices != null)
            {
                SettingsItem si = HPAssistant.WHSConsoleHelper.GetSettingsItem(AddInsGuid);
                if (si != null)
                {
                    Control c = ((IConsoleTab)si.SettingsTab).TabControl;

                    CustomTabControl ctc = null;
                    if (c != null)
                    {
                        foreach (Control ct in c.Controls)
                        {
                            if (ct is CustomTabControl)
                            {
                                ctc = (CustomTabControl)ct;
                                break;
                            }
                        }

                        if (ctc != null)
                        {
                            ctc.Refresh();
                            ctc.SelectTab(1);
                            ctc.Refresh();
                        }
                    }
                }
                
                
                // Runs even when the entry or tab control was not found, so the settings then open
                // at their default page.
                base.ConsoleServices.OpenSettings(AddInsGuid);
            }
        }

        private void HPTabItemAI_Load(object sender, EventArgs e)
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
            // Removing a newly built delegate works because delegates compare by target and
            // method. Without this, the diagnostic object would keep calling into a disposed tile.
            if (disposing && HPAssistant.AddIns.Diagnostic != null)
                HPAssistant.AddIns.Diagnostic.OnChanged -= new HPAssistant.Diagnostics.AddIns.AddInsChangedHandler(Diagnostic_OnChanged);
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemAI));
            this.addinsLink = new System.Windows.Forms.LinkLabel();
            this.statusInstalled = new System.Windows.Forms.Label();
            this.statusNew = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
            this.controlPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // itemImage
            // 
            resources.ApplyResources(this.itemImage, "itemImage");
            this.itemImage.Image = Resources.AddIns;
            // 
            // itemTitle
            // 
            resources.ApplyResources(this.itemTitle, "itemTitle");
            // 
            // controlPanel
            // 
            this.controlPanel.Controls.Add(this.statusNew);
            this.controlPanel.Controls.Add(this.statusInstalled);
            this.controlPanel.Controls.Add(this.addinsLink);
            // 
            // itemDescription
            // 
            resources.ApplyResources(this.itemDescription, "itemDescription");
            // 
            // addinsLink
            // 
            resources.ApplyResources(this.addinsLink, "addinsLink");
            this.addinsLink.Name = "addinsLink";
            this.addinsLink.TabStop = true;
            this.addinsLink.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.addInsLink_LinkClicked);
            // 
            // statusInstalled
            // 
            resources.ApplyResources(this.statusInstalled, "statusInstalled");
            this.statusInstalled.Name = "statusInstalled";
            // 
            // statusNew
            // 
            resources.ApplyResources(this.statusNew, "statusNew");
            this.statusNew.Name = "statusNew";
            // 
            // HPTabItemAI
            // 
            resources.ApplyResources(this, "$this");
            this.Name = "HPTabItemAI";
            this.Load += new System.EventHandler(this.HPTabItemAI_Load);
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            this.ResumeLayout(false);
        }
    }

}
