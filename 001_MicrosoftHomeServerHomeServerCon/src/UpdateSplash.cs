/*
 * A topmost splash form that, on load, shows a resource message and centres itself on the primary
 * screen's working area. Its button runs a forced software update check, then sets SplashMode to
 * AssistantSplash and closes. Its link opens a privacy dialog and then returns focus to the
 * button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
    public partial class UpdateSplash : Form
    {

        public UpdateSplash()
        {
            // Workaround to force __initialize__ of Form for static resources.
            Form x = new Form();
            x.Show();
            x.Close();

            InitializeComponent();
            // InitializeComponent sets this to true, so it is turned off afterwards to make
            // tabbing skip the link.
            linkLabel1.TabStop = false;
        }

        private void SetLabel(string msg)
        {
            // The resource text stores line breaks as a backslash followed by n, and these become
            // real newlines here.
            msgLabel.Text = msg.Replace("\\n", "\n");
        }

        private void hpButton1_Click(object sender, EventArgs e)
        {
            try
            {
                MediaSmartUpdate.MediaSmartUpdater m = new MediaSmartUpdate.MediaSmartUpdater(false);
                m.CheckForSoftwareUpdate(new HPConfiguration.URLs().MSU_FORCE_UPDATE_CHECK, true);
            }
            catch (Exception ex)
            {
                new HPConfiguration.HpAppLog().Warn(ex.Message, ex);
            }
            // Runs whether or not the update check threw, because exceptions there are only
            // logged.
            SplashMode.Mode = SplashMode.Modes.AssistantSplash;
            Close();
        }

        private void Center()
        {
            int x;
            int y;

            Rectangle rect = Screen.PrimaryScreen.WorkingArea;
            // For example, a working area 1024 wide and a form 400 wide give (1024 - 400) / 2 + 1
            // = 313.
            x = (rect.Width - this.Width) / 2 + 1;
            y = (rect.Height - this.Height) / 2 + 1;

            this.SetDesktopLocation(x, y);
        }

        private void Splash_Load(object sender, EventArgs e)
        {
            SetLabel(Properties.Resources.msgUpdateSplash);
            Center();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            using (MediaSmartUpdate.Privacy p = new MediaSmartUpdate.Privacy())
                p.ShowDialog();
            hpButton1.Focus();
        }


    }
}
