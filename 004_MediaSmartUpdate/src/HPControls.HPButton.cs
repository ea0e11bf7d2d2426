using System.Drawing;
using System.Windows.Forms;

namespace HPControls
{
    /// <summary>
    /// The product's push button: a flat button in the product's blue with white text.
    /// </summary>
    public class HPButton : Button
    {
        public HPButton()
        {
            FlatStyle = FlatStyle.Flat;
            BackColor = Color.FromArgb(0, 102, 170);
            ForeColor = Color.White;
            FlatAppearance.BorderColor = Color.FromArgb(0, 70, 120);
        }
    }
}
