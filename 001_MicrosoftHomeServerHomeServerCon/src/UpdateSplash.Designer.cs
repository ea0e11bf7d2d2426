namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    partial class UpdateSplash
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateSplash));
            this.panel1 = new System.Windows.Forms.Panel();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.hpButton1 = new HPControls.HPButton();
            this.msgLabel = new System.Windows.Forms.Label();
            this.bannerLabel = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BackgroundImage = Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties.Resources.Background_SanJuan;
            this.panel1.Controls.Add(this.linkLabel1);
            this.panel1.Controls.Add(this.hpButton1);
            this.panel1.Controls.Add(this.msgLabel);
            this.panel1.Controls.Add(this.bannerLabel);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // linkLabel1
            // 
            resources.ApplyResources(this.linkLabel1, "linkLabel1");
            this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
            this.linkLabel1.CausesValidation = false;
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabStop = true;
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // hpButton1
            // 
            resources.ApplyResources(this.hpButton1, "hpButton1");
            this.hpButton1.Name = "hpButton1";
            this.hpButton1.UseVisualStyleBackColor = true;
            this.hpButton1.Click += new System.EventHandler(this.hpButton1_Click);
            // 
            // msgLabel
            // 
            this.msgLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.msgLabel, "msgLabel");
            this.msgLabel.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.msgLabel.Name = "msgLabel";
            // 
            // bannerLabel
            // 
            this.bannerLabel.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.bannerLabel, "bannerLabel");
            this.bannerLabel.ForeColor = System.Drawing.SystemColors.ActiveCaption;
            this.bannerLabel.Name = "bannerLabel";
            // 
            // UpdateSplash
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.panel1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "UpdateSplash";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Splash_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Panel panel1;
        private HPControls.HPButton hpButton1;
        private System.Windows.Forms.Label bannerLabel;
        private System.Windows.Forms.Label msgLabel;
        private System.Windows.Forms.LinkLabel linkLabel1;
    }
}
