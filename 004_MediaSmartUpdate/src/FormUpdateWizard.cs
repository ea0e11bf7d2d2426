/*
 * Runs a four-page wizard that either launches an install from a file chosen on disk or connects
 * to a server, lists the update packages it offers and downloads the one that is checked. The
 * parent updater does the request and download work and reports back in three ways: StatusUpdated
 * events, CatalogReceived events and completion callbacks. The connect and progress pages
 * subscribe to these events when shown, and the completion callbacks move the wizard from page to
 * page. Label, Percentage and Marquee marshal their writes through Invoke, so code off the form's
 * thread can update the display. The cancelled flag is shared by every callback, and each one
 * returns early once Cancel has been pressed.
 */
namespace MediaSmartUpdate {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Threading;
    using System.Windows.Forms;
    using System.Diagnostics;
    using XPTable.Models;
    using XPTable.Renderers;
    using System.Drawing;
    using HPConfiguration;

    using XpressShared;
    using MediaSmartUpdate.Properties;
    using Gui.Wizard;
    using System.Resources;

    [DebuggerDisplay("FormUpdateWizard")]
    public class FormUpdateWizard : Form {

        /// <summary>
        /// These values are used as page indexes, so their order must match the order in which
        /// InitializeComponent adds the pages to msuWizard.Pages: select-install, connect,
        /// select-package, progress.
        /// </summary>
        public enum PAGE_INDEXES { SELECT, CONNECTING, AVAILABLE, PROGRESS }

        private int startPage;
        private bool cancelled;
        /// <summary>
        /// This is true whenever the wizard starts on any page other than SELECT. The connect page
        /// then locks Back and Next, and going back to it restarts the connection instead of
        /// returning to the select page.
        /// </summary>
        private bool skipSelectPage;
        private bool hideCancel = false;

        private MediaSmartUpdater parent;

        private HpAppLog log;

        private string searchUrl = "";
        private string downloadUrl = "";
        /// <summary>
        /// Starts true. It is set false only when launching an install from a chosen file throws,
        /// so a caller reading Done can tell that the install attempt failed.
        /// </summary>
        private bool done = true;

        /// <summary>
        /// The same two handler delegates are added and removed each time the connect and progress
        /// pages are shown, completed or closed. This keeps each handler to one subscription on the
        /// parent.
        /// </summary>
        private StatusEventHandler wizardStatusUpdatedHandler;
        private CatalogReceivedEventHandler wizardCatalogRcvdHandler;

        /// <summary>
        /// The catalog event replaces this list outright. When it is empty, the package page
        /// appends one placeholder entry, which marks the no-packages case.
        /// </summary>
        private List<CatalogReceivedEventArgs.Package> packages = new List<CatalogReceivedEventArgs.Package>();

        private System.ComponentModel.IContainer components = null;
        private Gui.Wizard.Wizard msuWizard;
        private Gui.Wizard.WizardPage wizardSelectInstallPage;
        private HPControls.HPRadioButton btnSelectFile;
        private HPControls.HPRadioButton btnSearchForFiles;
        private HPControls.HPButton btnBrowse;
        private System.Windows.Forms.TextBox txtInstallFile;
        private Gui.Wizard.WizardPage wizardSelectPackagePage;
        private XPTable.Models.Table tablePackages;
        private System.Windows.Forms.PictureBox pictureBox1;
        private VistaStyleProgressBar.ProgressBar barProgress;
        private VistaStyleProgressBar.ProgressBar barConnecting;
        private System.Windows.Forms.Label lblProgress;
        private Gui.Wizard.WizardPage wizardProgressPage;
        private Gui.Wizard.WizardPage wizardConnectPage;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;

        public bool CancelEnabled {
            get { return this.msuWizard.CancelEnabled; }
            set { this.msuWizard.CancelEnabled = value; }
        }

        public FormUpdateWizard(MediaSmartUpdater parent, string url, PAGE_INDEXES startPage, bool hideCancel) {
            this.parent = parent;

            this.searchUrl = url;
            this.startPage = (int)startPage;
            // For example, starting at PROGRESS sets this flag, and msuWizard_Load then jumps
            // straight to the download without ever showing the select page.
            this.skipSelectPage = this.startPage != (int)PAGE_INDEXES.SELECT;
            this.hideCancel = hideCancel;

            this.log = new HpAppLog("MediaSmart Server Software Update");

            Application.EnableVisualStyles();

            this.wizardStatusUpdatedHandler = new StatusEventHandler(wizard_StatusUpdated);
            this.wizardCatalogRcvdHandler = new CatalogReceivedEventHandler(wizard_CatalogReceived);

            InitializeComponent();
            InitializePackagesTable();

            // When Cancel is hidden, the form, every page and the package table are all given the
            // alternate background colours.
            if (hideCancel) {
                this.BackColor = Color.FromArgb(207, 222, 235);
                this.msuWizard.BackColor = SystemColors.ControlLight;
                this.wizardSelectInstallPage.BackColor = Color.FromArgb(228, 235, 243);
                this.wizardConnectPage.BackColor = Color.FromArgb(228, 235, 243);
                this.wizardSelectPackagePage.BackColor = Color.FromArgb(228, 235, 243);
                this.wizardProgressPage.BackColor = Color.FromArgb(228, 235, 243);
                this.tablePackages.BackColor = Color.FromArgb(228, 235, 243);
            }

            // The Advanced button stays hidden until the package page is shown.
            this.msuWizard.AdvancedEnabled = false;
            this.msuWizard.AdvancedVisible = false;
        }

