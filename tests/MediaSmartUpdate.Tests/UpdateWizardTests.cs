/*
 * Tests MediaSmartUpdater and its wizard against the Service host. The cases are a full online
 * update, a cancel during download, a package deleted after being listed, installing from a local
 * file, the schedule settings, the privacy dialog and the signature check. Each wizard test starts
 * CheckForSoftwareUpdate inside Ui.Drive and hands it steps that wait for a given wizard page, act
 * on its controls and post a button click. Results are checked through the StatusUpdated messages,
 * files in the download folder and the host's request log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using HPConfiguration;
using Xunit;

namespace MediaSmartUpdate.Tests
{
    public class UpdateWizardTests
    {
        /// <summary>
        /// Page indices of the update wizard, compared with its PageIndex.
        /// </summary>
        const int SELECT = 0, CONNECTING = 1, AVAILABLE = 2, PROGRESS = 3;
        /// <summary>
        /// The updater's own resource strings, so the asserts match the exact messages it reports.
        /// </summary>
        static readonly ResourceManager Res = new ResourceManager("MediaSmartUpdate.Properties.Resources", typeof(MediaSmartUpdater).Assembly);

        [Fact]
        public void OnlineUpdate_DownloadsTickedPackage_SignedFileIsStartedAndNotifyDeleted()
        {
            string temp = Path.Combine(Service.Dir, "temp");
            Directory.CreateDirectory(temp);
            // Downloads land under TEMP, so pointing it here keeps them in this test's folder.
            Environment.SetEnvironmentVariable("TEMP", temp);
            // This request makes the host create its notify file, which a finished update is
            // expected to delete.
            new HttpRequestResponse(new URLs().MSU_INTERVAL_NOTICE).SendRequest();
            Assert.True(File.Exists(Service.Host.NotifyFile));

            MediaSmartUpdater msu = new MediaSmartUpdater(false);
            // Keeps the updater's finalizer from running later in the test process.
            GC.SuppressFinalize(msu);
            List<string> messages = new List<string>();
            int percent = -1, firstPage = -1;
            // Events may come from another thread; percent keeps the highest value seen.
            msu.StatusUpdated += (s, e) => { lock (messages) { messages.AddRange(e.messages); percent = Math.Max(percent, e.percentage); } };
            string title = null;
            Ui.Drive(() => msu.CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK),
                () => { FormUpdateWizard w = Ui.Forms().OfType<FormUpdateWizard>().FirstOrDefault(); if (w == null) return false; firstPage = Ui.Wizard(w).PageIndex; return true; },
                () =>
                {
                    FormUpdateWizard w = Ui.OpenWizard(AVAILABLE);
                    XPTable.Models.Table table = w == null ? null : Ui.Find<XPTable.Models.Table>(w, "tablePackages");
                    if (table == null || table.TableModel == null)
                        return false;
                    XPTable.Models.Row row = table.TableModel.Rows[0];
                    title = row.Cells[0].Text;
                    // Unticking the row leaves Next disabled; the row is ticked again before Next
                    // is clicked.
                    row.Cells[0].Checked = false;
                    Assert.False(Ui.Wizard(w).NextEnabled);
                    row.Cells[0].Checked = true;
                    Ui.Post(w, Ui.Wizard(w).btnNext.PerformClick);
                    return true;
                });

            // The wizard's first page, recorded by the first step, is CONNECTING.
            Assert.Equal(CONNECTING, firstPage);
            // The row's title is the package's file name without .exe.
            Assert.Equal("update-2.0", title);
            Assert.Equal(100, percent);
            Assert.True(File.Exists(Path.Combine(temp, "update-2.0.exe")));
            Assert.Contains(Res.GetString("UpdateLaunched"), messages);
            Assert.DoesNotContain(Res.GetString("InvalidSignature"), messages);
            Assert.False(File.Exists(Service.Host.NotifyFile));
            // The notify file is removed through a single DELETE request to the host.
            Assert.Equal(1, Service.Requests("DELETE"));
            // The update ran by its full path in the download folder, where it leaves its mark.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(temp, "ran.txt")); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(Path.Combine(temp, "ran.txt")));
        }

        /// <summary>Ticks only the package with the title on the package page, then Next.</summary>
        static Func<bool> Pick(string title)
        {
            // Every row is set, so rows ticked by default are unticked and only the row with the
            // matching title stays ticked.
            return () =>
            {
                FormUpdateWizard w = Ui.OpenWizard(AVAILABLE);
                XPTable.Models.Table table = w == null ? null : Ui.Find<XPTable.Models.Table>(w, "tablePackages");
                if (table == null || table.TableModel == null)
                    return false;
                foreach (XPTable.Models.Row row in table.TableModel.Rows)
                    row.Cells[0].Checked = row.Cells[0].Text == title;
                Ui.Post(w, Ui.Wizard(w).btnNext.PerformClick);
                return true;
            };
        }

        [Fact]
        public void OnlineUpdate_CheckCancelledWhileDownloading_EndsWithoutError()
        {
            string temp = Path.Combine(Service.Dir, "temp-cancel");
            Directory.CreateDirectory(temp);
            Environment.SetEnvironmentVariable("TEMP", temp);
            MediaSmartUpdater msu = new MediaSmartUpdater(false);
            GC.SuppressFinalize(msu);
            List<string> messages = new List<string>();
            bool cancelled = false;
            // The check is cancelled at the download's first progress, while the file is open.
            msu.StatusUpdated += (s, e) =>
            {
                lock (messages)
                    messages.AddRange(e.messages);
                // The flag makes CancelCheck run only once, at the first IN_PROGRESS status.
                if (e.status == "IN_PROGRESS" && !cancelled)
                {
                    cancelled = true;
                    msu.CancelCheck();
                }
            };
            Ui.Drive(() => msu.CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK), Pick("update-2.0"));

            Assert.True(cancelled);
            // The downloader's cancel message shows the cancel took effect, and no message
            // mentions a NullReferenceException.
            Assert.Contains(Pantheon.Software.Networking.FileDownloader.CancelledMessage, messages);
            Assert.DoesNotContain(messages, m => m.Contains(typeof(NullReferenceException).Name));
            // The partly downloaded file is not left behind.
            Assert.False(File.Exists(Path.Combine(temp, "update-2.0.exe")));
        }

        [Fact]
        public void OnlineUpdate_PackageGone_StatusPolledUntilCancel_ClosedWizardStopsHearing()
        {
            string gone = Path.Combine(Service.Packages, "zz-gone.exe");
            // An empty file is enough to be listed as the package zz-gone.
            File.WriteAllText(gone, "");
            MediaSmartUpdater msu = new MediaSmartUpdater(false);
            GC.SuppressFinalize(msu);
            int polls = 0;
            Ui.Drive(() => msu.CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK),
                () =>
                {
                    if (Ui.OpenWizard(AVAILABLE) == null)
                        return false;
                    // Deleted only after the list is shown, so the chosen package is gone when its
                    // download starts.
                    File.Delete(gone);
                    return true;
                },
                Pick("zz-gone"),
                () =>
                {
                    // Waits for the host to log the download request, then notes how many status
                    // polls came before it.
                    if (Service.Requests("updatefile/zz-gone") == 0)
                        return false;
                    polls = Service.Requests("rest/status");
                    return true;
                },
                () =>
                {
                    // the 404 falls back to polling the status
                    FormUpdateWizard w = Ui.OpenWizard(PROGRESS);
                    if (w == null || Service.Requests("rest/status") <= polls)
                        return false;
                    Ui.Post(w, Ui.Wizard(w).btnCancel.PerformClick);
                    return true;
                });

            // The event's backing field is null once the wizard closes, so no handler is left
            // subscribed.
            Assert.Null(typeof(MediaSmartUpdater).GetField("StatusUpdated", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(msu));
        }

        [Fact]
        public void InstallFromFile_MissingAndUnsignedFilesShownInMessageBox_CancelTellsService()
        {
            string unsigned = Path.Combine(Service.Dir, "local-update.exe");
            // A copy of the wizard assembly gives an executable that carries no signature.
            File.Copy(typeof(Gui.Wizard.Wizard).Assembly.Location, unsigned, true);
            // Baseline count: installing from a file must add no DELETE requests.
            int deletes = Service.Requests("DELETE");
            MediaSmartUpdater msu = new MediaSmartUpdater(false);
            GC.SuppressFinalize(msu);
            List<string> captions = new List<string>();
            int cancels = 0;
            XpressShared.frmFileBrowser browser = null;
            // Builds a step that, on the SELECT page, chooses the file option, types the path and
            // clicks Next, all in one posted action.
            Func<string, Func<bool>> install = path => () =>
            {
                FormUpdateWizard w = Ui.OpenWizard(SELECT);
                if (w == null)
                    return false;
                Ui.Post(w, () =>
                {
                    Ui.Find<RadioButton>(w, "btnSelectFile").Checked = true;
                    Ui.Find<TextBox>(w, "txtInstallFile").Text = path;
                    Ui.Wizard(w).btnNext.PerformClick();
                });
                return true;
            };
            Func<bool> closeMessage = () =>
            {
                // The message box is found by its type name, and its caption is recorded before it
                // is closed.
                Form box = Ui.Forms().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null)
                    return false;
                captions.Add(box.Text);
                Ui.Post(box, box.Close);
                return true;
            };
            Ui.Drive(() => msu.CheckForSoftwareUpdate(new URLs().MSU_FORCE_UPDATE_CHECK),
                () =>
                {
                    FormUpdateWizard w = Ui.OpenWizard(AVAILABLE);
                    // Waits until the Advanced button shows on the package page; clicking it leads
                    // to the SELECT page.
                    if (w == null || !Ui.Wizard(w).btnAdvanced.Visible)
                        return false;
                    Ui.Post(w, Ui.Wizard(w).btnAdvanced.PerformClick);
                    return true;
                },
                () =>
                {
                    FormUpdateWizard w = Ui.OpenWizard(SELECT);
                    if (w == null)
                        return false;
                    Ui.Post(w, () =>
                    {
                        Ui.Find<RadioButton>(w, "btnSelectFile").Checked = true;
                        Ui.Find<Button>(w, "btnBrowse").PerformClick();
                    });
                    return true;
                },
                () =>
                {
                    browser = Ui.Forms().OfType<XpressShared.frmFileBrowser>().FirstOrDefault();
                    if (browser == null)
                        return false;
                    // Closes the browser without a choice; the assert below checks that it was
                    // disposed.
                    Ui.Post(browser, browser.Close);
                    return true;
                },
                install(Path.Combine(Service.Dir, "missing.exe")), closeMessage,
                install(unsigned), closeMessage,
                () =>
                {
                    FormUpdateWizard w = Ui.OpenWizard(SELECT);
                    if (w == null)
                        return false;
                    // Counts cancel requests before the click, so the assert below can see a new
                    // one.
                    cancels = Service.Requests("/cancelupdate");
                    Ui.Post(w, Ui.Wizard(w).btnCancel.PerformClick);
                    return true;
                });

            Assert.True(browser.IsDisposed);
            // The captions are exception type names, in order: first the missing file, then the
            // unsigned one.
            Assert.Equal(new[] { typeof(FileNotFoundException).ToString(), typeof(InvalidDataException).ToString() }, captions);
            Assert.True(Service.Requests("/cancelupdate") > cancels);
            Assert.Equal(deletes, Service.Requests("DELETE"));
        }

        [Fact]
        public void ScheduleSettings_PolicyCopiedOnce_WrittenAndReadBack_DefaultsWhenServiceDown()
        {
            string au = @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update";
            // Clearing this flag lets this run copy the policy values again.
            RegistryHelper.DeleteValue(KeyNames.REG_HPMSS, KeyNames.REG_HPUPDATEMSCHECKED);
            RegistryHelper.SetIntValue(au, "NoAutoUpdate", 0);
            RegistryHelper.SetIntValue(au, "AUOptions", 3);
            RegistryHelper.SetIntValue(au, "ScheduledInstallDay", 2);

            // Nothing listens on a fresh free port, so this updater cannot reach a service.
            MediaSmartUpdater down = new MediaSmartUpdater(new URLs("localhost:" + Service.FreePort()));
            GC.SuppressFinalize(down);
            MediaSmartUpdater.Settings s = down.GetSettingsValues();
            // With no service, defaults come back and the flag stays unset, so the policy is not
            // copied.
            Assert.Equal(new object[] { 1, false, true, "" }, new object[] { s.nDays, s.never, s.notify, s.date });
            Assert.False(RegistryHelper.GetBoolValue(KeyNames.REG_HPUPDATEMSCHECKED, false));

            MediaSmartUpdater msu = new MediaSmartUpdater(false);
            GC.SuppressFinalize(msu);
            s = msu.GetSettingsValues();
            // With the service up, the values copied from the policy written above come back, and
            // the flag is set.
            Assert.Equal(new object[] { 7, false, true }, new object[] { s.nDays, s.never, s.notify });
            Assert.True(RegistryHelper.GetBoolValue(KeyNames.REG_HPUPDATEMSCHECKED, false));

            long now = IniFile.GetTimeStamp(DateTime.Now);
            msu.UpdateMSUConfig(14, true, false, now);
            // Changing the policy and building another updater shows that the copy is not repeated
            // while the flag is set.
            RegistryHelper.SetIntValue(au, "ScheduledInstallDay", 0);
            GC.SuppressFinalize(new MediaSmartUpdater(false));
            s = msu.GetSettingsValues();
            // The date comes back as the short date form of the stored timestamp.
            Assert.Equal(new object[] { 14, true, false, IniFile.GetDateTime(now).ToShortDateString() }, new object[] { s.nDays, s.never, s.notify, s.date });
        }

        [Fact]
        public void PrivacyDialog_OpensAndCloses()
        {
            Privacy p = new Privacy();
            string text = null;
            Ui.Drive(() => p.ShowDialog(), () =>
            {
                if (!p.Visible)
                    return false;
                // Reads the statement text while the dialog is still open.
                text = Ui.Find<TextBox>(p, "txtStatement").Text;
                Ui.Post(p, Ui.Find<Button>(p, "btnClose").PerformClick);
                return true;
            });
            Assert.Contains("update", text);
            Assert.False(p.Visible);
        }

        [Fact]
        public void VerifySignature_UnsignedAndOtherPublisherFilesFail()
        {
            string dir = Path.Combine(Service.Dir, "sign");
            Directory.CreateDirectory(dir);
            string unsigned = Path.Combine(dir, "unsigned.exe"), other = Path.Combine(dir, "other.exe");
            File.Copy(typeof(Gui.Wizard.Wizard).Assembly.Location, unsigned);
            File.Copy(unsigned, other);
            // Signed under no trusted root, though the run's store trusts the publisher's root.
            Service.Run(dir, "makecert", "-n \"CN=Other Publisher\" -r -sv o.pvk o.cer");
            Service.Run(dir, "cert2spc", "o.cer o.spc");
            Service.Run(dir, "signcode", "-spc o.spc -v o.pvk -a sha1 other.exe");
            // The file does carry a signature, so the failure below comes from its publisher
            // rather than from a missing signature.
            Assert.Contains("Other Publisher", X509Certificate.CreateFromSignedFile(other).Subject);

            HpAppLog log = new HpAppLog("test");
            Assert.False(Verify.VerifyHPSignature(unsigned, log));
            Assert.False(Verify.VerifyHPSignature(other, log));
            // A missing path gives false instead of throwing.
            Assert.False(Verify.VerifyHPSignature(Path.Combine(dir, "missing.exe"), log));
        }
    }
}
