using System.Drawing;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;

namespace HPControls
{
    /// <summary>
    /// A tile of the console tab: the tab hands each tile the console's services after creating it.
    /// </summary>
    public interface IHPTabItem
    {
        IConsoleServices ConsoleServices { get; set; }
    }

    /// <summary>
    /// Title label of a tile; Caption is the text it shows.
    /// </summary>
    public class HPTabItemTitle : Label
    {
        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }
    }

    /// <summary>
    /// Base of the console tab's tiles: an image on the left, and on its right a title, a
    /// description and a panel that holds the tile's own controls. Each tile's resources place them.
    /// </summary>
    public class HPTabItem : UserControl, IHPTabItem
    {
        protected PictureBox itemImage;
        protected HPTabItemTitle itemTitle;
        protected Panel controlPanel;
        protected Label itemDescription;

        private IConsoleServices consoleServices;

        public HPTabItem()
        {
            InitializeComponent();
        }

        public IConsoleServices ConsoleServices
        {
            get { return consoleServices; }
            set { consoleServices = value; }
        }

        private void InitializeComponent()
        {
            this.itemImage = new PictureBox();
            this.itemTitle = new HPTabItemTitle();
            this.controlPanel = new Panel();
            this.itemDescription = new Label();
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
            this.SuspendLayout();
            // 
            // itemImage
            // 
            this.itemImage.Location = new Point(8, 8);
            this.itemImage.Name = "itemImage";
            this.itemImage.Size = new Size(64, 64);
            this.itemImage.SizeMode = PictureBoxSizeMode.Zoom;
            this.itemImage.TabStop = false;
            // 
            // itemTitle
            // 
            this.itemTitle.Font = new Font("Tahoma", 9.75F, FontStyle.Bold);
            this.itemTitle.Location = new Point(80, 6);
            this.itemTitle.Name = "itemTitle";
            this.itemTitle.Size = new Size(290, 20);
            // 
            // itemDescription
            // 
            this.itemDescription.Location = new Point(80, 28);
            this.itemDescription.Name = "itemDescription";
            this.itemDescription.Size = new Size(290, 32);
            // 
            // controlPanel
            // 
            this.controlPanel.Location = new Point(80, 62);
            this.controlPanel.Name = "controlPanel";
            this.controlPanel.Size = new Size(290, 70);
            // 
            // HPTabItem
            // 
            this.BackColor = SystemColors.Window;
            this.Controls.Add(this.itemImage);
            this.Controls.Add(this.itemTitle);
            this.Controls.Add(this.itemDescription);
            this.Controls.Add(this.controlPanel);
            this.Margin = new Padding(6);
            this.Name = "HPTabItem";
            this.Size = new Size(380, 136);
            ((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