        /// <summary>
        /// Builds two columns: a checkbox name column, whose check state picks the package to
        /// download, and a right-aligned size column. Neither column is selectable. The rows are
        /// filled later, on the package page.
        /// </summary>
        private void InitializePackagesTable() {
            tablePackages.BeginUpdate();

            tablePackages.SelectionStyle = SelectionStyle.Grid;
            tablePackages.EnableWordWrap = true;
            tablePackages.GridLines = GridLines.None;

            CheckBoxColumn nameCol = new CheckBoxColumn(Resources.NameColumnHeader, 420);
            nameCol.Selectable = false;
            TextColumn sizeCol = new TextColumn(Resources.SizeColumnHeader, 75);
            sizeCol.Selectable = false;
            sizeCol.Alignment = ColumnAlignment.Right;

            tablePackages.ColumnModel = new ColumnModel(new Column[] { nameCol, sizeCol });

            tablePackages.EndUpdate();
        }

        /// <summary>
        /// The label that is read and written depends on the current page: lblStatus on the connect
        /// page and lblProgress on the progress page. The getter returns an empty string on any
        /// other page, and the setter ignores writes there.
        /// </summary>
        internal string Label {
            get {
                if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.CONNECTING)
                    return this.lblStatus.Text;
                else if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.PROGRESS)
                    return this.lblProgress.Text;
                else
                    return "";
            }

