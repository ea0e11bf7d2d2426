using System;
using System.Drawing;
using System.Windows.Forms;

namespace HPMediaSmartServer
{
    /// <summary>
    /// The server's picture in a PictureBox: DrawImage shows it with an overlay, Refresh shows the
    /// plain picture the box had when this was made.
    /// </summary>
    public class ServerImage
    {
        private PictureBox box;
        private Image plain;

        public ServerImage(PictureBox box)
        {
            this.box = box;
            this.plain = box.Image;
        }

        public void DrawImage(Image overlay, int x, int y)
        {
            Bitmap picture = new Bitmap(plain);
            using (Graphics g = Graphics.FromImage(picture))
            {
                g.DrawImage(overlay, x, y, overlay.Width, overlay.Height);
            }
            box.Image = picture;
        }

        public void Refresh()
        {
            box.Image = plain;
        }
    }
}
