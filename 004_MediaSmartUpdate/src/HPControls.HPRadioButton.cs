using System.Drawing;
using System.Windows.Forms;

namespace HPControls
{
    /// <summary>
    /// The product's radio button; Theme picks text colours for a light or a dark background.
    /// </summary>
    public class HPRadioButton : RadioButton
    {
        public enum ThemeType { Light, Dark }

        private ThemeType theme;

        public ThemeType Theme
        {
            get { return theme; }
            set
            {
                theme = value;
                ForeColor = value == ThemeType.Dark ? Color.White : SystemColors.ControlText;
            }
        }
    }
}
