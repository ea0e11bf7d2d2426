/*
 * Displays a tab item whose image, title, control panel and description get their text and layout
 * only from this class's resources; it has no controls or behaviour of its own.
 */
using System.ComponentModel;
using System.Resources;
using System.Windows.Forms;
using Microsoft.HomeServer.Extensibility;
using HPConfiguration;
using HPControls;


namespace Microsoft.HomeServer.HomeServerConsoleTab.HP
{
	public class HPTabItemEMPTY : HPTabItem
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		public HPTabItemEMPTY()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// This runs whether or not disposing is true, so the base control always releases its
			// own resources.
			base.Dispose( disposing );
		}


		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HPTabItemEMPTY));
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).BeginInit();
			this.SuspendLayout();
			// 
			// itemImage
			// 
			resources.ApplyResources(this.itemImage, "itemImage");
			// 
			// itemTitle
			// 
			resources.ApplyResources(this.itemTitle, "itemTitle");
			// 
			// controlPanel
			// 
			resources.ApplyResources(this.controlPanel, "controlPanel");
			// 
			// itemDescription
			// 
			resources.ApplyResources(this.itemDescription, "itemDescription");
			// 
			// HPTabItemEMPTY
			// 
			resources.ApplyResources(this, "$this");
			this.Name = "HPTabItemEMPTY";
			((System.ComponentModel.ISupportInitialize)(this.itemImage)).EndInit();
			this.ResumeLayout(false);

		}
	}
}
