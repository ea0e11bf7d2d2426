/*
 * Runs a borderless, topmost step-by-step panel. The constructor builds a fixed list of
 * IAssistantStep objects and a row of small picture-box buttons that mirror them. UpdateStep
 * copies the current step's icon, title, text, help link and configure button into the labels. The
 * current step index and the Show and Restart flags are kept under one registry key. While the
 * form is visible, a registry monitor on that key calls RefreshAssistant, and so do config-change
 * notifications; it updates the completion icons and redraws the current step. When the current
 * step newly turns complete, a two-second one-shot timer moves on to the first step not recorded
 * as complete.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Timers;
using HPAssistant;

using Timer = System.Timers.Timer;

using Microsoft.HomeServer.Extensibility;
using Microsoft.HomeServer.Controls;

using HPConfiguration;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class Assistant : Form, IConfigChangeListener
    {
        private const string AssistantRegKey =
            KeyNames.REG_HPMSS_ASSISTANT;

        /// <summary>
        /// Each nav button is 16 by 16 pixels. BuildNavPanel also uses this width as the spacing
        /// between buttons.
        /// </summary>
        private Size navButtonSize = new Size(16, 16);
        /// <summary>
        /// This array is parallel to steps: index i is the button for steps[i]. BuildNavPanel
        /// creates it.
        /// </summary>
        private Control[] stepButtons;
        /// <summary>
        /// Holds the completion state last recorded for each step, parallel to steps. UpdateStep
        /// compares it with the live IsComplete to notice a step that has just been finished.
        /// </summary>
        private bool[] stepCompleted;

        /// <summary>
        /// -1 means the value has not yet been read from the registry. Methods that read this field
        /// directly depend on UpdateStep, called from the constructor, having loaded it through
        /// CurrentStep first.
        /// </summary>
        private int currentStep = -1;
        private IniFile ini;
        private HpAppLog log;

        private List<IAssistantStep> steps;

        /// <summary>
        /// mouseOver is the nav button under the pointer and focusControl is the one with focus.
        /// stepPaintBox chooses each button's border colour from these two.
        /// </summary>
        private Control mouseOver;
        private Control focusControl;

        /// <summary>
        /// Null whenever no automatic advance is pending.
        /// </summary>
        private Timer nextStepTimer;
        RegistryMonitor regMon;

        private System.ComponentModel.IContainer components;
        private Panel AssistantPanel;
        private Label stepTitle;
        private Label stepText;
        private Button closeButton;
        private LinkLabel stepHelpLink;
        private Panel panel2;
        private Label stepStatusText;
        private PictureBox pictureBox1;
        private Panel navPanel;
        private Panel panel3;
        private PictureBox stepIcon;
        private ToolTip toolTip;
        private Label taskLabel;
        private HPButton configureButton;

        public Assistant()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // Must run after InitializeComponent, because BuildNavPanel and UpdateStep size and
            // fill designer controls such as navPanel and taskLabel.
            InitializeAssistant();
            ini = new IniFile(this);
            log = new HpAppLog("Setup Assistant");
        }

        public static bool ShowAssistant
        {
            get
            {
                // Returns true when the Show value is missing. Assistant_VisibleChanged and
                // Assistant_FormClosed write it.
                return RegistryHelper.GetBoolValue(AssistantRegKey, "Show", true);
            }
        }

        #region steps
        private int CurrentStep
        {
            // Reads Step from the registry only on first use, defaulting to 0. The setter writes
            // through to the registry, so the chosen step is restored the next time the form is
            // created.
            get
            {
                if (currentStep < 0)
                {
                    currentStep = RegistryHelper.GetIntValue(AssistantRegKey, "Step",
                        0);
                }
                return currentStep;
            }
            set
            {
                currentStep = value;
                RegistryHelper.SetIntValue(AssistantRegKey, "Step",
                    currentStep);
            }
        }

        /// <summary>
        /// Initialize the Assistant form. Find our current step
        /// etc.
        /// </summary>
        private void InitializeAssistant()
        {
            // Seven steps always result: five fixed steps, then either PVConnect or
            // MediaStreaming, then LearnMore last. The order sets each button's number and the "n
            // of m" title, and the last position matters because UpdateStep and the timer treat
            // the final step specially.
            steps = new List<IAssistantStep>(10);
            steps.Add(new HPUpdate(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));
            steps.Add(new UserAccounts(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));
            steps.Add(new RemoteAccess(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));
            steps.Add(new WebShare(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));
            steps.Add(new AddIns(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));

            if (HPAssistant.Diagnostics.PVConnect.IsInstalled)
            {
                steps.Add(new PVConnect(
                    HomeServerTabExtender.GetInstance().GetConsoleServices()));
            }
            else
            {
                steps.Add(new MediaStreaming(
                    HomeServerTabExtender.GetInstance().GetConsoleServices()));
            }

            steps.Add(new LearnMore(
                HomeServerTabExtender.GetInstance().GetConsoleServices()));
            // BuildNavPanel must run before UpdateStep, which indexes stepButtons and
            // stepCompleted.
            BuildNavPanel();
            UpdateStep();
        }

        private int StepFromButton(Control b)
        {
            // Uses a linear search by reference. It returns -1 for a control that is not a step
            // button, and stepTooltip then falls back to the current step.
            for (int i = 0; i < steps.Count; ++i)
            {
                if (stepButtons[i] == b)
                {
                    return i;
                }
            }
            return -1;
        }

        #region nav panel
        /// <summary>
        /// Callback for painting step buttons.
        /// </summary>
        private void stepPaintBox(object sender, PaintEventArgs pe)
        {
            Control sb = (Control)sender;
            // Each button gets a 2-pixel border around its clip rectangle. Focus colour takes
            // priority over hover colour. Otherwise the border is drawn in the panel's back
            // colour, which wipes out a border drawn earlier.
            if (sb == focusControl)
            {
                SolidBrush brush = new SolidBrush(SystemColors.ActiveCaption);
                Pen p = new Pen(brush, 2);

                Rectangle rec = pe.ClipRectangle;
                pe.Graphics.DrawRectangle(p, rec);                
                p.Dispose();
                brush.Dispose();
            }
            else if (mouseOver == (Control)sender)
            {
                SolidBrush brush = 
                    new SolidBrush(SystemColors.InactiveCaption);
                Pen p = new Pen(brush, 2);

                Rectangle rec = pe.ClipRectangle;
                pe.Graphics.DrawRectangle(p, rec);
                p.Dispose();
                brush.Dispose();
            }
            else
            {
                SolidBrush brush = new SolidBrush(AssistantPanel.BackColor);
                Pen p = new Pen(brush, 2);

                Rectangle rec = pe.ClipRectangle;
                pe.Graphics.DrawRectangle(p, rec);
                p.Dispose();
                brush.Dispose();
            }
        }

        /// <summary>
        /// Create a step button
        /// </summary>
        private Control CreateButton(string name, Image image, Point location)
        {
            // The step button is a PictureBox whose image is zoomed to 16 by 16. Hover, focus,
            // click and paint events all go to the nav-panel callbacks.
            Control b = new PictureBox();
            b.Size = navButtonSize;
            b.Location = location;
            b.Name = name;

            b.MouseHover += new EventHandler(stepTooltip);
            b.MouseEnter += new EventHandler(stepMouseEnter);
            b.MouseLeave += new EventHandler(stepMouseLeave);
            b.GotFocus   += new EventHandler(stepGotFocus);
            b.LostFocus  += new EventHandler(stepLostFocus);
            b.Click      += new EventHandler(stepClicked);
            b.Paint      += new PaintEventHandler(stepPaintBox);

            b.BackgroundImage = image;
            b.BackgroundImageLayout = ImageLayout.Zoom;

            return b;
        }

        private void SetImage(Control c, Image image)
        {
            try
            {
                // Any exception from this assignment is swallowed, so the control keeps whatever
                // image it had before.
                c.BackgroundImage = image;
            }
            catch
            {
                // e.g. background painter probing for the
                // background image property.
                // Our invalidate handling should prevent recursion.
            }
        }

        private void BuildNavPanel()
        {
            // The panel holds one 16-pixel slot per step plus the task label plus 2 pixels. With
            // seven steps and a 60-pixel label it is 112 + 60 + 2 = 174 wide and 18 high.
            navPanel.Size = new Size(
                (navButtonSize.Width) * steps.Count + taskLabel.Width + 2,
                navButtonSize.Height + 2);

            // Anchors the panel to the bottom-right of AssistantPanel with a 4-pixel right margin.
            int leftEdge = AssistantPanel.Width - navPanel.Width - 4;
            int topEdge = AssistantPanel.Height - navPanel.Height;
          
            navPanel.Location = new Point(leftEdge, topEdge);
                
            taskLabel.Location = new Point(0, 0);
            taskLabel.Size = new Size(taskLabel.Width, navPanel.Height);

            stepButtons = new Control[steps.Count];
            stepCompleted = new bool[steps.Count];
      
            for (int i = 0; i < steps.Count; ++i)
            {
                // Button i sits at x = taskLabel.Width + 3 + 16 * i, and its name is one-based.
                // With a 60-pixel label, i = 2 becomes "Step3Button" at x = 95.
                stepButtons[i] = CreateButton(
                    "Step" + (i + 1).ToString() + "Button",
                    Properties.Resources.YellowCircle,
                    new Point(taskLabel.Width + 3
                        + (navButtonSize.Width) * i, 0));
                // Seeding from IsComplete here means steps already finished at start-up never
                // count as newly completed, so they never start the auto-advance timer.
                if (steps[i].IsComplete)
                {
                    stepCompleted[i] = true;
                    SetImage(stepButtons[i], Properties.Resources.GreenCheck);
                }
                else
                {
                    stepCompleted[i] = false;
                }
                navPanel.Controls.Add(stepButtons[i]);
            }
        }
        #endregion

        public void DoClose()
        {
            // Only the first close, while Restart is false or missing, sets Restart and shows the
            // informational message. Every later close skips straight to Close.
            bool restart
                = RegistryHelper.GetBoolValue(AssistantRegKey, "Restart", false);
            if (!restart)
            {
                RegistryHelper.SetBoolValue(AssistantRegKey, "Restart", true);
            
                // The invisible CenteringForm is shown and focused before the message box and
                // closed after it, whichever of the two message-box calls succeeds.
                Form f = CenteringForm();
                try
                {         
                    QMessageBox.Show(Properties.Resources.RestartAssistantMsg.Replace("\\n", "\n"),
                        Properties.Resources.AssistantTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch
                {
                    // Exception running under the MCPC code.
                    //  No QMessageBox support there it seems.
                    MessageBox.Show(Properties.Resources.RestartAssistantMsg.Replace("\\n", "\n"),
                        Properties.Resources.AssistantTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                f.Close();
            }
            Close();
        }
        
        /// <summary>
        /// Minimize the Assistant, clear the registry flags, etc.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            DoClose();
        }

        /// <summary>
        /// Update nav panel label and button colors to reflect
        /// their completion states.
        /// </summary>
        private void UpdateNavPanel()
        {
            // Images always follow the live IsComplete. stepCompleted changes only for steps other
            // than the current one, so a change in the current step is left for UpdateStep to
            // detect; RefreshAssistant calls UpdateStep right after this method.
            for (int i = 0; i < steps.Count; ++i)
            {
                Control b = stepButtons[i];
                if (steps[i].IsComplete)
                {
                    SetImage(b, Properties.Resources.GreenCheck);
                    if ((i != currentStep) && (!stepCompleted[i]))
                    {
                        stepCompleted[i] = true;
                    }
                }
                else
                {
                    // restore color if we temporarily
                    // turned off the light?
                    if ((i != currentStep) && (stepCompleted [i]))
                    {
                        stepCompleted[i] = false;
                    }

                    SetImage(b, Properties.Resources.YellowCircle);
                }

                // Refresh repaints at once, so the new image and the border appear together.
                b.Refresh();
            }
        }

        #region nextStepTimer
        private void StartNextStepTimer()
        {
            nextStepTimer = new Timer();
            // With AutoReset false the timer fires once. Setting SynchronizingObject to this runs
            // Elapsed on the form's UI thread, so the tick can touch controls.
            nextStepTimer.AutoReset = false;
            nextStepTimer.Interval = 2 * 1000; // scroll on after 2 s
            nextStepTimer.SynchronizingObject = this;
            nextStepTimer.Elapsed += new ElapsedEventHandler(nextStepTimer_Tick);
            nextStepTimer.Start();
        }

        private void nextStepTimer_Tick(object sender,
            ElapsedEventArgs e)
        {
            // Releases the one-shot timer and clears the field before moving on.
            StopNextStepTimer();

            // Selects the first step recorded as incomplete, or the last step if all are recorded
            // complete. For example, states [T, T, F, ...] select index 2; with all seven true the
            // loop reaches i = 6 and stops there.
            for (int i = 0; i < steps.Count; ++i)
            {
                if (!stepCompleted[i] ||
                    (i == (steps.Count - 1)))
                {
                    CurrentStep = i;
                    UpdateStep();
                    return;
                }
            }
        }

        /// <summary>
        /// Stop the Next Step timer (e.g. the next step was
        /// manually selected, so we don't want to move away from
        /// it automatically.
        /// </summary>
        private void StopNextStepTimer()
        {
            if (nextStepTimer != null)
            {
                nextStepTimer.Stop();
                nextStepTimer.Dispose();
                nextStepTimer = null;
            }
        }
        #endregion

        public bool AllStepsComplete()
        {
            // Checks each step's live IsComplete rather than stepCompleted. An empty list would
            // count as all complete.
            for (int i = 0; i < steps.Count; ++i)
            {
                if (!steps[i].IsComplete)
                {
                    return false;
                }
            }
            return true;
        }


        private void UpdateStep()
        {
            // Goes through the CurrentStep property, so the first call loads the step index from
            // the registry.
            IAssistantStep s = this.steps[CurrentStep];

            stepIcon.BackgroundImage = s.Icon;
            // The displayed number is one-based. For example, index 2 of seven steps formats as 3
            // and 7, followed by the step's title.
            stepTitle.Text = string.Format(
                Properties.Resources.AssistantTitleFmt,
                (currentStep + 1), steps.Count, s.Title);
            stepText.Text = s.Text;
            stepHelpLink.Text = s.HelpString;
            configureButton.Visible = s.CanConfigure;
            configureButton.Enabled = s.ConfigureEnabled;
            configureButton.Text = s.ConfigureLabel;

            // The final step shows the overall completion message, or nothing. Every other step
            // shows its own StatusText, and a null or empty status becomes empty text.
            if ((currentStep + 1) == steps.Count)
            {
                bool allComplete = AllStepsComplete();
                if (allComplete)
                {
                    stepStatusText.Text = Properties.Resources.AssistantCompleteTxt;
                }
                else
                {
                    stepStatusText.Text = string.Empty;
                }
            }
            else
            {
                string status = s.StatusText;
                if ((status != null) && (status.Length > 0))
                {
                    stepStatusText.Text = status;
                }
                else
                {
                    stepStatusText.Text = string.Empty;
                }
            }

            stepButtons[currentStep].Focus();
            // Calling the handler directly sets focusControl and repaints even when Focus cannot
            // give the control focus, for instance before the form is shown.
            stepGotFocus(stepButtons[currentStep], null);

            bool complete = s.IsComplete;
            
            // a step changed completion state?
            if (!stepCompleted[currentStep])
            {
                if (complete)
                {
                    stepCompleted[currentStep] = true;

                    // Step is completed now, update the state
                    // of the nav panel, go to the next step
                    // automatically after a while.
                    StartNextStepTimer();
                }
            }
        }
        #endregion

        #region nav panel callbacks
        private void stepTooltip(object sender, EventArgs e)
        {
            Control b = (Control)sender;
            int i = StepFromButton(b);

            if (i < 0)
            {
                i = currentStep;
            }
            // The tooltip appears 2 pixels above the button and stays for 3 seconds. For a
            // 16-pixel button the y offset is -18.
            toolTip.Show(steps[i].Title, b, 0, -2 - b.Height, 3000);
        }

        private void stepMouseEnter(object sender, EventArgs e)
        {
            mouseOver = (Control)sender;
            // Repaints straight away so the hover border appears without waiting for an
            // invalidate.
            mouseOver.Refresh();
        }

        private void stepMouseLeave(object sender, EventArgs e)
        {
            // Clears the hover only if the pointer is leaving the control being tracked, but
            // always repaints the sender so its border is wiped.
            if (mouseOver == (Control)sender)
            {
                mouseOver = null;
            }
            ((Control)sender).Refresh();
        }

        private void stepGotFocus(object sender, EventArgs e)
        {
            Control c = (Control)sender;
            focusControl = c;
            c.Invalidate();
            // Refreshing the whole panel also repaints the button that lost focus, erasing its old
            // focus border.
            navPanel.Refresh();
        }

        private void stepLostFocus(object sender, EventArgs e)
        {
            Control c = (Control)sender;
            if (focusControl == c)
            {
                focusControl = null;
                c.Invalidate();
            }
            navPanel.Refresh();
        }

        private void stepClicked(object sender, EventArgs e)
        {
            // Stops any pending automatic advance first, so it cannot override the step the user
            // picked.
            StopNextStepTimer();

            int i = StepFromButton((Control)sender);
            if (i >= 0)
            {
                CurrentStep = i;
                UpdateStep();
            }
        }

        /// <summary>
        /// Give clicked link to Console's help system
        /// </summary>
        private void stepHelpLink_LinkClicked(object sender,
            LinkLabelLinkClickedEventArgs e)
        {
            IConsoleServices cs =
                HomeServerTabExtender.GetInstance().GetConsoleServices();
            // Reads the help file and topic of the current step. Nothing opens when the console
            // services are null.
            string helpFile = steps[currentStep].HelpFile;
            string helpTopic = steps[currentStep].HelpLink;
            if (cs != null)
            {
                cs.OpenHelp(helpFile, helpTopic);
            }
        }
        #endregion

        /// <summary>
        ///  Build an invisible form to act as the Console's main
        ///  form to give to configuration code that opens message
        ///  boxes and the like.
        /// </summary>
        public static Form CenteringForm()
        {
            // Builds a fully transparent form with no border, no icon and no taskbar entry. It is
            // shown first and then centred on the primary working area, for example (1024 - 300) /
            // 2 = 362. The caller must Close it.
            Form f = new Form();
            f.StartPosition = FormStartPosition.Manual;
            f.ShowInTaskbar = false;
            f.SizeGripStyle = SizeGripStyle.Hide;
            f.AutoSize = false;
            f.FormBorderStyle = FormBorderStyle.None;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowIcon = false;
            f.Opacity = 0f; // no images of this at all
            f.Show();
            
            Rectangle screenRect = Screen.PrimaryScreen.WorkingArea;
            int cX = (screenRect.Width - f.Width) / 2;
            int cY = (screenRect.Height - f.Height) / 2;
            f.SetDesktopLocation(cX, cY);
            f.Focus();
            return f;
        }

        /// <summary>
        /// Call the current step's configuration method.
        /// </summary>
        private void configureButton_Click(object sender, EventArgs e)
        {
            // Does nothing for a step that cannot configure. When Configure returns true, the
            // Assistant closes through the same path as the close button, DoClose.
            if (steps[currentStep].CanConfigure)
            {
                HomeServerTabExtender h = HomeServerTabExtender.GetInstance();
                if (h.TopLevelControl != null)
                {
                    // Non-modal dialogs leave this very confused.
                    h.TopLevelControl.Focus();
                }

                Form f = CenteringForm();
                // The invisible centring form exists only for the length of the Configure call.
                bool didConfigure = steps[currentStep].Configure();
                f.Close();

                if (didConfigure)
                {
                    closeButton_Click(sender, e);
                }
            }
        }

        #region registry monitor
        private void StartRegistryMonitor()
        {
            // The monitor is created once and reused, then started only if it is not already
            // running. Repeated show and hide cycles therefore share one monitor.
            if (regMon == null)
            {
                regMon = RegistryHelper.MonitorKey(AssistantRegKey,
                    new EventHandler(RefreshAssistant));
            }
            if (!(regMon.IsMonitoring))
            {
                regMon.Start();
            }
        }

        private void RefreshAssistant(object sender, EventArgs e)
        {
            // BeginInvoke, not Invoke: hiding the window waits for the monitor's thread to end.
            if (this.InvokeRequired)
                this.BeginInvoke(new ConfigChangedDelegate(RefreshAssistant));
            else RefreshAssistant();
        }

        private void RefreshAssistant()
        {
            // The nav panel is updated before the step, so UpdateStep still sees the current
            // step's old stepCompleted entry and can start the auto-advance timer.
            UpdateNavPanel();
            UpdateStep();
        }
        
        private void StopRegistryMonitor()
        {
            // Stops the monitor but keeps the object, so StartRegistryMonitor can restart it when
            // the form is shown again.
            if ((regMon != null) && (regMon.IsMonitoring))
            {
                regMon.Stop();
            }
        }
        #endregion

        private void Assistant_VisibleChanged(object sender, EventArgs e)
        {
            // The registry key is watched only while the form is visible, and the Show value
            // mirrors the form's visibility.
            if (this.Visible)
            {
                StartRegistryMonitor();
            }
            else
            {
                StopRegistryMonitor();
            }
            RegistryHelper.SetBoolValue(AssistantRegKey, "Show", this.Visible);
        }

        private void Assistant_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Show is cleared on close whatever the form's visibility was.
            RegistryHelper.SetBoolValue(AssistantRegKey, "Show", false);
            StopRegistryMonitor();
        }

        public void ConfigChanged(HPConfiguration.ConfigChangeEvent ce)
        {
            // Config-change notifications may arrive on another thread. The synchronous Invoke
            // blocks the caller until the refresh has run on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new ConfigChangedDelegate(RefreshAssistant));
            }
            else
            {
                RefreshAssistant();
            }
        }

        private void stepIcon_Paint(object sender, PaintEventArgs e)
        {
            // Overlays a green check or yellow circle at the icon's bottom-left, at its natural
            // size. A 48-pixel-high icon with a 16-pixel badge puts the badge at y = 32.
            IAssistantStep s = this.steps[currentStep];
            Control stepControl = (Control)sender;
            Bitmap statusIcon;
            if (s.IsComplete)
            {
                statusIcon = Properties.Resources.GreenCheck;
            }
            else
            {
                statusIcon = Properties.Resources.YellowCircle;
            }

            Graphics g = e.Graphics;
            Rectangle iconTarget = new Rectangle(0,
                stepControl.Height - statusIcon.Height,
                statusIcon.Width, statusIcon.Height);
            g.DrawImage(statusIcon, iconTarget,
                0, 0, statusIcon.Width, statusIcon.Height,
                GraphicsUnit.Pixel);
        }

        private void Assistant_Load(object sender, EventArgs e)
        {
            // Put ourselves at the bottom middle of the screen
            int left, top;

            // Centres the form horizontally and sets it 2 pixels above the bottom of the working
            // area. For example, a 740-high area and a 120-high form give top = 618.
            Rectangle screenRect = Screen.PrimaryScreen.WorkingArea;
            left = ((screenRect.Width - this.Width) / 2) + 1;
            top = (screenRect.Height - this.Height) - 2;
            SetDesktopLocation(left, top);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // components owns the ToolTip created in InitializeComponent.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes and positions for the controls come from the form's resources through
        /// ApplyResources. The step buttons are not built here; BuildNavPanel adds them to navPanel
        /// later.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(Assistant));
            this.AssistantPanel = new Panel();
            this.configureButton = new HPButton();
            this.navPanel = new Panel();
            this.taskLabel = new Label();
            this.stepStatusText = new Label();
            this.panel2 = new Panel();
            this.pictureBox1 = new PictureBox();
            this.stepText = new Label();
            this.stepTitle = new Label();
            this.stepHelpLink = new LinkLabel();
            this.closeButton = new Button();
            this.stepIcon = new PictureBox();
            this.panel3 = new Panel();
            this.toolTip = new ToolTip(this.components);
            this.AssistantPanel.SuspendLayout();
            this.navPanel.SuspendLayout();
            this.panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // AssistantPanel
            // 
            this.AssistantPanel.BackColor = Color.Transparent;
            this.AssistantPanel.BackgroundImage = Properties.Resources.AssistantBG;
            resources.ApplyResources(this.AssistantPanel, "AssistantPanel");
            this.AssistantPanel.BorderStyle = BorderStyle.FixedSingle;
            this.AssistantPanel.Controls.Add(this.configureButton);
            this.AssistantPanel.Controls.Add(this.navPanel);
            this.AssistantPanel.Controls.Add(this.stepStatusText);
            this.AssistantPanel.Controls.Add(this.panel2);
            this.AssistantPanel.Controls.Add(this.closeButton);
            this.AssistantPanel.Controls.Add(this.stepIcon);
            this.AssistantPanel.Name = "AssistantPanel";
            // 
            // configureButton
            // 
            resources.ApplyResources(this.configureButton, "configureButton");
            this.configureButton.Name = "configureButton";
            this.configureButton.UseVisualStyleBackColor = true;
            this.configureButton.Click += new EventHandler(this.configureButton_Click);
            // 
            // navPanel
            // 
            resources.ApplyResources(this.navPanel, "navPanel");
            this.navPanel.BackColor = Color.Transparent;
            this.navPanel.Controls.Add(this.taskLabel);
            this.navPanel.Name = "navPanel";
            // 
            // taskLabel
            // 
            resources.ApplyResources(this.taskLabel, "taskLabel");
            this.taskLabel.Name = "taskLabel";
            // 
            // stepStatusText
            // 
            this.stepStatusText.BackColor = Color.Transparent;
            this.stepStatusText.ForeColor = SystemColors.ActiveCaption;
            resources.ApplyResources(this.stepStatusText, "stepStatusText");
            this.stepStatusText.Name = "stepStatusText";
            // 
            // panel2
            // 
            this.panel2.BackColor = Color.Transparent;
            this.panel2.Controls.Add(this.pictureBox1);
            this.panel2.Controls.Add(this.stepText);
            this.panel2.Controls.Add(this.stepTitle);
            this.panel2.Controls.Add(this.stepHelpLink);
            resources.ApplyResources(this.panel2, "panel2");
            this.panel2.Name = "panel2";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Properties.Resources.HelpIcon;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // stepText
            // 
            this.stepText.ForeColor = SystemColors.ActiveCaption;
            resources.ApplyResources(this.stepText, "stepText");
            this.stepText.Name = "stepText";
            // 
            // stepTitle
            // 
            resources.ApplyResources(this.stepTitle, "stepTitle");
            this.stepTitle.ForeColor = SystemColors.ActiveCaption;
            this.stepTitle.Name = "stepTitle";
            // 
            // stepHelpLink
            // 
            resources.ApplyResources(this.stepHelpLink, "stepHelpLink");
            this.stepHelpLink.Name = "stepHelpLink";
            this.stepHelpLink.TabStop = true;
            this.stepHelpLink.LinkClicked +=
                new LinkLabelLinkClickedEventHandler(this.stepHelpLink_LinkClicked);
            // 
            // closeButton
            // 
            this.closeButton.BackgroundImage = Properties.Resources.CloseImage;
            resources.ApplyResources(this.closeButton, "closeButton");
            this.closeButton.FlatAppearance.BorderSize = 0;
            this.closeButton.Name = "closeButton";
            this.closeButton.TabStop = false;
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new EventHandler(this.closeButton_Click);
            // 
            // stepIcon
            // 
            resources.ApplyResources(this.stepIcon, "stepIcon");
            this.stepIcon.Name = "stepIcon";
            this.stepIcon.TabStop = false;
            this.stepIcon.Paint += new PaintEventHandler(this.stepIcon_Paint);
            // 
            // panel3
            // 
            resources.ApplyResources(this.panel3, "panel3");
            this.panel3.Name = "panel3";
            // 
            // Assistant
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.LightGoldenrodYellow;
            this.Controls.Add(this.AssistantPanel);
            this.ForeColor = SystemColors.ControlText;
            this.FormBorderStyle = FormBorderStyle.None;
            this.IsMdiContainer = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Assistant";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.Load += new EventHandler(this.Assistant_Load);
            this.VisibleChanged += new EventHandler(this.Assistant_VisibleChanged);
            this.FormClosed += new FormClosedEventHandler(this.Assistant_FormClosed);
            this.AssistantPanel.ResumeLayout(false);
            this.AssistantPanel.PerformLayout();
            this.navPanel.ResumeLayout(false);
            this.navPanel.PerformLayout();
            this.panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.stepIcon)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
