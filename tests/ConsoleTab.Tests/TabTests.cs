/*
 * Drives the console tab end to end through the static Host helpers. Each test resets the
 * registry, ini and file state, opens the tab form, finds a tile by type and its controls by name,
 * then clicks, slides or changes settings and files. It asserts on control text, registry values,
 * counts of requests the update service received, and what the tab asked the console to open
 * (Asked). Changes that arrive from watchers must reach the form on its own thread: a change
 * handler records ManagedThreadId and the test compares it with its own. Closing the form must
 * stop those watchers. Drive runs an action while the given handlers deal with the forms or wizard
 * it brings up.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using HPConfiguration;
using MediaSmartUpdate;
using Microsoft.HomeServer.HomeServerConsoleTab.HP;
using Microsoft.Win32;
using Xunit;
using static ConsoleTab.Tests.Host;

namespace ConsoleTab.Tests
{
    /// <summary>The console tab's jobs, each done through the example host as a user would.</summary>
    public class TabTests : IDisposable
    {
        /// <summary>
        /// Shorthand for the assistant's registry key; the assistant test reads and writes its step
        /// flags through it.
        /// </summary>
        const string A = KeyNames.REG_HPMSS_ASSISTANT;

        /// <summary>
        /// xUnit disposes each test class instance after its one test, so Reset runs after every
        /// test as well as at the start of each.
        /// </summary>
        public void Dispose()
        {
            Reset();
        }

        /// <summary>Cancels the update wizard once it has reached the page and Cancel is enabled.</summary>
        static Func<bool> CancelWizard(int page)
        {
            // The predicate returns false until a visible update wizard exists, has reached the
            // page index and has Cancel enabled. Once it has queued the Cancel click it returns
            // true, which lets Drive treat the wizard as answered.
            return () =>
            {
                // Only a visible wizard form counts; with none, FirstOrDefault gives null and the
                // predicate keeps returning false.
                Form w = Application.OpenForms.OfType<FormUpdateWizard>().FirstOrDefault(x => x.Visible);
                Gui.Wizard.Wizard wizard = w == null ? null : Find<Gui.Wizard.Wizard>(w, "msuWizard");
                if (wizard == null || wizard.PageIndex < page || !wizard.btnCancel.Enabled)
                    return false;
                // BeginInvoke only queues the click on the form's thread, so the predicate returns
                // before the Cancel handlers run rather than running them inside itself.
                w.BeginInvoke(new MethodInvoker(wizard.btnCancel.PerformClick));
                return true;
            };
        }

        [Fact]
        public void Tiles_FollowTabSection_NameThatDoesNotLoadLeavesEmptyTileInFirstFive()
        {
            Reset();
            Assert.Equal("SU LED RA DAAP WS AI EMPTY EMPTY", Names(Open()));
            // The unknown FirstRight name still yields a tile, EMPTY, where LED stood by default.
            // The expected string also drops to seven names, ending in MCPC from Custom4.
            Reset("Tab:FirstRight=HPTabItemNOPE", "Tab:Custom2=NOPE", "Tab:Custom4=HPTabItemMCPC");
            Assert.Equal("SU EMPTY RA DAAP WS EMPTY MCPC", Names(Open()));
        }

        [Fact]
        public void SoftwareUpdates_ScheduleAndDateFromService_LinksGoToConsoleWizardAndUninstall()
        {
            Reset();
            // With the service port set to 1, the tile is expected to show the date as Unknown and
            // to leave both Install and Revoke disabled.
            RegistryHelper.SetIntValue(KeyNames.REG_HTTP_PORT, 1);
            {
                Form f = Open();
                HPTabItemSU su = Tile<HPTabItemSU>(f);
                Assert.Equal("Unknown", Find<LinkLabel>(su, "lblDate").Text);
                Assert.False(Find<LinkLabel>(su, "lnkInstall").Enabled);
                Assert.False(Find<LinkLabel>(su, "linkLabelRevoke").Enabled);
            }

            Reset();
            // The same ms value is formatted by IniFile.GetDateTime and ToShortDateString for the
            // expected label, so the check holds in any culture.
            long ms = 1589716800000;
            new MediaSmartUpdater(false).UpdateMSUConfig(7, false, false, ms);
            Directory.CreateDirectory(@"data\.updates\");
            // An empty .notify flag in the updates folder, together with the LatestRevision value
            // below, is what the enabled Install and Revoke links are checked against.
            File.WriteAllText(@"data\.updates\\.notify", "");
            RegistryHelper.SetStringValue(KeyNames.REG_HPMSS, "LatestRevision", "{0A1B2C3D-0000-0000-0000-000000000001}");
            {
                Form f = Open();
                HPTabItemSU su = Tile<HPTabItemSU>(f);
                Assert.Equal("Automatically", Find<Label>(su, "lblSetting").Text);
                Assert.Equal(IniFile.GetDateTime(ms).ToShortDateString(), Find<LinkLabel>(su, "lblDate").Text);
                Click(Find<LinkLabel>(su, "lnkConfigure"));
                Click(Find<LinkLabel>(su, "lblDate"));
                // Asked joins the requests in the order the links were clicked: the settings page
                // from Configure, then the readme URL on this machine's host name from the date
                // link.
                Assert.Equal("OpenSettings {d5e81b6a-3c74-4f90-a2d8-1e6b7c0f4a95}\nOpenUrl http://" + System.Net.Dns.GetHostName() + "/readme.htm",
                    Asked());

                // Reading the count before and after the click shows that the link made exactly
                // one forced catalog check. The wizard it opens is cancelled once it reaches page
                // index 2.
                int checks = Requests("catalog?force=true");
                Drive(() => Click(Find<LinkLabel>(su, "configTORRALIOLink")), CancelWizard(2));
                Assert.Equal(checks + 1, Requests("catalog?force=true"));
                LinkLabel install = Find<LinkLabel>(su, "lnkInstall");
                Assert.True(install.Enabled);
                // Each Install fetches the downloaded update and its wizard closes when done; the
                // second Install too.
                string update = Path.Combine(Dir, "msu-packages", "update-2.0.exe");
                // Any existing file serves as the package. The test assembly's copy gives
                // updatefile a file to send, and the copy is deleted after both installs.
                File.Copy(typeof(Gui.Wizard.Wizard).Assembly.Location, update);
                int asked = Requests("updatefile?downloaded=true");
                // Two rounds: each click must add exactly one updatefile request, so with asked =
                // 5, the counts expected are 6 and then 7.
                for (int i = 1; i <= 2; i++)
                {
                    Drive(() => Click(install));
                    Assert.Equal(asked + i, Requests("updatefile?downloaded=true"));
                }
                File.Delete(update);
                // The notify file leaving the watched folder turns Install off, on the tab's thread.
                string watched = Path.Combine(@"data\.updates\", ".notify");
                File.WriteAllText(watched, "");
                // The flag is created and half a second pumped first. The handler is attached only
                // afterwards, so seen records only the change caused by the deletion.
                Pump(500);
                int ui = Thread.CurrentThread.ManagedThreadId, seen = 0;
                install.EnabledChanged += delegate { seen = Thread.CurrentThread.ManagedThreadId; };
                File.Delete(watched);
                Assert.True(WaitFor(() => !install.Enabled));
                // seen equals ui only if EnabledChanged fired on the test's thread, which also
                // runs the form; a change raised on the watcher's thread would fail here.
                Assert.Equal(ui, seen);

                LinkLabel revoke = Find<LinkLabel>(su, "linkLabelRevoke");
                Assert.True(revoke.Enabled);
                Click(revoke);
                // Revoke disables itself once clicked, with no further state set up by the test.
                Assert.False(revoke.Enabled);

                // A closed tab lets go of its watcher.
                int watches = Watches();
                Close(f);
                Assert.True(WaitFor(() => Watches() < watches));
            }
        }

        [Fact]
        public void Light_BarAndImagesSetBrightness_CtrlShiftAltClickSwitchesToThemes()
        {
            Reset();
            Form f = Open();
            HPTabItemLED led = Tile<HPTabItemLED>(f);
            TrackBar bar = Find<TrackBar>(led, "trackLED");
            // A missing value reads as -1, so a write that never happened can't pass as brightness
            // 0.
            Func<string, int> reg = name => RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_LEDS, name, -1);
            Click(Find<PictureBox>(led, "darkLED"));
            Assert.Equal(0, reg(KeyNames.REG_LED_BRIGHTNESS));
            Click(Find<PictureBox>(led, "brightLED"));
            Assert.Equal(9, reg(KeyNames.REG_LED_BRIGHTNESS));
            Slide(bar, 3);
            Assert.Equal(3, reg(KeyNames.REG_LED_BRIGHTNESS));

            PictureBox image = Find<PictureBox>(led, "itemImage");
            // The finally releases the held modifier keys even when Click throws, so no later test
            // runs with them down.
            HoldModifiers(true);
            try { Click(image); }
            finally { HoldModifiers(false); }
            Assert.Equal("Light themes", Find<Label>(led, "itemTitle").Text);
            // In theme mode the bar's range is the theme list. Sliding to its end stores that
            // index as REG_LED_THEME and shows the matching LEDTheme name. Brightness stays at the
            // 3 set earlier, so the theme slide wrote only the theme value.
            Assert.True(bar.Maximum > 0);
            Slide(bar, bar.Maximum);
            Assert.Equal(bar.Maximum, reg(KeyNames.REG_LED_THEME));
            Assert.Equal(new HPMediaSmartServer.LEDTheme(false).Name, Find<Label>(led, "themeLabel").Text);
            Assert.Equal(3, reg(KeyNames.REG_LED_BRIGHTNESS));

            // A click without modifiers switches back to brightness, whose bar again runs up to 9.
            Click(image);
            Assert.Equal("Light", Find<Label>(led, "itemTitle").Text);
            Assert.Equal(9, bar.Maximum);
        }

        [Fact]
        public void RemoteAccess_ShowsDomainUrlAndFollowsChanges_ConfigureAsksConsole()
        {
            Reset();
            Form f = Open();
            HPTabItemRA ra = Tile<HPTabItemRA>(f);
            TextBox address = Find<TextBox>(ra, "lblWebAddress");
            Assert.Equal("Not configured", address.Text);
            int ui = Thread.CurrentThread.ManagedThreadId, seen = 0;
            address.TextChanged += delegate { seen = Thread.CurrentThread.ManagedThreadId; };
            RegistryHelper.SetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINURL, "https://home.example.org");
            Assert.True(WaitFor(() => address.Text == "https://home.example.org"));
            // The registry monitor's change must reach the text box on the test's own thread.
            Assert.Equal(ui, seen);
            Assert.Equal("Modify", Find<LinkLabel>(ra, "linkConfigure").Text);
            Click(Find<LinkLabel>(ra, "linkConfigure"));
            Assert.Equal("OpenSettings {57af2708-5b34-44c3-9920-73ba3dc61d89}", Asked());

            // A closed tab's monitor stops: later changes leave the address as it was.
            Close(f);
            // After the close, a later registry change plus 1.5 seconds of pumping must leave the
            // address as it was, showing the monitor has stopped.
            RegistryHelper.SetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINURL, "https://other.example.org");
            Pump(1500);
            Assert.Equal("https://home.example.org", address.Text);
        }

        [Fact]
        public void MusicSharing_ServerNameFromMediaServerConfig_ServiceState()
        {
            Reset();
            // The folder is at the root of the current drive. The finally removes only the .conf
            // file and leaves the folder.
            Directory.CreateDirectory(@"\Firefly Media Server");
            File.WriteAllText(@"\Firefly Media Server\mt-daapd.conf", "[general]\nservername=Family Music\n");
            try
            {
                Form f = Open();
                HPTabItemDAAP daap = Tile<HPTabItemDAAP>(f);
                Assert.Equal("Family Music", Find<Label>(daap, "serverName").Text);
                Assert.Equal("Modify", Find<LinkLabel>(daap, "serverConfigLink").Text);
                // There is no such service here: it shows as disabled.
                Assert.Equal("Disabled", Find<Label>(daap, "serverStatus").Text);
            }
            finally { File.Delete(@"\Firefly Media Server\mt-daapd.conf"); }
        }

        [Fact]
        public void WebShare_ConfiguredFromEmailType_ConfigureOpensSettingsOrWizardWithoutConsole()
        {
            // An empty e-mail type leaves web share Not configured, and Configure asks the console
            // for the web share settings page.
            Reset("email:type=");
            {
                Form f = Open();
                HPTabItemWS ws = Tile<HPTabItemWS>(f);
                Assert.Equal("Not configured", ws.lblWebshareTitle.Text);
                Click(Find<LinkLabel>(ws, "configureWebshare"));
                Assert.Equal("OpenSettings {a47f0c3b-9e25-4d61-8c1f-5b2e6d9a0f73}", Asked());
            }

            Reset();
            {
                // Opened with false, the same link shows the WebshareEmailWizard form instead. The
                // handler fills in type and host and presses OK. The checks that follow see the
                // title change, the form disposed, and the host stored in the ini file's email
                // section.
                Form f = Open(false);
                HPTabItemWS ws = Tile<HPTabItemWS>(f);
                Form wizard = null;
                Drive(() => Click(Find<LinkLabel>(ws, "configureWebshare")), On("WebshareEmailWizard", w =>
                {
                    wizard = w;
                    Find<ComboBox>(w, "typeBox").SelectedItem = "smtp";
                    Find<TextBox>(w, "hostBox").Text = "mail.example.org";
                    Find<Button>(w, "okButton").PerformClick();
                }));
                Assert.True(WaitFor(() => ws.lblWebshareTitle.Text == "Configured"));
                Assert.True(wizard.IsDisposed);
                Assert.Equal("Modify web share", Find<LinkLabel>(ws, "configureWebshare").Text);
                IniFile ini = new IniFile();
                ini.WorkingSection = "email";
                ini.Load();
                Assert.Equal("mail.example.org", ini.GetString("host"));
            }
        }

        static void Msi(string file, string code)
        {
            // A minimal WiX source whose Product Id and UpgradeCode are both the given code, so
            // each built package carries a known product code.
            File.WriteAllText("addin.wxs", "<?xml version=\"1.0\"?><Wix xmlns=\"http://schemas.microsoft.com/wix/2006/wi\">" +
                "<Product Id=\"" + code + "\" Name=\"Add-In\" Language=\"1033\" Version=\"1.0.0\" Manufacturer=\"Test\" UpgradeCode=\"" + code + "\">" +
                "<Package InstallerVersion=\"200\" Compressed=\"yes\"/><Directory Id=\"TARGETDIR\" Name=\"SourceDir\"/><Feature Id=\"Main\" Level=\"1\"/></Product></Wix>");
            // wixl is started directly, without the shell, from the search path. A nonzero exit
            // fails the test at once rather than leaving a package missing.
            Process p = Process.Start(new ProcessStartInfo("wixl", "-o \"" + file + "\" addin.wxs") { UseShellExecute = false });
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        [Fact]
        public void AddIns_CountsReadyAndInstalledFollowTheFolder_LinkOpensAddInsSettings()
        {
            Reset();
            const string installed = "{B0000000-0000-0000-0000-000000000001}";
            Msi(Path.Combine(AddInsDir, "one.msi"), installed);
            Msi(Path.Combine(AddInsDir, "two.msi"), "{B0000000-0000-0000-0000-000000000002}");
            // Registering one product code under the Uninstall key makes one.msi count as
            // installed and leaves two.msi ready. That gives one of each.
            Registry.LocalMachine.CreateSubKey(KeyNames.REG_UNINSTALL + @"\" + installed).Close();
            try
            {
                Form f = Open();
                HPTabItemAI ai = Tile<HPTabItemAI>(f);
                Assert.Equal("1 add-in ready to install", Find<Label>(ai, "statusNew").Text);
                Assert.Equal("1 add-in installed", Find<Label>(ai, "statusInstalled").Text);
                int ui = Thread.CurrentThread.ManagedThreadId, seen = 0;
                Find<Label>(ai, "statusNew").TextChanged += delegate { seen = Thread.CurrentThread.ManagedThreadId; };
                // A third package arriving in the watched folder must raise the ready count from 1
                // to 2 on the test's thread.
                Msi(Path.Combine(AddInsDir, "three.msi"), "{B0000000-0000-0000-0000-000000000003}");
                Assert.True(WaitFor(() => Find<Label>(ai, "statusNew").Text == "2 add-ins ready to install"));
                Assert.Equal(ui, seen);
                Click(Find<LinkLabel>(ai, "addinsLink"));
                Assert.Equal("OpenSettings {f9979845-1b26-445b-955c-bc8d6b2280fa}", Asked());

                // A closed tab's tile no longer hears the folder; an open one does.
                Label ready = Find<Label>(ai, "statusNew");
                // The old tile's label is kept before closing. After a fourth package, the new
                // tab's tile reads 3 ready while the old label stays at 2.
                Close(f);
                Form g = Open();
                Msi(Path.Combine(AddInsDir, "four.msi"), "{B0000000-0000-0000-0000-000000000004}");
                Assert.True(WaitFor(() => Find<Label>(Tile<HPTabItemAI>(g), "statusNew").Text == "3 add-ins ready to install"));
                Assert.Equal("2 add-ins ready to install", ready.Text);
            }
            finally
            {
                // Only the packages are removed here; the Uninstall key created above stays.
                foreach (string msi in Directory.GetFiles(AddInsDir))
                    File.Delete(msi);
            }
        }

        [Fact]
        public void PhotoCenter_EnabledOrDisabledFromMcpcSection()
        {
            // Custom3 places the photo tile. The MCPC section's Enabled value alone decides
            // Enabled versus Disabled.
            Reset("Tab:Custom3=HPTabItemMCPC", "MCPC:Enabled=True");
            Assert.Equal("Enabled", Find<Label>(Tile<HPTabItemMCPC>(Open()), "mcpcStatus").Text);
            Reset("Tab:Custom3=HPTabItemMCPC");
            Assert.Equal("Disabled", Find<Label>(Tile<HPTabItemMCPC>(Open()), "mcpcStatus").Text);
        }

        static string Marks(Form a)
        {
            // For Step1 to Step7 it reads pixel (8,8) of each button's background, and a red
            // channel under 100 gives G, otherwise Y. "GYYYYYY" means only step 1 passed. The cast
            // throws when the image is not a Bitmap.
            return string.Concat(Enumerable.Range(1, 7).Select(i =>
                ((Bitmap)Find<Control>(a, "Step" + i + "Button").BackgroundImage).GetPixel(8, 8).R < 100 ? "G" : "Y"));
        }

        [Fact]
        public void Assistant_ButtonOpensAndCloses_StepsFollowFlags_ConfigureHelpAndRestartNotice()
        {
            Reset();
            RegistryHelper.SetBoolValue(A, KeyNames.REG_HPUPDATE, true);
            Form f = Open();
            ToolStripButton button = (ToolStripButton)Find<ToolStrip>(f, "consoleToolBar1").Items["assistantButton"];
            button.PerformClick();
            Pump(300);
            // Single throws unless exactly one visible Assistant is open, so a duplicate or
            // missing window fails here.
            Assistant a = Application.OpenForms.OfType<Assistant>().Single(x => x.Visible);
            Assert.True(a.Visible);
            Assert.True(RegistryHelper.GetBoolValue(A, KeyNames.REG_ASSIST, false));
            // The assistant has exactly seven steps; no eighth button may exist.
            Assert.Empty(a.Controls.Find("Step8Button", true));
            Assert.Equal("GYYYYYY", Marks(a));
            int ui = Thread.CurrentThread.ManagedThreadId, seen = 0;
            Find<Control>(a, "Step7Button").BackgroundImageChanged += delegate { seen = Thread.CurrentThread.ManagedThreadId; };
            RegistryHelper.SetBoolValue(A, KeyNames.REG_LEARN, true);
            // The wait's result is not checked. The Equal that follows repeats the check so that a
            // failure shows the marks actually seen.
            WaitFor(() => Marks(a) == "GYYYYYG");
            Assert.Equal("GYYYYYG", Marks(a));
            Assert.Equal(ui, seen);

            Click(Find<Control>(a, "Step3Button"));
            Assert.Equal("Task 3 of 7: Remote access", Find<Label>(a, "stepTitle").Text);
            // Task 3 is stored as step 2, the zero-based index.
            Assert.Equal(2, RegistryHelper.GetIntValue(A, KeyNames.REG_STEP, -1));
            Click(Find<LinkLabel>(a, "stepHelpLink"));
            // Configure shows a MessageBoxForm, which the handler closes. Together with the help
            // link, this yields the two requests checked next.
            Drive(() => Find<Button>(a, "configureButton").PerformClick(), On("MessageBoxForm", m => m.Close()));
            Assert.Equal("OpenHelp server.chm assistant_remote.htm\nOpenSettings {57af2708-5b34-44c3-9920-73ba3dc61d89}",
                Asked());
            Assert.False(a.Visible);
            Assert.True(RegistryHelper.GetBoolValue(A, KeyNames.REG_REMOTE, false));
            Assert.True(RegistryHelper.GetBoolValue(A, KeyNames.REG_RESTART, false));
            // The default of true means a missing value fails too; only an explicit false passes.
            Assert.False(RegistryHelper.GetBoolValue(A, KeyNames.REG_ASSIST, true));

            button.PerformClick();
            Pump(300);
            a = Application.OpenForms.OfType<Assistant>().Single(x => x.Visible);
            Assert.Equal("Task 3 of 7: Remote access", Find<Label>(a, "stepTitle").Text);
            // The assistant reopens at the stored task 3, and step 3 is now marked because
            // REG_REMOTE was set.
            Assert.Equal("GYGYYYG", Marks(a));
            Stopwatch w = Stopwatch.StartNew();
            Drive(() => button.PerformClick());
            // The time limit stands in for the restart notice: the assert's message names a notice
            // shown again as the cause of a slow close.
            Assert.True(w.Elapsed.TotalSeconds < 30, "the restart notice showed again");
            Assert.False(a.Visible);

            // The tool bar button shows when all seven are complete, the web share step by its e-mail setting.
            Func<bool> complete = () => ((Bitmap)button.Image).GetPixel(8, 8).R < 100;
            // After GYGYYYG three steps are done, and these three flags bring that to six. The
            // check below stays false until the e-mail type completes the web share step as the
            // seventh.
            foreach (string flag in new[] { KeyNames.REG_USERACCOUNTS, KeyNames.REG_ADDINS, KeyNames.REG_MEDIASHARING })
                RegistryHelper.SetBoolValue(A, flag, true);
            Pump(1500);
            Assert.False(complete());
            SetIni("email:type=smtp");
            Assert.True(WaitFor(complete));

            // A closed tab's monitor stops: its button gets no new image.
            Close(f);
            Image left = button.Image;
            RegistryHelper.SetBoolValue(A, KeyNames.REG_ADDINS, false);
            Pump(1500);
            // Assert.Same compares references, so any new image assigned after the close fails
            // even if it looks the same.
            Assert.Same(left, button.Image);
        }

        [Fact]
        public void FirstShow_UpdateSplashChecksThenAssistantSplash_DismissalRecordsNoSplash()
        {
            Reset();
            // Deleting REG_OOBE makes the tab treat this as its first show; afterwards the value
            // must read 2.
            Registry.LocalMachine.OpenSubKey(KeyNames.REG_HPMSS, true).DeleteValue(KeyNames.REG_OOBE);
            int checks = Requests("catalog?force=true");
            Form f = null, privacy = null;
            // UpdateSplash is handled twice: first its link opens Privacy, which is closed, then
            // its button starts a check. That check's wizard is cancelled at page index 2 before
            // AssistantSplash is dismissed.
            Drive(() => f = Open(),
                On("UpdateSplash", s => Click(Find<LinkLabel>(s, "linkLabel1"))),
                On("Privacy", p => { privacy = p; p.Close(); }),
                On("UpdateSplash", s => Find<Button>(s, "hpButton1").PerformClick()),
                CancelWizard(2),
                On("AssistantSplash", s => Find<Button>(s, "hpButton1").PerformClick()));
            {
                // The splash's check must add exactly one forced catalog request.
                Assert.Equal(checks + 1, Requests("catalog?force=true"));
                Assert.Equal(2, RegistryHelper.GetIntValue(KeyNames.REG_OOBE, -1));
                Assert.True(Application.OpenForms.OfType<Assistant>().Any(x => x.Visible));
                Assert.True(privacy.IsDisposed);
            }
        }
    }
}
