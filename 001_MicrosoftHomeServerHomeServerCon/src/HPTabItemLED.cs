/*
 * Shows a tile whose track bar and two image buttons read and set the value held by LEDBrightness.
 * A hidden theme mode swaps in an LEDTheme, so the same bar picks a running theme index, and it
 * replaces the title, description and image. Shift, Ctrl and Alt held while clicking the server
 * image enter theme mode, and a plain click leaves it. loadLEDStatus pulls the current value into
 * the bar, and trackLED_Scroll pushes the bar value out. Brightness callbacks reload the bar on
 * the UI thread.
 */
using System;
using Microsoft.HomeServer.HomeServerConsoleTab.HP.Properties;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using HPMediaSmartServer;
using HPConfiguration;
using Microsoft.HomeServer.Controls;
using System.Drawing;
using HPControls;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public class HPTabItemLED : HPControls.HPTabItem
    {
        /// <summary>
        /// Created in the Load handler, so loadLEDStatus and trackLED_Scroll must not run before
        /// Load.
        /// </summary>
        private LEDBrightness brightness;

        /// <summary>
        /// Null in normal mode and non-null in theme mode. Every mode-dependent branch in this
        /// class tests this field.
        /// </summary>
        private LEDTheme theme;

        private ServerImage serverImage;
        
        /// <summary>
        /// Hold the title and description saved on entering theme mode, so leaving it can restore
        /// them.
        /// </summary>
        private string oldCaption;
        private string oldText;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox brightLED;
        private System.Windows.Forms.PictureBox darkLED;
        private System.Windows.Forms.TrackBar trackLED;
        private System.Windows.Forms.Label themeLabel;

        public HPTabItemLED()
        {
            InitializeComponent();
        }

        #region Intro Functions
        /// <summary>
        /// In theme mode, the bar and label come from the theme, and the value is written back
        /// through trackLED_Scroll. In normal mode, the bar is moved and written back only when it
        /// differs from the reported brightness, so an unchanged value is not set again.
        /// </summary>
        private void loadLEDStatus()
        {
            if (theme != null)
            {
                    trackLED.Value = theme.RunningTheme;
                    themeLabel.Text = theme.Name;
                    trackLED_Scroll(null,null);
            }
            else
            {
                int brightLevel = brightness.Brightness;

                if (brightLevel != trackLED.Value)
                {
                    trackLED.Value = brightLevel;
                    trackLED_Scroll(null, null);
                }
            }
        }

        /// <summary>
        /// Also called directly with null arguments after code sets Value, because a TrackBar
        /// raises Scroll only for user moves, not for a programmatic Value change.
        /// </summary>
        private void trackLED_Scroll(object sender, EventArgs e)
        {
            if (theme != null)
            {
                theme.RunningTheme = trackLED.Value;
                themeLabel.Text = theme.Name;
            }
            else
                brightness.Brightness = trackLED.Value;
        }

        /// <summary>
        /// In theme mode, position 0 selects the first theme.
        /// </summary>
        private void darkLED_Click(object sender, EventArgs e)
        {
            trackLED.Value = 0;
            trackLED_Scroll(sender, e);
        }

        /// <summary>
        /// Maximum depends on the mode: the designer sets 9, theme mode uses ThemeCount - 1, and
        /// leaving theme mode uses brightness.Maximum.
        /// </summary>
        private void brightLED_Click(object sender, EventArgs e)
        {
            trackLED.Value = trackLED.Maximum;
            trackLED_Scroll(sender, e);
        }
        /// <summary>
        /// theme is cleared so the tile always starts in normal mode. The bar keeps the designer
        /// Maximum of 9 until theme mode has been entered and left once.
        /// </summary>
        private void HPTabItemLED_Load(object sender, EventArgs e)
        {
            this.brightness = new LEDBrightness();
            this.brightness.Changed = new BrightnessChangedCallback(this.BrightnessChanged);
            this.serverImage = new ServerImage(this.itemImage);
            this.theme = null;
            this.loadLEDStatus();
        }

        /// <summary>
        /// The argument is ignored; loadLEDStatus reads the brightness again. Invoke blocks the
        /// callback's thread until the UI thread has updated the bar.
        /// </summary>
        private void BrightnessChanged(int newBrightness)
        {
            if (this.InvokeRequired)
                this.Invoke((ConfigChangedDelegate)delegate { loadLEDStatus(); });
            else
                this.loadLEDStatus();
        }

        /// <summary>
        /// Entering theme mode needs Shift, Ctrl and Alt all held. Each test masks ModifierKeys
        /// with one key, so other held keys do not matter. Leaving theme mode takes any click.
        /// </summary>
        private void itemImage_Click(object sender, EventArgs e)
        {
            if ((Keys.Shift & (ModifierKeys & Keys.Shift)) == Keys.Shift &&
                (Keys.Control & (ModifierKeys & Keys.Control)) == Keys.Control &&
               (Keys.Alt & (ModifierKeys & Keys.Alt)) == Keys.Alt &&
               (theme == null))
                ToggleThemeMode();
            else if (theme != null)
                ToggleThemeMode();
        }

        /// <summary>
        /// Maximum is set before loadLEDStatus so the theme index fits the bar; for example,
        /// ThemeCount 5 gives a range of 0 to 4. The badge image is drawn 1 pixel from the left and
        /// 1 pixel above the bottom of the current image. Leaving theme mode restores the saved
        /// texts, redraws the server image and reloads the brightness into the bar.
        /// </summary>
        private void ToggleThemeMode()
        {
            if (theme == null)
            {
                theme = new LEDTheme(false);
                themeLabel.Visible = true;
                trackLED.Maximum = theme.ThemeCount - 1;

                this.oldCaption = this.itemTitle.Caption;
                this.oldText = this.itemDescription.Text;
                this.itemTitle.Caption = Resources.ThemeTitle;
                this.itemDescription.Text = Resources.ThemeDescription;
                this.serverImage.DrawImage(Resources.Egg, 1, this.itemImage.Image.Height - Resources.Egg.Height - 1);
                this.itemImage.Refresh();

                loadLEDStatus();
            }
            else
            {
                theme = null;
                themeLabel.Visible = false;
                trackLED.Maximum = brightness.Maximum;

                this.itemTitle.Caption = this.oldCaption;
                this.itemDescription.Text = this.oldText;
                this.serverImage.Refresh();
                loadLEDStatus();
            }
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemLED));
            this.brightLED = new System.Windows.Forms.PictureBox();
            this.darkLED = new System.Windows.Forms.PictureBox();
            this.trackLED = new System.Windows.Forms.TrackBar();
            this.themeLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
            this.controlPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.brightLED)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.darkLED)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackLED)).BeginInit();
            this.SuspendLayout();
            // 
            // itemImage
            // 
            this.itemImage.Image = Resources.ServerImage;
            resources.ApplyResources(this.itemImage, "itemImage");
            this.itemImage.Click += new System.EventHandler(this.itemImage_Click);
            // 
            // itemTitle
            // 
            resources.ApplyResources(this.itemTitle, "itemTitle");
            // 
            // controlPanel
            // 
            this.controlPanel.Controls.Add(this.themeLabel);
            this.controlPanel.Controls.Add(this.brightLED);
            this.controlPanel.Controls.Add(this.darkLED);
            this.controlPanel.Controls.Add(this.trackLED);
            // 
            // itemDescription
            // 
            resources.ApplyResources(this.itemDescription, "itemDescription");
            // 
            // brightLED
            // 
            this.brightLED.Image = Resources.light_bright;
            resources.ApplyResources(this.brightLED, "brightLED");
            this.brightLED.Name = "brightLED";
            this.brightLED.TabStop = false;
            this.brightLED.Click += new System.EventHandler(this.brightLED_Click);
            // 
            // darkLED
            // 
            this.darkLED.Image = Resources.light_dim;
            resources.ApplyResources(this.darkLED, "darkLED");
            this.darkLED.Name = "darkLED";
            this.darkLED.TabStop = false;
            this.darkLED.Click += new System.EventHandler(this.darkLED_Click);
            // 
            // trackLED
            // 
            resources.ApplyResources(this.trackLED, "trackLED");
            this.trackLED.Cursor = System.Windows.Forms.Cursors.Default;
            this.trackLED.LargeChange = 1;
            this.trackLED.Maximum = 9;
            this.trackLED.Name = "trackLED";
            this.trackLED.Value = 4;
            this.trackLED.Scroll += new System.EventHandler(this.trackLED_Scroll);
            // 
            // themeLabel
            // 
            resources.ApplyResources(this.themeLabel, "themeLabel");
            this.themeLabel.Name = "themeLabel";
            // 
            // HPTabItemLED
            // 
            resources.ApplyResources(this, "$this");
            this.Name = "HPTabItemLED";
            this.Load += new System.EventHandler(this.HPTabItemLED_Load);
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
            this.controlPanel.ResumeLayout(false);
            this.controlPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.brightLED)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.darkLED)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackLED)).EndInit();
            this.ResumeLayout(false);
        }
    }


}
