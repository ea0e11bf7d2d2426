// Stand-in for the VistaStyleProgressBar library: a progress bar with a value of 0..100 and a
// marquee mode. Only the members the update wizard uses; written from its callers.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VistaStyleProgressBar
{
    public class ProgressBar : UserControl
    {
        private System.Windows.Forms.ProgressBar bar = new System.Windows.Forms.ProgressBar();

        public ProgressBar()
        {
            bar.Dock = DockStyle.Fill;
            bar.Minimum = 0;
            bar.Maximum = 100;
            Controls.Add(bar);
        }

        /// <summary>0..100; values outside are held at the nearest end.</summary>
        public int Value
        {
            get { return bar.Value; }
            set { bar.Value = Math.Max(0, Math.Min(100, value)); }
        }

        /// <summary>A moving bar for work of unknown length.</summary>
        public bool Marquee
        {
            get { return bar.Style == ProgressBarStyle.Marquee; }
            set { bar.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous; }
        }
    }
}
