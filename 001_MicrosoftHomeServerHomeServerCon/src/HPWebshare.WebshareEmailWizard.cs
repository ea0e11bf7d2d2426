/*
 * Dialog that loads the e-mail section of the ini file into a type list, six text rows and two
 * check boxes. Only OK writes them back, followed by the change events; Cancel closes without
 * writing anything.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using HPConfiguration;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HPWebshare
{
    /// <summary>
    /// Dialog that sets how web share sends its e-mail: the [email] section of the ini file, the
    /// one the web share tile reads. OK saves the section and tells the listeners.
    /// </summary>
    public class WebshareEmailWizard : Form
    {
        /// <summary>
        /// The order here pairs textBoxes[i] with its key and sets the row order: row i sits at y =
        /// 40 + 28*i, so the six rows run from 40 to 180.
        /// </summary>
        private static readonly string[] textKeys = {
            KeyNames.EMAIL_FROM, KeyNames.EMAIL_FROMNAME, KeyNames.EMAIL_SMTP_HOST,
            KeyNames.EMAIL_SMTP_PORT, KeyNames.EMAIL_LOGINNAME, KeyNames.EMAIL_PASSWORD };

        private IniFile ini;
        private ComboBox typeBox;
        private TextBox[] textBoxes = new TextBox[textKeys.Length];
        private CheckBox sslBox;
        private CheckBox authBox;
        private Button okButton;
        private Button cancelButton;

        public WebshareEmailWizard()
        {
            InitializeComponent();
            ini = new IniFile();
            ini.WorkingSection = Sections.EMAIL;
            ini.Load();
            // A stored type that is not one of the three list items leaves SelectedIndex at -1, so
            // the next line falls back to the first item, EMAIL_NONE.
            typeBox.SelectedItem = ini.GetString(KeyNames.EMAIL_TYPE, KeyNames.EMAIL_NONE);
            if (typeBox.SelectedIndex < 0)
                typeBox.SelectedIndex = 0;
            for (int i = 0; i < textKeys.Length; ++i)
                textBoxes[i].Text = ini.GetString(textKeys[i], string.Empty);
            sslBox.Checked = ini.GetBoolean(KeyNames.EMAIL_SSL, false);
            authBox.Checked = ini.GetBoolean(KeyNames.EMAIL_AUTH, false);
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // The type is always one of the list items, because the list is DropDownList and an
            // index is always selected.
            ini.SetString(KeyNames.EMAIL_TYPE, (string)typeBox.SelectedItem);
            for (int i = 0; i < textKeys.Length; ++i)
                ini.SetString(textKeys[i], textBoxes[i].Text);
            ini.SetBoolean(KeyNames.EMAIL_SSL, sslBox.Checked);
            ini.SetBoolean(KeyNames.EMAIL_AUTH, authBox.Checked);
            // Save comes before FireConfigChangeEvents, so listeners that reread the file see the
            // new values.
            ini.Save();
            ini.FireConfigChangeEvents();
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            this.typeBox = new ComboBox();
            this.sslBox = new CheckBox();
            this.authBox = new CheckBox();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            // 
            // typeBox
            // 
            this.typeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.typeBox.Items.AddRange(new object[] { KeyNames.EMAIL_NONE, KeyNames.EMAIL_TZO, KeyNames.EMAIL_SMTP });
            this.typeBox.Location = new Point(120, 12);
            this.typeBox.Name = "typeBox";
            this.typeBox.Size = new Size(180, 21);
            this.Controls.Add(NewLabel(KeyNames.EMAIL_TYPE, 12));
            this.Controls.Add(this.typeBox);
            // 
            // textBoxes: one row per text key
            // 
            for (int i = 0; i < textKeys.Length; ++i)
            {
                int top = 40 + 28 * i;
                this.textBoxes[i] = new TextBox();
                this.textBoxes[i].Location = new Point(120, top);
                this.textBoxes[i].Name = textKeys[i] + "Box";
                this.textBoxes[i].Size = new Size(180, 20);
                this.textBoxes[i].UseSystemPasswordChar = (textKeys[i] == KeyNames.EMAIL_PASSWORD);
                this.Controls.Add(NewLabel(textKeys[i], top));
                this.Controls.Add(this.textBoxes[i]);
            }
            // 
            // sslBox, authBox
            // 
            this.sslBox.Location = new Point(120, 212);
            this.sslBox.Name = "sslBox";
            this.sslBox.Text = KeyNames.EMAIL_SSL;
            this.authBox.Location = new Point(220, 212);
            this.authBox.Name = "authBox";
            this.authBox.Text = KeyNames.EMAIL_AUTH;
            // 
            // okButton, cancelButton
            // 
            this.okButton.Location = new Point(144, 246);
            this.okButton.Name = "okButton";
            this.okButton.Text = "OK";
            this.okButton.Click += new EventHandler(this.okButton_Click);
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(225, 246);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Text = "Cancel";
            // 
            // WebshareEmailWizard
            // 
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(316, 282);
            this.Controls.Add(this.sslBox);
            this.Controls.Add(this.authBox);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WebshareEmailWizard";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Web share e-mail";
            this.ResumeLayout(false);
        }

        private static Label NewLabel(string text, int top)
        {
            Label l = new Label();
            // The 3-pixel offset lines the label's text up with the control beside it.
            l.Location = new Point(12, top + 3);
            l.Size = new Size(104, 18);
            l.Text = text;
            return l;
        }
    }
}