            // When called from off the form's thread, this re-enters the setter through Invoke via
            // SetLabelValue, so the control is only touched on its own thread.
            set {
                if (this.InvokeRequired) {
                    SetLabelCallback d = new SetLabelCallback(SetLabelValue);
                    this.Invoke(d, new object[] { value });
                } else {
                    if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.CONNECTING)
                        this.lblStatus.Text = value;
                    else if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.PROGRESS)
                        this.lblProgress.Text = value;
                }
            }
        }

        public string ProgressLabel {
            get { return this.lblProgress.Text; }
            set { this.lblProgress.Text = value; }
        }

        private void SetLabelValue(string text) {
            this.Label = text;
        }

        delegate void SetLabelCallback(string text);


        /// <summary>
        /// Uses the same Invoke re-entry pattern as Label. The value goes straight to barProgress
        /// with no range check.
        /// </summary>
        internal int Percentage {
            get { return this.barProgress.Value; }
            set {
                if (this.InvokeRequired) {
                    SetPercentageCallback d = new SetPercentageCallback(SetPercentageValue);
                    this.Invoke(d, new object[] { value });
                } else {
                    this.barProgress.Value = value;
                }
            }
        }

        private void SetPercentageValue(int pct) {
            this.Percentage = pct;
        }

        delegate void SetPercentageCallback(int pct);

        /// <summary>
        /// Switches barProgress between an indeterminate marquee and the percentage display,
        /// marshalling the call when needed.
        /// </summary>
        public bool Marquee {
            get { return this.barProgress.Marquee; }
            set {
                if (this.InvokeRequired) {
                    SetMarqueeCallback d = new SetMarqueeCallback(SetMarqueeValue);
                    this.Invoke(d, new object[] { value });
                } else {
                    this.barProgress.Marquee = value;
                }
            }
        }

        private void SetMarqueeValue(bool on) {
            this.Marquee = on;
        }

        delegate void SetMarqueeCallback(bool on);

        delegate void CloseDelegate();

        public string SearchUrl {
            get { return searchUrl; }
            set { searchUrl = value; }
        }

        public bool Done {
            get { return done; }
        }

        public bool Cancelled {
            get { return cancelled; }
        }

        /// <summary>
        /// Write-only. It sets msuWizard.PageIndex directly and calls none of this form's show
        /// handlers.
        /// </summary>
        public int Page {
            set { msuWizard.PageIndex = value; }
        }

        internal void btnBrowse_Click(object sender, System.EventArgs e) {
            frmFileBrowser form;

            // In testing mode the browser opens with its default root. Otherwise it is rooted at a
            // fixed shares folder. Whatever SelectedPath holds after the dialog closes is copied
            // into the text box.
            if (this.parent != null && MediaSmartUpdater.m_testing) {
                form = new frmFileBrowser();
            }
            else {
                form = new frmFileBrowser("D:\\shares");
            }

            form.Text = Resources.SharesBrowserTitle;
            form.ShowDialog();
            this.txtInstallFile.Text = form.SelectedPath;
            form.Dispose();
        }

        /// <summary>
        /// Marking the current page as not a finish page makes Next move on to the connect page.
        /// The install-file box and Browse button are disabled in this mode.
        /// </summary>
        private void btnSearchForFiles_CheckedChanged(object sender, System.EventArgs e) {
            if (this.btnSearchForFiles.Checked) {
                this.txtInstallFile.Enabled = false;
                this.btnBrowse.Enabled = false;
                this.msuWizard.Page.IsFinishPage = false;

                this.msuWizard.ActivateButtonNext();
            }
        }

        /// <summary>
        /// Marking the current page as a finish page makes wizardSelectInstallPage_CloseFromNext
        /// launch the install from the file in txtInstallFile.
        /// </summary>
        private void btnSelectFile_CheckedChanged(object sender, System.EventArgs e) {
            if (this.btnSelectFile.Checked) {
                this.txtInstallFile.Enabled = true;
                this.btnBrowse.Enabled = true;
                this.msuWizard.Page.IsFinishPage = true;

                this.msuWizard.ActivateButtonNext();
            }
        }

        /// <summary>
        /// After jumping to the start page, this calls that page's show handler itself so that
        /// connecting or downloading begins. A SELECT or AVAILABLE start only sets the index.
        /// </summary>
        private void msuWizard_Load(object sender, System.EventArgs e) {
            this.msuWizard.PageIndex = this.startPage;

            if (this.startPage == (int)PAGE_INDEXES.CONNECTING) {
                wizardConnectPage_ShowFromNext(sender, e);
            } else if (this.startPage == (int)PAGE_INDEXES.PROGRESS) {
                wizardProgressPage_ShowFromNext(sender, e);
            }
        }

        /// <summary>
        /// Sets cancelled first, so every status and completion callback that arrives afterwards
        /// returns at once. It then asks the parent to stop its check.
        /// </summary>
        private void msuWizard_CloseFromCancel(object sender, System.ComponentModel.CancelEventArgs e) {
            this.cancelled = true;
            this.done = true;
            this.parent.CancelCheck();
        }

        /// <summary>
        /// When the select page is skipped, arriving here from the package page starts a fresh
        /// connection. Otherwise Back is called again so the wizard passes over this page and lands
        /// on the select page.
        /// </summary>
        private void wizardConnectPage_ShowFromBack(object sender, System.EventArgs e) {
            if (skipSelectPage) {
                this.wizardConnectPage_ShowFromNext(sender, e);
                return;
            }

            this.msuWizard.Back();
        }

        /// <summary>
        /// When the select page was skipped, all navigation is locked and only the completion
        /// callback can move the wizard on. When the search option was chosen, Back stays available
        /// but Next waits for the catalog.
        /// </summary>
        private void wizardConnectPage_ShowFromNext(object sender, System.EventArgs e) {
            lblStatus.Text = Resources.Connecting;
            if (skipSelectPage) {
                this.msuWizard.BackEnabled = false;
                this.msuWizard.btnBack.Enabled = false;
                this.msuWizard.NextEnabled = false;
                this.msuWizard.btnNext.Enabled = false;
            } else if (this.btnSearchForFiles.Checked) {
                this.msuWizard.BackEnabled = true;
                this.msuWizard.NextEnabled = false;
            }

            if (this.hideCancel) {
                this.msuWizard.CancelEnabled = false;
            }

            // Subscribe before issuing the request, so no early status or catalog event is missed.
            // wizard_StatusRunComplete removes both subscriptions once the connect page is left.
            this.parent.StatusUpdated += this.wizardStatusUpdatedHandler;
            this.parent.CatalogReceived += this.wizardCatalogRcvdHandler;

            this.parent.IssueRequestWithStatus(searchUrl, new RunWorkerCompletedEventHandler(wizard_StatusRunComplete));
        }

        /// <summary>
        /// Rebuilds the table from packages each time the page is shown, because ShowFromBack
        /// reuses this method. Each package becomes a checked row, its name cell's Tag holds the
        /// filename that the progress page downloads, and its description goes in a wrapped, blue
        /// sub-row.
        /// </summary>
        private void wizardSelectPackagePage_ShowFromNext(object sender, System.EventArgs e) {
            msuWizard.Page.IsFinishPage = false;
            msuWizard.ActivateButtonNext();
            msuWizard.NextEnabled = true;
            msuWizard.btnNext.Enabled = true;

            msuWizard.AdvancedEnabled = true;
            msuWizard.AdvancedVisible = true;

            tablePackages.BeginUpdate();

            TableModel model = new TableModel();
            TextCellRenderer renderer = new TextCellRenderer();

            // The placeholder is added to packages itself. When the page is shown again from the
            // progress page, the list is no longer empty and no second placeholder is added.
            // Leaving by Back clears the list.
            if (this.packages.Count == 0) {
                this.packages.Add(new CatalogReceivedEventArgs.Package(Resources.NoAvailablePackages, "", "", "0"));
                msuWizard.CancelEnabled = true;
            } else if (this.hideCancel) {
                this.msuWizard.CancelEnabled = false;
                this.msuWizard.AdvancedEnabled = false;
            }

            foreach (CatalogReceivedEventArgs.Package p in packages) {
                Row row = new Row();
                // Any row whose title contains the no-packages text is disabled and unchecked. The
                // page then becomes a finish page with Next active, and the parent is told to
                // delete its notify flag.
                row.Enabled = !p.Title.Contains(Resources.NoAvailablePackages);

                if (!row.Enabled) {
                    msuWizard.Page.IsFinishPage = true;
                    msuWizard.BackEnabled = true;
                    msuWizard.NextEnabled = true;
                    msuWizard.ActivateButtonNext();

                    parent.IssueDeleteNotifyFlag();
                }

                Cell name = new Cell(p.Title);
                name.Tag = p.Filename;
                name.Checked = row.Enabled;

                row.Cells.Add(name);

                Cell size = new Cell(p.Size);
                size.Editable = false;

                row.Cells.Add(size);

                model.Rows.Add(row);

                Cell desc = new Cell(p.Description);
                desc.ForeColor = Color.Blue;
                desc.ColSpan = 1;
                desc.WordWrap = true;
                desc.Renderer = renderer;
                desc.Editable = false;

                Row subrow = new Row();
                subrow.Cells.Add(desc);

                row.SubRows.Add(subrow);
            }


            tablePackages.TableModel = model;
            tablePackages.EndUpdate();
        }

        /// <summary>
        /// Keeps the received catalog for the package page and stops the parent's check. The page
        /// change itself comes later, from wizard_StatusRunComplete.
        /// </summary>
        private void wizard_CatalogReceived(object sender, CatalogReceivedEventArgs e) {
            packages = e.Packages;
            parent.CancelCheck();
        }

        /// <summary>
        /// Acts only while the progress page is shown. A 404 takes the status-then-retry path
        /// described below; any other error, or success, advances the wizard.
        /// </summary>
        private void wizard_DownloadRunComplete(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            if (this.cancelled) {
                return;
            }

            if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.PROGRESS) {
                // A 404 on the download falls back to a status request against the MSU_STATUS
                // address for the host of searchUrl. When that request completes on the progress
                // page, wizard_StatusRunComplete issues the download again. The message is read, not
                // the stack trace, whose assembly ids under Mono may hold "404" too. The progress
                // page has subscribed already, so it is removed first to keep one subscription.
                if (e.Error != null && e.Error.Message.Contains("404")) {
                    parent.StatusUpdated -= this.wizardStatusUpdatedHandler;
                    parent.StatusUpdated += this.wizardStatusUpdatedHandler;

                    Uri uri = new Uri(this.searchUrl);
                    URLs urls = new URLs(uri.Host);

                    parent.IssueRequestWithStatus(urls.MSU_STATUS, new RunWorkerCompletedEventHandler(wizard_StatusRunComplete));
                } else {
                    // A non-404 error is passed to the parent wrapped in message tags before the
                    // wizard advances.
                    if (e.Error != null) {
                        parent.UpdateStatusWithMessage("<message>" + e.Error.ToString() + "</message>");
                    }
                    msuWizard.Next();
                }
            }
        }

        /// <summary>
        /// This is the completion callback for status requests. It has two uses: finishing the
        /// connect page, and retrying a download after the 404 fallback.
        /// </summary>
        private void wizard_StatusRunComplete(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e) {
            if (this.cancelled) {
                return;
            }

            // Next is called first to move to the package page. The handlers are then removed, so
            // later status events do not write over the next page's labels.
            if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.CONNECTING) {
                msuWizard.Next();

                parent.StatusUpdated -= this.wizardStatusUpdatedHandler;
                parent.CatalogReceived -= this.wizardCatalogRcvdHandler;

            } else if (this.msuWizard.PageIndex == (int)PAGE_INDEXES.PROGRESS) {
                // Repeats the download of the same downloadUrl, and the result returns to
                // wizard_DownloadRunComplete.
                parent.CheckForSoftwareUpdate(downloadUrl, new RunWorkerCompletedEventHandler(wizard_DownloadRunComplete));
            }
        }

        /// <summary>
        /// Shows each status message in order, skipping any that match the current label. A message
        /// containing the issued-notify marker ends the loop, shows the update-found text plus
        /// everything after the marker's last occurrence, and forces the percentage to 100.
        /// </summary>
        private void wizard_StatusUpdated(object sender, StatusEventArgs e) {
            if (this.cancelled) {
                return;
            }

            int pct = e.percentage;

            for (int i = 0, size = e.messages.Length; i < size; i++) {
                int pos = e.messages[i].LastIndexOf(Properties.Resources.IssuedNotify);

                if (pos > -1) {
                    // show notification icon and alert	
                    this.Label = Resources.UpdateFound + e.messages[i].Substring(pos + Properties.Resources.IssuedNotify.Length);

                    // finish up
                    pct = 100;
                    break;
                } else if (!e.messages[i].Equals(this.Label)) {
                    this.Label = e.messages[i];
                }
            }

            // Example: pct 45 turns the marquee off and sets the bar to 45. pct 0 with status
            // "Downloading" turns the marquee on and sets the bar to 0. pct -1 turns the marquee
            // on and leaves the bar value unchanged. A status containing UNKNOWN leaves the
            // marquee as it is.
            if (pct > 0) {
                Marquee = false;
            } else if (e.status == null || !e.status.ToUpper().Contains("UNKNOWN")) {
                if (pct < 1 || pct >= 100) {
                    Marquee = true;
                }
            }

            if (pct > -1) {
                Percentage = pct;
            }

            // A null or empty status, or one containing COMPLETE, ERROR or FAILED in any case, is
            // treated as final. The handler waits three seconds, stops the parent's check, and
            // closes the form unless the status says COMPLETE. Any exception in that step is
            // swallowed.
            if (string.IsNullOrEmpty(e.status) || e.status.ToUpper().Contains("COMPLETE")
                    || e.status.ToUpper().Contains("ERROR") || e.status.ToUpper().Contains("FAILED")) {

                Thread.Sleep(3000);

                try {
                    //	reload
                    parent.CancelCheck();

                    if (e.status == null || !e.status.ToUpper().Contains("COMPLETE")) {
                        this.Invoke(new CloseDelegate(Close));
                    }
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// This runs only when "select file" was chosen, which made the page a finish page. With
        /// "search", Next simply moves on to the connect page.
        /// </summary>
        private void wizardSelectInstallPage_CloseFromNext(object sender, PageEventArgs e) {
            if (!msuWizard.Page.IsFinishPage) {
                return;
            }

            // Cancel, Back and Next are saved and disabled while LaunchServerInstall runs. The
            // finally block restores the saved states whether or not the call throws.
            bool cancelEnabled = msuWizard.CancelEnabled;
            this.msuWizard.CancelEnabled = false;

            bool backEnabled = msuWizard.BackEnabled;
            this.msuWizard.BackEnabled = false;

            bool nextEnabled = msuWizard.NextEnabled;
            this.msuWizard.NextEnabled = false;

            try {
                this.Cursor = Cursors.WaitCursor;
                this.Marquee = true;

                parent.LaunchServerInstall(txtInstallFile.Text);
                done = true;
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, ex.GetType().ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure, the error type and message are shown, startPage is reset to SELECT
                // and done is cleared.
                this.startPage = (int)PAGE_INDEXES.SELECT;
                this.done = false;
            } finally {
                this.Cursor = Cursors.Default;

                this.msuWizard.CancelEnabled = cancelEnabled;
                this.msuWizard.BackEnabled = backEnabled;
                this.msuWizard.NextEnabled = nextEnabled;
            }
        }

        /// <summary>
        /// Next is locked while downloading, and Back is allowed only in testing mode. Status
        /// events are subscribed here, and they are removed when the form closes.
        /// </summary>
        private void wizardProgressPage_ShowFromNext(object sender, System.EventArgs e) {
            msuWizard.NextEnabled = false;
            msuWizard.BackEnabled = MediaSmartUpdater.m_testing;

            if (this.hideCancel) {
                this.msuWizard.CancelEnabled = false;
            }

            parent.StatusUpdated += this.wizardStatusUpdatedHandler;

            // Only the first checked row is downloaded. The table model is null when the package
            // page was never shown, for example when the wizard starts at PROGRESS. In that case
            // searchUrl itself is used as the download address.
            if (tablePackages.TableModel != null) {
                foreach (Row r in tablePackages.TableModel.Rows) {
                    if (r.Cells[0] != null && r.Cells[0].Checked) {
                        string file = r.Cells[0].Tag.ToString();
                        // Keeps only the last path segment of the package filename.
                        if (file.LastIndexOf('/') > -1) {
                            file = file.Substring(file.LastIndexOf('/') + 1);
                        }

                        // The download address is searchUrl with its query removed, plus
                        // "/updatefile/" and the file. For example, "base?q=1" with a Tag of
                        // "dir/pkg" gives "base/updatefile/pkg".
                        downloadUrl = searchUrl.Split(new char[] { '?' })[0] + "/updatefile/" + file;
                        parent.CheckForSoftwareUpdate(downloadUrl, new RunWorkerCompletedEventHandler(wizard_DownloadRunComplete));

                        break;
                    }
                }
            } else {
                downloadUrl = searchUrl;
                parent.CheckForSoftwareUpdate(downloadUrl, new RunWorkerCompletedEventHandler(wizard_DownloadRunComplete));
            }
        }

        /// <summary>
        /// Next is enabled exactly when at least one row's name cell is checked.
        /// </summary>
        private void tablePackages_CellCheckChanged(object sender, XPTable.Events.CellCheckBoxEventArgs e) {
            foreach (Row r in tablePackages.TableModel.Rows) {
                if (r.Cells[0] != null && r.Cells[0].Checked) {
                    msuWizard.NextEnabled = true;
                    msuWizard.btnNext.Enabled = true;
                    return;
                }
            }

            msuWizard.NextEnabled = false;
            msuWizard.btnNext.Enabled = false;
        }

        /// <summary>
        /// Returning from the progress page stops the parent's check, clears the bar, and rebuilds
        /// the table from the packages still held. An exception while stopping is ignored.
        /// </summary>
        private void wizardSelectPackagePage_ShowFromBack(object sender, System.EventArgs e) {
            try {
                parent.CancelCheck();
                Percentage = 0;
                Percentage = -1;
            } catch (Exception) {
            }

            this.wizardSelectPackagePage_ShowFromNext(sender, e);
        }

        /// <summary>
        /// Clearing packages here makes the next visit show only the catalog received by a new
        /// connection.
        /// </summary>
        private void wizardSelectPackagePage_CloseFromBack(object sender, PageEventArgs e) {
            packages.Clear();
            msuWizard.AdvancedEnabled = false;
            msuWizard.AdvancedVisible = false;
        }

        private void wizardSelectInstallPage_ShowFromBack(object sender, System.EventArgs e) {
            msuWizard.NextEnabled = true;
            msuWizard.btnNext.Enabled = true;
        }

        /// <summary>
        /// Enter advances the wizard if either the Next flag or the Next button is enabled. The
        /// install-file box forwards its key-ups here.
        /// </summary>
        private void FormUpdateWizard_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
            if (e.KeyCode == Keys.Return && (msuWizard.NextEnabled || this.msuWizard.btnNext.Enabled)) {
                msuWizard.Next();
            }
        }

        private void txtInstallFile_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
            this.FormUpdateWizard_KeyUp(sender, e);
        }

        /// <summary>
        /// The updater outlives its wizards (the console keeps one for every Install), so a closed
        /// wizard stops hearing it; the connect and progress pages subscribe again when shown.
        /// </summary>
        private void FormUpdateWizard_FormClosed(object sender, FormClosedEventArgs e) {
            parent.StatusUpdated -= this.wizardStatusUpdatedHandler;
            parent.CatalogReceived -= this.wizardCatalogRcvdHandler;
        }

        /// <summary>
        /// Leaving the package page hides Advanced. When the page was a finish page, which happens
        /// only in the no-packages case, the wizard is marked done.
        /// </summary>
        private void wizardSelectPackagePage_CloseFromNext(object sender, PageEventArgs e) {
		    msuWizard.AdvancedEnabled = false;
		    msuWizard.AdvancedVisible = false;
            
            if (msuWizard.Page.IsFinishPage) {
                this.done = true;
            }
	    }

        /// <summary>
        /// Advanced goes back to the select-install page, index 0, so the user can choose a local
        /// file instead.
        /// </summary>
        private void wizardSelectPackagePage_AdvancedSelected(object sender, EventArgs e) {
            msuWizard.AdvancedEnabled = false;
            msuWizard.AdvancedVisible = false;
            msuWizard.NextEnabled = true;
            msuWizard.PageIndex = 0;           
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added to msuWizard in a different order from Pages. Page indexes come only
        /// from the Pages.AddRange order, which must stay aligned with PAGE_INDEXES. The search
        /// option starts checked, so Next leads to the connect page by default.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormUpdateWizard));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.msuWizard = new Gui.Wizard.Wizard();
            this.wizardSelectInstallPage = new Gui.Wizard.WizardPage();
            this.btnBrowse = new HPControls.HPButton();
            this.btnSelectFile = new HPControls.HPRadioButton();
            this.txtInstallFile = new System.Windows.Forms.TextBox();
            this.btnSearchForFiles = new HPControls.HPRadioButton();
            this.wizardProgressPage = new Gui.Wizard.WizardPage();
            this.lblProgress = new System.Windows.Forms.Label();
            this.barProgress = new VistaStyleProgressBar.ProgressBar();
            this.wizardSelectPackagePage = new Gui.Wizard.WizardPage();
            this.tablePackages = new XPTable.Models.Table();
            this.wizardConnectPage = new Gui.Wizard.WizardPage();
            this.lblStatus = new System.Windows.Forms.Label();
            this.barConnecting = new VistaStyleProgressBar.ProgressBar();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.msuWizard.SuspendLayout();
            this.wizardSelectInstallPage.SuspendLayout();
            this.wizardProgressPage.SuspendLayout();
            this.wizardSelectPackagePage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tablePackages)).BeginInit();
            this.wizardConnectPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.AccessibleDescription = null;
            this.pictureBox1.AccessibleName = null;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackgroundImage = null;
            this.pictureBox1.Font = null;
            this.pictureBox1.ImageLocation = null;
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = Resources.NameColumnHeader;
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = Resources.SizeColumnHeader;
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // msuWizard
            // 
            this.msuWizard.AccessibleDescription = null;
            this.msuWizard.AccessibleName = null;
            resources.ApplyResources(this.msuWizard, "msuWizard");
            this.msuWizard.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.msuWizard.BackgroundImage = null;
            this.msuWizard.Controls.Add(this.wizardSelectInstallPage);
            this.msuWizard.Controls.Add(this.wizardProgressPage);
            this.msuWizard.Controls.Add(this.wizardSelectPackagePage);
            this.msuWizard.Controls.Add(this.wizardConnectPage);
            this.msuWizard.Name = "msuWizard";
            this.msuWizard.Pages.AddRange(new Gui.Wizard.WizardPage[] {
                this.wizardSelectInstallPage,
                this.wizardConnectPage,
                this.wizardSelectPackagePage,
                this.wizardProgressPage});
            this.msuWizard.Load += new System.EventHandler(this.msuWizard_Load);
            this.msuWizard.CloseFromCancel += new System.ComponentModel.CancelEventHandler(this.msuWizard_CloseFromCancel);
            // 
            // wizardSelectInstallPage
            // 
            this.wizardSelectInstallPage.AccessibleDescription = null;
            this.wizardSelectInstallPage.AccessibleName = null;
            resources.ApplyResources(this.wizardSelectInstallPage, "wizardSelectInstallPage");
            this.wizardSelectInstallPage.BackgroundImage = null;
            this.wizardSelectInstallPage.Controls.Add(this.btnBrowse);
            this.wizardSelectInstallPage.Controls.Add(this.btnSelectFile);
            this.wizardSelectInstallPage.Controls.Add(this.txtInstallFile);
            this.wizardSelectInstallPage.Controls.Add(this.btnSearchForFiles);
            this.wizardSelectInstallPage.Font = null;
            this.wizardSelectInstallPage.IsFinishPage = false;
            this.wizardSelectInstallPage.Name = "wizardSelectInstallPage";
            this.wizardSelectInstallPage.CloseFromNext += new Gui.Wizard.PageEventHandler(this.wizardSelectInstallPage_CloseFromNext);
            this.wizardSelectInstallPage.ShowFromBack += new System.EventHandler(this.wizardSelectInstallPage_ShowFromBack);
            // 
            // btnBrowse
            // 
            this.btnBrowse.AccessibleDescription = null;
            this.btnBrowse.AccessibleName = null;
            resources.ApplyResources(this.btnBrowse, "btnBrowse");
            this.btnBrowse.BackgroundImage = null;
            this.btnBrowse.Font = null;
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // btnSelectFile
            // 
            this.btnSelectFile.AccessibleDescription = null;
            this.btnSelectFile.AccessibleName = null;
            resources.ApplyResources(this.btnSelectFile, "btnSelectFile");
            this.btnSelectFile.BackgroundImage = null;
            this.btnSelectFile.Font = null;
            this.btnSelectFile.Name = "btnSelectFile";
            this.btnSelectFile.TabStop = true;
            this.btnSelectFile.Theme = default(HPControls.HPRadioButton.ThemeType);
            this.btnSelectFile.UseVisualStyleBackColor = true;
            this.btnSelectFile.CheckedChanged += new System.EventHandler(this.btnSelectFile_CheckedChanged);
            // 
            // txtInstallFile
            // 
            this.txtInstallFile.AccessibleDescription = null;
            this.txtInstallFile.AccessibleName = null;
            resources.ApplyResources(this.txtInstallFile, "txtInstallFile");
            this.txtInstallFile.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.txtInstallFile.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.FileSystem;
            this.txtInstallFile.BackgroundImage = null;
            this.txtInstallFile.Font = null;
            this.txtInstallFile.Name = "txtInstallFile";
            this.txtInstallFile.KeyUp += new System.Windows.Forms.KeyEventHandler(this.txtInstallFile_KeyUp);
            // 
            // btnSearchForFiles
            // 
            this.btnSearchForFiles.AccessibleDescription = null;
            this.btnSearchForFiles.AccessibleName = null;
            resources.ApplyResources(this.btnSearchForFiles, "btnSearchForFiles");
            this.btnSearchForFiles.BackgroundImage = null;
            this.btnSearchForFiles.Checked = true;
            this.btnSearchForFiles.Font = null;
            this.btnSearchForFiles.Name = "btnSearchForFiles";
            this.btnSearchForFiles.TabStop = true;
            this.btnSearchForFiles.Theme = default(HPControls.HPRadioButton.ThemeType);
            this.btnSearchForFiles.UseVisualStyleBackColor = true;
            this.btnSearchForFiles.CheckedChanged += new System.EventHandler(this.btnSearchForFiles_CheckedChanged);
            // 
            // wizardProgressPage
            // 
            this.wizardProgressPage.AccessibleDescription = null;
            this.wizardProgressPage.AccessibleName = null;
            resources.ApplyResources(this.wizardProgressPage, "wizardProgressPage");
            this.wizardProgressPage.BackgroundImage = null;
            this.wizardProgressPage.Controls.Add(this.lblProgress);
            this.wizardProgressPage.Controls.Add(this.barProgress);
            this.wizardProgressPage.Font = null;
            this.wizardProgressPage.IsFinishPage = false;
            this.wizardProgressPage.Name = "wizardProgressPage";
            this.wizardProgressPage.ShowFromNext += new System.EventHandler(this.wizardProgressPage_ShowFromNext);
            // 
            // lblProgress
            // 
            this.lblProgress.AccessibleDescription = null;
            this.lblProgress.AccessibleName = null;
            resources.ApplyResources(this.lblProgress, "lblProgress");
            this.lblProgress.BackColor = System.Drawing.Color.Transparent;
            this.lblProgress.Name = "lblProgress";
            // 
            // barProgress
            // 
            this.barProgress.AccessibleDescription = null;
            this.barProgress.AccessibleName = null;
            resources.ApplyResources(this.barProgress, "barProgress");
            this.barProgress.BackColor = System.Drawing.Color.Transparent;
            this.barProgress.BackgroundImage = null;
            this.barProgress.Font = null;
            this.barProgress.Marquee = false;
            this.barProgress.Name = "barProgress";
            // 
            // wizardSelectPackagePage
            // 
            this.wizardSelectPackagePage.AccessibleDescription = null;
            this.wizardSelectPackagePage.AccessibleName = null;
            resources.ApplyResources(this.wizardSelectPackagePage, "wizardSelectPackagePage");
            this.wizardSelectPackagePage.BackgroundImage = null;
            this.wizardSelectPackagePage.Controls.Add(this.tablePackages);
            this.wizardSelectPackagePage.Font = null;
            this.wizardSelectPackagePage.IsFinishPage = false;
            this.wizardSelectPackagePage.Name = "wizardSelectPackagePage";
            this.wizardSelectPackagePage.CloseFromNext += new Gui.Wizard.PageEventHandler(this.wizardSelectPackagePage_CloseFromNext);
            this.wizardSelectPackagePage.AdvancedSelected += new System.EventHandler(this.wizardSelectPackagePage_AdvancedSelected);
            this.wizardSelectPackagePage.CloseFromBack += new Gui.Wizard.PageEventHandler(this.wizardSelectPackagePage_CloseFromBack);
            this.wizardSelectPackagePage.ShowFromBack += new System.EventHandler(this.wizardSelectPackagePage_ShowFromBack);
            this.wizardSelectPackagePage.ShowFromNext += new System.EventHandler(this.wizardSelectPackagePage_ShowFromNext);
            // 
            // tablePackages
            // 
            this.tablePackages.AccessibleDescription = null;
            this.tablePackages.AccessibleName = null;
            resources.ApplyResources(this.tablePackages, "tablePackages");
            this.tablePackages.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.tablePackages.BackgroundImage = null;
            this.tablePackages.HeaderFont = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tablePackages.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.tablePackages.Name = "tablePackages";
            this.tablePackages.CellCheckChanged += new XPTable.Events.CellCheckBoxEventHandler(this.tablePackages_CellCheckChanged);
            // 
            // wizardConnectPage
            // 
            this.wizardConnectPage.AccessibleDescription = null;
            this.wizardConnectPage.AccessibleName = null;
            resources.ApplyResources(this.wizardConnectPage, "wizardConnectPage");
            this.wizardConnectPage.BackgroundImage = null;
            this.wizardConnectPage.Controls.Add(this.lblStatus);
            this.wizardConnectPage.Controls.Add(this.barConnecting);
            this.wizardConnectPage.Font = null;
            this.wizardConnectPage.IsFinishPage = false;
            this.wizardConnectPage.Name = "wizardConnectPage";
            this.wizardConnectPage.ShowFromBack += new System.EventHandler(this.wizardConnectPage_ShowFromBack);
            this.wizardConnectPage.ShowFromNext += new System.EventHandler(this.wizardConnectPage_ShowFromNext);
            // 
            // lblStatus
            // 
            this.lblStatus.AccessibleDescription = null;
            this.lblStatus.AccessibleName = null;
            resources.ApplyResources(this.lblStatus, "lblStatus");
            this.lblStatus.BackColor = System.Drawing.Color.Transparent;
            this.lblStatus.Name = "lblStatus";
            // 
            // barConnecting
            // 
            this.barConnecting.AccessibleDescription = null;
            this.barConnecting.AccessibleName = null;
            resources.ApplyResources(this.barConnecting, "barConnecting");
            this.barConnecting.BackColor = System.Drawing.Color.Transparent;
            this.barConnecting.BackgroundImage = null;
            this.barConnecting.Font = null;
            this.barConnecting.Marquee = true;
            this.barConnecting.Name = "barConnecting";
            // 
            // FormUpdateWizard
            // 
            this.AccessibleDescription = null;
            this.AccessibleName = null;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.BackgroundImage = null;
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.msuWizard);
            this.Font = null;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormUpdateWizard";
            this.TopMost = true;
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.FormUpdateWizard_KeyUp);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormUpdateWizard_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.msuWizard.ResumeLayout(false);
            this.wizardSelectInstallPage.ResumeLayout(false);
            this.wizardSelectInstallPage.PerformLayout();
            this.wizardProgressPage.ResumeLayout(false);
            this.wizardSelectPackagePage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.tablePackages)).EndInit();
            this.wizardConnectPage.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
