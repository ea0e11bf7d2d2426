/*
 * Shows a topmost banner form with no control box. When it loads, it fills its message label from
 * a resource string and centres itself on the primary screen's working area. Its one button sets
 * SplashMode.Mode to NoSplash and then closes the form.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using HPConfiguration;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    /// <summary>
    /// Banner page for the HP Server Setup Assistant. Meant to
    /// be displayed on first installation, or when explicitly asked
    /// for by the user.
    /// </summary>
    public class AssistantSplash : Form
    {
        private System.ComponentModel.IContainer components;
        private Panel panel1;
        private HPButton hpButton1;
        private Label bannerLabel;
        private Label msgLabel;

        public AssistantSplash()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void SetLabel(string msg)
        {
            // The resource text stores line breaks as a backslash followed by n. Turning each pair
            // into a real newline makes the label break lines where the resource marks them.
            msgLabel.Text = msg.Replace("\\n", "\n");
        }

        private void hpButton1_Click(object sender, EventArgs e)
        {
            SplashMode.Mode = SplashMode.Modes.NoSplash;
            Close();
        }

        private void AssistantSplash_Load(object sender, EventArgs e)
        {
            SetLabel(Properties.Resources.msgAssistantSplash);
            int left, top;

            Rectangle screenRect = Screen.PrimaryScreen.WorkingArea;
            // The form is centred and then shifted one pixel. For example, a 1024-wide working
            // area and a 400-wide form give left = 312 + 1 = 313.
            left = ((screenRect.Width - this.Width) / 2) + 1;
            top = ((screenRect.Height - this.Height) / 2 ) + 1;
            SetDesktopLocation(left, top);
        }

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
            System.ComponentModel.ComponentResourceManager resources =
                new System.ComponentModel.ComponentResourceManager(typeof(AssistantSplash));
            this.panel1 = new Panel();
            this.hpButton1 = new HPButton();
            this.msgLabel = new Label();
            this.bannerLabel = new Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = Properties.Resources.Background_SanJuan;
            this.panel1.Controls.Add(this.hpButton1);
            this.panel1.Controls.Add(this.msgLabel);
            this.panel1.Controls.Add(this.bannerLabel);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // hpButton1
            // 
            resources.ApplyResources(this.hpButton1, "hpButton1");
            this.hpButton1.Name = "hpButton1";
            this.hpButton1.UseVisualStyleBackColor = true;
            this.hpButton1.Click += new EventHandler(this.hpButton1_Click);
            // 
            // msgLabel
            // 
            this.msgLabel.BackColor = Color.Transparent;
            resources.ApplyResources(this.msgLabel, "msgLabel");
            this.msgLabel.ForeColor = SystemColors.ActiveCaption;
            this.msgLabel.Name = "msgLabel";
            // 
            // bannerLabel
            // 
            this.bannerLabel.BackColor = Color.Transparent;
            resources.ApplyResources(this.bannerLabel, "bannerLabel");
            this.bannerLabel.ForeColor = SystemColors.ActiveCaption;
            this.bannerLabel.Name = "bannerLabel";
            // 
            // AssistantSplash
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AssistantSplash";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.TopMost = true;
            this.Load += new EventHandler(this.AssistantSplash_Load);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
