// Stand-in for the XpressShared library's file browser: a dialog showing the folders and files
// under a root, where a file is picked. Only the members the update wizard uses; written from
// its callers.
using System;
using System.IO;
using System.Windows.Forms;

namespace XpressShared
{
    public class frmFileBrowser : Form
    {
        private TreeView tree = new TreeView();
        private Button ok = new Button();
        private string selectedPath = "";

        /// <summary>Browses the file system from its drives (on this platform, its root).</summary>
        public frmFileBrowser() : this(null) { }

        public frmFileBrowser(string root)
        {
            Width = 420;
            Height = 480;
            tree.Dock = DockStyle.Fill;
            tree.BeforeExpand += delegate(object s, TreeViewCancelEventArgs e) { Fill(e.Node); };
            tree.AfterSelect += delegate(object s, TreeViewEventArgs e) { selectedPath = (string)e.Node.Tag; };
            tree.NodeMouseDoubleClick += delegate { Close(); };
            ok.Text = "OK";
            ok.Dock = DockStyle.Bottom;
            ok.Click += delegate { DialogResult = DialogResult.OK; Close(); };
            Controls.Add(tree);
            Controls.Add(ok);
            string[] roots = string.IsNullOrEmpty(root) ? Directory.GetLogicalDrives() : new string[] { root };
            foreach (string r in roots)
                tree.Nodes.Add(NewNode(r, r, true));
        }

        /// <summary>The path of the folder or file last selected; "" when none.</summary>
        public string SelectedPath
        {
            get { return selectedPath; }
        }

        private static TreeNode NewNode(string text, string path, bool folder)
        {
            TreeNode n = new TreeNode(text);
            n.Tag = path;
            if (folder)
                n.Nodes.Add("");
            return n;
        }

        private void Fill(TreeNode node)
        {
            node.Nodes.Clear();
            string path = (string)node.Tag;
            try
            {
                foreach (string d in Directory.GetDirectories(path))
                    node.Nodes.Add(NewNode(Path.GetFileName(d), d, true));
                foreach (string f in Directory.GetFiles(path))
                    node.Nodes.Add(NewNode(Path.GetFileName(f), f, false));
            }
            catch (Exception)
            {
            }
        }
    }
}
