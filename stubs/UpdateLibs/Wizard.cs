// Stand-in for the Gui.Wizard library: a wizard control holding pages, with Back, Next, Cancel
// and Advanced buttons. Only the members the update wizard uses; written from its callers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Gui.Wizard
{
    public class PageEventArgs : EventArgs
    {
        public PageEventArgs(WizardPage page, int pageIndex)
        {
            Page = page;
            PageIndex = pageIndex;
        }

        public WizardPage Page { get; private set; }
        /// <summary>The page the wizard moves to; a handler may change it.</summary>
        public int PageIndex { get; set; }
        public bool Cancel { get; set; }
    }

    public delegate void PageEventHandler(object sender, PageEventArgs e);

    public class WizardPage : Panel
    {
        public bool IsFinishPage { get; set; }

        public event PageEventHandler CloseFromNext;
        public event PageEventHandler CloseFromBack;
        public event EventHandler ShowFromNext;
        public event EventHandler ShowFromBack;
        public event EventHandler AdvancedSelected;

        internal void RaiseCloseFromNext(PageEventArgs e) { if (CloseFromNext != null) CloseFromNext(this, e); }
        internal void RaiseCloseFromBack(PageEventArgs e) { if (CloseFromBack != null) CloseFromBack(this, e); }
        internal void RaiseShowFromNext(Wizard w) { if (ShowFromNext != null) ShowFromNext(w, EventArgs.Empty); }
        internal void RaiseShowFromBack(Wizard w) { if (ShowFromBack != null) ShowFromBack(w, EventArgs.Empty); }
        internal void RaiseAdvancedSelected(Wizard w) { if (AdvancedSelected != null) AdvancedSelected(w, EventArgs.Empty); }
    }

    public class PageCollection : List<WizardPage>
    {
    }

    public class Wizard : UserControl
    {
        public Button btnBack = new Button();
        public Button btnNext = new Button();
        public Button btnCancel = new Button();
        public Button btnAdvanced = new Button();
        private Panel buttonPanel = new Panel();
        private PageCollection pages = new PageCollection();
        private int pageIndex = -1;

        /// <summary>Raised when Cancel is pressed; the form closes unless a handler cancels.</summary>
        public event CancelEventHandler CloseFromCancel;

        public Wizard()
        {
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.Height = 40;
            AddButton(btnAdvanced, "Advanced", 10, delegate { if (Page != null) Page.RaiseAdvancedSelected(this); });
            AddButton(btnBack, "< Back", 0, delegate { Back(); });
            AddButton(btnNext, "Next >", 0, delegate { Next(); });
            AddButton(btnCancel, "Cancel", 0, delegate { Cancel(); });
            buttonPanel.Resize += delegate { LayoutButtons(); };
            Controls.Add(buttonPanel);
        }

        private void AddButton(Button b, string text, int left, EventHandler click)
        {
            b.Text = text;
            b.Size = new Size(80, 24);
            b.Location = new Point(left, 8);
            b.Click += click;
            buttonPanel.Controls.Add(b);
        }

        private void LayoutButtons()
        {
            int x = buttonPanel.Width - 90;
            btnCancel.Left = x;
            btnNext.Left = x - 95;
            btnBack.Left = x - 180;
        }

        public PageCollection Pages { get { return pages; } }

        public WizardPage Page { get { return pageIndex >= 0 && pageIndex < pages.Count ? pages[pageIndex] : null; } }

        /// <summary>Shows the page at the index without raising its show events.</summary>
        public int PageIndex
        {
            get { return pageIndex; }
            set
            {
                if (value < 0 || value >= pages.Count)
                    return;
                pageIndex = value;
                foreach (WizardPage p in pages)
                {
                    p.Dock = DockStyle.Fill;
                    p.Visible = p == pages[value];
                }
                pages[value].BringToFront();
                BackEnabled = value > 0;
                ActivateButtonNext();
            }
        }

        public bool BackEnabled { get { return btnBack.Enabled; } set { btnBack.Enabled = value; } }
        public bool NextEnabled { get { return btnNext.Enabled; } set { btnNext.Enabled = value; } }
        public bool CancelEnabled { get { return btnCancel.Enabled; } set { btnCancel.Enabled = value; } }
        public bool AdvancedEnabled { get { return btnAdvanced.Enabled; } set { btnAdvanced.Enabled = value; } }
        public bool AdvancedVisible { get { return btnAdvanced.Visible; } set { btnAdvanced.Visible = value; } }

        /// <summary>Shows Next or Finish for the current page and makes it the default button.</summary>
        public void ActivateButtonNext()
        {
            btnNext.Text = Page != null && Page.IsFinishPage ? "Finish" : "Next >";
            Form f = FindForm();
            if (f != null)
                f.AcceptButton = btnNext;
        }

        /// <summary>Leaves the page forward; a finish page or the last page closes the form.</summary>
        public void Next()
        {
            WizardPage page = Page;
            if (page == null)
                return;
            bool finish = page.IsFinishPage || pageIndex == pages.Count - 1;
            PageEventArgs e = new PageEventArgs(page, finish ? pageIndex : pageIndex + 1);
            page.RaiseCloseFromNext(e);
            if (e.Cancel)
                return;
            if (finish)
            {
                CloseForm(DialogResult.OK);
                return;
            }
            PageIndex = e.PageIndex;
            Page.RaiseShowFromNext(this);
        }

        public void Back()
        {
            WizardPage page = Page;
            if (page == null || pageIndex == 0)
                return;
            PageEventArgs e = new PageEventArgs(page, pageIndex - 1);
            page.RaiseCloseFromBack(e);
            if (e.Cancel)
                return;
            PageIndex = e.PageIndex;
            Page.RaiseShowFromBack(this);
        }

        private void Cancel()
        {
            CancelEventArgs e = new CancelEventArgs();
            if (CloseFromCancel != null)
                CloseFromCancel(this, e);
            if (!e.Cancel)
                CloseForm(DialogResult.Cancel);
        }

        private void CloseForm(DialogResult result)
        {
            Form f = FindForm();
            if (f == null)
                return;
            f.DialogResult = result;
            f.Close();
        }

        protected override void OnLoad(EventArgs e)
        {
            if (pageIndex < 0)
                PageIndex = 0;
            base.OnLoad(e);
        }
    }
}
