/*
 * Tests IniFile against one temporary file per test, named through HP_CONF_FILE, which the
 * parameterless constructor opens and Dispose deletes. Each test writes the file with a chosen
 * text and encoding, drives IniFile, and checks the lines or bytes left on disk. The checks cover
 * encoding and byte-order mark kept on save, exact section matching, where new keys and sections
 * go, change listeners, retries against a locked file, and value conversion.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using HPConfiguration;
using Xunit;

namespace HPConfiguration.Tests
{
    /// <summary>
    /// IniFile on the file that HP_CONF_FILE names, as the services and the console open it.
    /// </summary>
    public class IniFileTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "hpconf-" + Guid.NewGuid().ToString("N") + ".ini");

        public IniFileTests() {
            Environment.SetEnvironmentVariable("HP_CONF_FILE", file);
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("HP_CONF_FILE", null);
            File.Delete(file);
        }

        private void Write(string text, Encoding encoding) {
            // Lines are joined with the platform's newline, and the encoding decides whether a
            // byte-order mark is written.
            File.WriteAllText(file, text.Replace("\n", Environment.NewLine), encoding);
        }

        private string[] Lines() {
            return File.ReadAllLines(file);
        }

        [Fact]
        public void LoadGetSetSave_KeepsOtherSectionsAndEncoding() {
            // UTF-16 with its byte-order mark, and text outside ASCII
            Write("[env]\nHP_DATA_DIR=D:\\data\n[Server]\nModel=ex480\nTitle=Café\n[Tab]\nFirstLeft=HPTabItemSU\n", Encoding.Unicode);
            IniFile ini = new IniFile();
            ini.WorkingSection = Sections.SERVER;
            ini.Load();
            Assert.Equal("ex480", ini.GetString("Model"));
            Assert.Equal("Café", ini.GetString("Title"));
            ini.SetString("Model", "ex490");
            // Only the changed value moves; the other sections and their order stay as they were.
            ini.Save();

            byte[] bytes = File.ReadAllBytes(file);
            // FF FE is the UTF-16 little-endian byte-order mark, which Save keeps.
            Assert.Equal(new byte[] { 0xff, 0xfe }, new byte[] { bytes[0], bytes[1] });
            Assert.Equal(new[] { "[env]", "HP_DATA_DIR=D:\\data", "[Server]", "Model=ex490", "Title=Café", "[Tab]", "FirstLeft=HPTabItemSU" },
                File.ReadAllLines(file, Encoding.Unicode));

            // a plain file stays without a mark
            Write("[Server]\nModel=ex480\n", new UTF8Encoding(false));
            // Load reads the file again into the same object, picking up its new text and
            // encoding.
            ini.Load();
            ini.SetInt("Port", 8080);
            ini.Save();
            // 0xEF would begin a UTF-8 byte-order mark.
            Assert.NotEqual(0xef, File.ReadAllBytes(file)[0]);
            // The constructor that takes a section loads the file at once, so no Load call is
            // needed before reading.
            Assert.Equal(8080, new IniFile(Sections.SERVER, false).GetInt("Port"));
        }

        private class Listener : IConfigChangeListener
        {
            /// <summary>
            /// Each Set lets one WaitOne through and then resets, so each assert consumes one
            /// notice.
            /// </summary>
            public readonly AutoResetEvent Changed = new AutoResetEvent(false);

            public void ConfigChanged(ConfigChangeEvent ce) {
                Changed.Set();
            }
        }

        [Fact]
        public void Listener_HearsOfChangeOnDiskAndOnDemand() {
            Write("[Webshare]\nServerLoginNames=\n", Encoding.ASCII);
            Listener byDefault = new Listener();
            Listener bySection = new Listener();
            using (IniFile ini = new IniFile(byDefault))
            using (IniFile section = new IniFile(Sections.WEBSHARE, false, bySection)) {
                // Both instances are open for 700 ms before another writer changes the file.
                Thread.Sleep(700);
                // another writer
                File.AppendAllText(file, "[email]\ntype=smtp\n");
                Assert.True(byDefault.Changed.WaitOne(5000));
                // The WEBSHARE instance hears the change even though the appended lines are in
                // another section.
                Assert.True(bySection.Changed.WaitOne(5000));

                ini.FireConfigChangeEvents();
                // FireConfigChangeEvents reaches the listeners of both instances before it
                // returns, so no wait is needed.
                Assert.True(byDefault.Changed.WaitOne(0));
                Assert.True(bySection.Changed.WaitOne(0));
            }
            // Dispose unregisters the listener
            new IniFile().FireConfigChangeEvents();
            // byDefault's earlier signal was consumed by the previous WaitOne, so false here means
            // this call reached no listener of the disposed instance.
            Assert.False(byDefault.Changed.WaitOne(0));
        }

        [Fact]
        public void Load_MatchesExactHeaderAndLastDuplicateWins() {
            Write("[server]\nModel=lower\n[Servers]\nModel=plural\n [Server]\nModel=indented\n[Server]\nModel=first\nModel=last\n", Encoding.ASCII);
            // Only the exact, unindented [Server] header counts. [server], [Servers] and [Server]
            // with a leading space are all skipped.
            IniFile ini = new IniFile(Sections.SERVER, false);
            // Within the section a repeated key keeps its last value, and GetAllEntries holds that
            // key once.
            Assert.Equal("last", ini.GetString("Model"));
            Assert.Equal(1, ini.GetAllEntries(null).Count);
        }

        [Fact]
        public void Save_InsertsMissingKeyAfterHeaderAndAppendsAbsentSection() {
            Write("[Server]\nModel=ex480\n[Tab]\nCustom1=HPTabItemDAAP\n", Encoding.ASCII);
            IniFile ini = new IniFile(Sections.SERVER, false);
            ini.SetBoolean("Enabled", true);
            ini.Save();
            // A new key goes right after its section's header, before the keys already there, and
            // true is written as True.
            Assert.Equal(new[] { "[Server]", "Enabled=True", "Model=ex480", "[Tab]", "Custom1=HPTabItemDAAP" }, Lines());

            ini = new IniFile(Sections.MCPC, false);
            ini.SetInt("StoragePercent", 10);
            ini.Save();
            // A section absent from the file is appended at the end with its header.
            Assert.Equal(new[] { "[Server]", "Enabled=True", "Model=ex480", "[Tab]", "Custom1=HPTabItemDAAP", "[MCPC]", "StoragePercent=10" }, Lines());
        }

        [Fact]
        public void FileOpenInAnotherWriter_ReadWaitsForIt_SaveThatCannotWriteThrows() {
            Write("[Server]\nModel=ex480\n", Encoding.ASCII);
            IniFile ini = new IniFile(Sections.SERVER, false);
            FileStream other = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None);
            // The other writer lets go after 300 ms, and reading retries until then.
            ThreadPool.QueueUserWorkItem(delegate { Thread.Sleep(300); other.Dispose(); });
            Assert.Equal("ex480", new IniFile(Sections.SERVER, false).GetString("Model"));

            // held longer than the retries: nothing is written, and Save says so
            ini.SetString("Model", "ex490");
            using (new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None)) {
                // Here the lock outlasts the retries.
                Assert.ThrowsAny<Exception>(() => ini.Save());
            }
            // The file keeps its old text after the failed Save.
            Assert.Equal(new[] { "[Server]", "Model=ex480" }, Lines());
            // a file that is not there is left alone, as before
            ini.ConfigFileName = file + ".missing";
            ini.Save();
        }

        [Fact]
        public void GetBooleanAndGetInt_ConvertTextOrGiveDefault() {
            Write("[MCPC]\nEnabled=YES\nDebug=no\nStoragePercent=42\nBad=x\nHuge=3000000000\n", Encoding.ASCII);
            IniFile ini = new IniFile(Sections.MCPC, false);
            // YES counts as true, so the check ignores case.
            Assert.True(ini.GetBoolean("Enabled"));
            // text that is not true is false, not the default
            Assert.False(ini.GetBoolean("Debug", true));
            Assert.True(ini.GetBoolean("Missing", true));
            Assert.Equal(42, ini.GetInt("StoragePercent"));
            Assert.Equal(7, ini.GetInt("Bad", 7));
            // 3000000000 is beyond int.MaxValue, so, like x, it falls back to the default.
            Assert.Equal(7, ini.GetInt("Huge", 7));
            Assert.Equal(7, ini.GetInt("Missing", 7));
            // a converted value is saved back in its own form
            ini.Save();
            Assert.Contains("Enabled=True", Lines());
        }
    }
}
