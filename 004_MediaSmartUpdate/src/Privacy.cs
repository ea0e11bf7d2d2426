/*
 * Read-only, scrolling statement dialog whose text, sizes and layout come from the form's
 * resources; Close or Enter closes it.
 */
namespace MediaSmartUpdate {
    using System;
    using System.Windows.Forms;

    /// <summary>
    /// Shows the privacy statement for the software update check; Close ends the dialog.
    /// </summary>
    public class Privacy : Form {

        private System.Windows.Forms.TextBox txtStatement;
        private HPControls.HPButton btnClose;

        public Privacy() {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, EventArgs e) {
            Close();
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Privacy));
            this.txtStatement = new System.Windows.Forms.TextBox();
            this.btnClose = new HPControls.HPButton();
            this.SuspendLayout();
            // 
            // txtStatement
            // 
            resources.ApplyResources(this.txtStatement, "txtStatement");
            this.txtStatement.Multiline = true;
            this.txtStatement.Name = "txtStatement";
            this.txtStatement.ReadOnly = true;
            this.txtStatement.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.Name = "btnClose";
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // Privacy
            // 
            resources.ApplyResources(this, "$this");
            this.AcceptButton = this.btnClose;
            this.Controls.Add(this.txtStatement);
            this.Controls.Add(this.btnClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Privacy";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
