// Stand-in for the home-server console's controls assembly (Microsoft.HomeServer.Controls): plain
// Windows Forms controls under the console's names, and its message box.
using System.Windows.Forms;

namespace Microsoft.HomeServer.Controls
{
    /// <summary>
    /// The console's tool bar: a plain ToolStrip.
    /// </summary>
    public class ConsoleToolBar : ToolStrip
    {
    }

    /// <summary>
    /// The console's container of tabs; a tab finds it among its ancestors' children.
    /// </summary>
    public class TabContainer : UserControl
    {
    }

    /// <summary>
    /// The tab control the console's settings pages use.
    /// </summary>
    public class CustomTabControl : TabControl
    {
    }

    /// <summary>
    /// The console's message box: shows a plain Windows Forms message box.
    /// </summary>
    public static class QMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }
    }
}
