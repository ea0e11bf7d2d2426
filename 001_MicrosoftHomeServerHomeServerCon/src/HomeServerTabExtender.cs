/*
 * Builds the console tab that holds a flow of tiles and a toolbar button for the assistant window.
 * Both constructors load the "Tab" section of an IniFile, watch a registry key, create the
 * assistant and then add the tiles. For each slot, an INI key names a type with a default; that
 * type is loaded by reflection and given the console services. The parameterless constructor also
 * shows splash dialogs, and VisibleChanged shows them again whenever the tab becomes visible.
 * Config and registry changes refresh the assistant button image on the UI thread. ParentChanged
 * searches up the control tree for a TabContainer and hands it to HPAssistant.WHSConsoleHelper.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties;
using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.Controls;
using HPConfiguration;
using HPMediaSmartServer;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class HomeServerTabExtender : UserControl, IConsoleTab, IConfigChangeListener
    {
        /// <summary>
        /// Set by InitializeMembers on each construction, so it refers to the most recently created
        /// tab. GetInstance and SetTabContainer read it.
        /// </summary>
        private static HomeServerTabExtender m_instance = null;
        /// <summary>
        /// Returned by SettingsGuid as this tab's settings key.
        /// </summary>
        public static Guid GUID = new Guid("{0F60491B-4C1D-4c08-ABE9-0AFB4891225D}");

        private IConsoleServices conSvc;
        private IniFile iniFile;
        private RegistryMonitor regMon;
        private Assistant assistant;
        private HpAppLog appLog = new HpAppLog("HomeServerConsoleTab.HP");

        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flowLayoutPanel;
        private ConsoleToolBar consoleToolBar1;
        private ToolStripLabel toolStripLabel1;
        private ToolStripButton assistantButton;

        /// <summary>
        /// Constructor used with console services; it shows no splash screens.
        /// </summary>
        public HomeServerTabExtender(int width, int height, IConsoleServices svc)
        {
            InitializeComponent();
            InitializeMembers(svc);
            InitializeItems();
        }

        /// <summary>
        /// Without console services, GetHelp returns false and the tiles receive null
        /// ConsoleServices.
        /// </summary>
        public HomeServerTabExtender()
        {
            InitializeComponent();
            InitializeMembers(null);
            InitializeItems();
            DoSplashScreens();
        }

        #region Init Functions
        /// <summary>
        /// Order matters. The INI file must be loaded before InitializeItems reads the slot keys,
        /// and the assistant must exist before UpdateAssistantButton, which returns early while it
        /// is null.
        /// </summary>
        private void InitializeMembers(IConsoleServices svc)
        {
            conSvc = svc;
            m_instance = this;

            iniFile = new IniFile(this);
            iniFile.WorkingSection = "Tab";
            iniFile.Load();

            regMon = RegistryHelper.MonitorKey(KeyNames.REG_HPMSS_ASSISTANT, new EventHandler(regMon_RegChanged));

            CreateAssistant();
            UpdateAssistantButton();
        }

        private void regMon_RegChanged(object sender, EventArgs e)
        {
            // BeginInvoke, not Invoke: Dispose waits for the monitor's thread to end.
            if (this.InvokeRequired)
                this.BeginInvoke(new ConfigChangedDelegate(UpdateAssistantButton));
            else UpdateAssistantButton();
        }

        public IConsoleServices GetConsoleServices()
        {
            return conSvc;
        }

        public static HomeServerTabExtender GetInstance()
        {
            return m_instance;
        }

        /// <summary>
        /// First loads an assembly named typeName and looks for the type of that name in this
        /// namespace. If that throws, it falls back to Type.GetType, which searches the calling
        /// assembly and mscorlib. A null type makes Activator.CreateInstance throw, which is logged
        /// and gives null. A type that is not IHPTabItem also yields null through the as cast.
        /// </summary>
        private IHPTabItem GetTabItemInstance(string typeName)
        {
            Type itemType = null;

            try
            {
                Assembly itemAssembly = Assembly.Load(typeName);
                itemType = itemAssembly.GetType("Microsoft.HomeServer.HomeServerConsoleTab.HP." + typeName);
            }
            catch
            {
                try
                {
                    itemType = Type.GetType("Microsoft.HomeServer.HomeServerConsoleTab.HP." + typeName);
                }
                catch (Exception ex)
                {
                    appLog.Warn(string.Format(Resources.TabItemLoadError, typeName), ex);
                    return null;
                }
            }

            try
            {
                object item = Activator.CreateInstance(itemType);
                return item as IHPTabItem;
            }
            catch (Exception ex)
            {
                appLog.Warn(string.Format(Resources.TabItemLoadError, typeName), ex);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when a tile was created and added. A null keyName marks the fallback
        /// call and skips the check on typeName. Any exception, including one from the INI lookup,
        /// gives false.
        /// </summary>
        private bool AddTabItem(string keyName, string defaultItem)
        {
            try
            {
                string typeName = iniFile.GetString(keyName, defaultItem);

                if (keyName == null || typeName != null)
                {
                    IHPTabItem item = GetTabItemInstance(typeName);
                    if (item != null)
                    {
                        item.ConsoleServices = conSvc;
                        flowLayoutPanel.Controls.Add((Control)item);
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Each of the first five slots gets an HPTabItemEMPTY tile when its own type fails, so
        /// later tiles keep their places in the flow. For example, an unloadable FirstRight name
        /// still leaves a tile in the second spot. The last three slots add nothing on failure.
        /// </summary>
        private void InitializeItems()
        {
            if (!AddTabItem("FirstLeft", "HPTabItemSU"))
                AddTabItem(null, "HPTabItemEMPTY");

            if (!AddTabItem("FirstRight", "HPTabItemLED"))
                AddTabItem(null, "HPTabItemEMPTY");

            if (!AddTabItem("SecondLeft", "HPTabItemRA"))
                AddTabItem(null, "HPTabItemEMPTY");

            if (!AddTabItem("Custom1", "HPTabItemDAAP"))
                AddTabItem(null, "HPTabItemEMPTY");

            if (!AddTabItem("ThirdLeft", "HPTabItemWS"))
                AddTabItem(null, "HPTabItemEMPTY");

            AddTabItem("Custom2", "HPTabItemAI");
            AddTabItem("Custom3", "HPTabItemEMPTY");
            AddTabItem("Custom4", "HPTabItemEMPTY");
        }
        #endregion Init Functions

        #region IConsoleTab Members
        public Guid SettingsGuid
        {
            get { return GUID; }
        }

        /// <summary>
        /// Returns false when no console services exist, and then nothing opens.
        /// </summary>
        public bool GetHelp()
        {
            if (conSvc != null)
            {
                conSvc.OpenHelp(Resources.TabHelpFileName, Resources.TabHelpGuidTopic);
                return true;
            }
            return false;
        }

        public string TabText
        {
            get { return Resources.TabText; }
        }

        public Bitmap TabImage
        {
            get { return Resources.TabImage; }
        }

        public Control TabControl
        {
            get { return this; }
        }
        #endregion IConsoleTab Members

        #region Config Functions
        /// <summary>
        /// Reloads the INI file and refreshes only the button. Tiles already added are not rebuilt,
        /// so slot changes take effect on the next construction.
        /// </summary>
        private void DoConfigChanged()
        {
            iniFile.Load();
            UpdateAssistantButton();
        }

        public void ConfigChanged(ConfigChangeEvent ce)
        {
            // Invoke blocks the caller until the reload has finished on the UI thread.
            if (this.InvokeRequired)
                this.Invoke(new ConfigChangedDelegate(DoConfigChanged));
            else
                DoConfigChanged();
        }
        #endregion Config Functions

        #region Assistant Functions
        /// <summary>
        /// The two mode checks are separate ifs, so an update splash can be followed by the
        /// assistant splash. The assistant is shown before the modal assistant splash, so it is
        /// already open behind it. Otherwise the assistant opens only when Assistant.ShowAssistant
        /// is true.
        /// </summary>
        private void DoSplashScreens()
        {
            if (SplashMode.Mode == SplashMode.Modes.UpdateSplash)
            {
                UpdateSplash updateSplash = new UpdateSplash();
                updateSplash.ShowDialog();
            }

            if (SplashMode.Mode == SplashMode.Modes.AssistantSplash)
            {
                ShowAssistant();
                AssistantSplash assistantSplash = new AssistantSplash();
                assistantSplash.ShowDialog();
            }
            else if (Assistant.ShowAssistant)
            {
                ShowAssistant();
            }
        }

        private void ShowAssistant()
        {
            CreateAssistant();
            assistant.Show();
        }

        /// <summary>
        /// Replaces a disposed assistant, so Show is never called on a disposed form.
        /// </summary>
        private void CreateAssistant()
        {
            if (assistant == null || assistant.IsDisposed)
                assistant = new Assistant();
        }

        /// <summary>
        /// Does nothing until an assistant exists.
        /// </summary>
        public void UpdateAssistantButton()
        {
            if (assistant == null)
                return;

            if (assistant.AllStepsComplete())
                assistantButton.Image = Resources.AssistantComplete;
            else
                assistantButton.Image = Resources.Assistant;
        }

        /// <summary>
        /// Toggles on the assistant's visibility. MouseEnter uses the same test to choose the
        /// tooltip.
        /// </summary>
        private void assistantButton_Click(object sender, EventArgs e)
        {
            if (assistant != null && assistant.Visible)
                assistant.DoClose();
            else
                ShowAssistant();
        }

        private void HomeServerTabExtender_VisibleChanged(object sender, EventArgs e)
        {
            if (this.Visible)
                DoSplashScreens();
        }

        private void assistantButton_MouseEnter(object sender, EventArgs e)
        {
            if (assistant != null && assistant.Visible)
                assistantButton.ToolTipText = Resources.AssistantButtonCloseTip;
            else
                assistantButton.ToolTipText = Resources.AssistantButtonStartTip;
        }

        /// <summary>
        /// Skipped once WHSConsoleHelper reports a container as set. Each pass moves one level up
        /// and scans that level's direct children, so the first pass checks the tab's siblings. At
        /// one level, the last matching child wins. The walk stops at the top or at a match; with
        /// no parent, null is stored. Example: for a tab inside a panel inside a form, the panel's
        /// children are scanned first, then the form's.
        /// </summary>
        private void SetTabContainer()
        {
            if (HPAssistant.WHSConsoleHelper.WHSTabContainerSet)
                return;

            TabContainer tabContainer = null;

            if (m_instance != null)
            {
                Control parent = m_instance.Parent;
                Control current = parent;

                if (current != null)
                {
                    do
                    {
                        parent = current;
                        current = current.Parent;

                        foreach (Control child in parent.Controls)
                        {
                            if (child is TabContainer)
                                tabContainer = (TabContainer)child;
                        }
                    } while (current != null && tabContainer == null);
                }

                HPAssistant.WHSConsoleHelper.WHSTabContainer = tabContainer;
            }
        }

        private void HomeServerTabExtender_ParentChanged(object sender, EventArgs e)
        {
            SetTabContainer();
        }
        #endregion Assistant Functions

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Stops the registry watcher so no change callbacks reach a disposed control.
            if (disposing && regMon != null)
                regMon.Stop();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HomeServerTabExtender));
            this.flowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.consoleToolBar1 = new Microsoft.HomeServer.Controls.ConsoleToolBar();
            this.toolStripLabel1 = new System.Windows.Forms.ToolStripLabel();
            this.assistantButton = new System.Windows.Forms.ToolStripButton();
            this.consoleToolBar1.SuspendLayout();
            this.SuspendLayout();
            // 
            // flowLayoutPanel
            // 
            this.flowLayoutPanel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            resources.ApplyResources(this.flowLayoutPanel, "flowLayoutPanel");
            this.flowLayoutPanel.Name = "flowLayoutPanel";
            // 
            // consoleToolBar1
            // 
            resources.ApplyResources(this.consoleToolBar1, "consoleToolBar1");
            this.consoleToolBar1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.consoleToolBar1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripLabel1,
            this.assistantButton});
            this.consoleToolBar1.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.consoleToolBar1.Name = "consoleToolBar1";
            this.consoleToolBar1.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            // 
            // toolStripLabel1
            // 
            resources.ApplyResources(this.toolStripLabel1, "toolStripLabel1");
            this.toolStripLabel1.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.toolStripLabel1.Name = "toolStripLabel1";
            // 
            // assistantButton
            // 
            this.assistantButton.Alignment = System.Windows.Forms.ToolStripItemAlignment.Right;
            this.assistantButton.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.assistantButton.Image = Resources.Assistant;
            resources.ApplyResources(this.assistantButton, "assistantButton");
            this.assistantButton.Name = "assistantButton";
            this.assistantButton.MouseEnter += new System.EventHandler(this.assistantButton_MouseEnter);
            this.assistantButton.Click += new System.EventHandler(this.assistantButton_Click);
            // 
            // HomeServerTabExtender
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.Controls.Add(this.consoleToolBar1);
            this.Controls.Add(this.flowLayoutPanel);
            this.Name = "HomeServerTabExtender";
            this.VisibleChanged += new System.EventHandler(this.HomeServerTabExtender_VisibleChanged);
            this.ParentChanged += new System.EventHandler(this.HomeServerTabExtender_ParentChanged);
            this.consoleToolBar1.ResumeLayout(false);
            this.consoleToolBar1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
