/*
 * Tests the registry helpers on the product key, starting and stopping the registry monitor, and
 * the text HpAppLog writes to HpAppLog.log in the temp folder.
 */
using System;
using System.IO;
using System.Threading;
using HPConfiguration;
using Xunit;

namespace HPConfiguration.Tests
{
    /// <summary>
    /// Registry values under the product key (MONO_REGISTRY_PATH points the hive at a scratch
    /// folder), the registry monitor, and the log file.
    /// </summary>
    public class RegistryAndLogTests
    {
        [Fact]
        public void RegistryHelper_RoundTripsUnderProductKey() {
            // Without a key argument, the value goes to REG_HPMSS, where the reads below find it.
            RegistryHelper.SetIntValue("OOBE", 3);
            RegistryHelper.SetBoolValue("WHSOOBE", true);
            Assert.Equal(3, RegistryHelper.GetIntValue(KeyNames.REG_HPMSS, "OOBE", 0));
            Assert.True(RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS, "WHSOOBE", false));

            RegistryHelper.SetStringValue(KeyNames.REG_HPMSS, "LatestRevision", "r7");
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_STREAMINGACTIVE, true);
            Assert.Equal("r7", RegistryHelper.GetStringValue("LatestRevision", ""));
            // a flag written as bool reads as 1, as the QoS computation reads it
            Assert.Equal(1, RegistryHelper.GetIntValue(KeyNames.REG_HPMSS_QOS, KeyNames.REG_STREAMINGACTIVE, 0));
            Assert.True(RegistryHelper.KeyExists(KeyNames.REG_HPMSS_QOS));

            RegistryHelper.DeleteValue(KeyNames.REG_HPMSS, "LatestRevision");
            // A deleted value gives back the default.
            Assert.Equal("none", RegistryHelper.GetStringValue("LatestRevision", "none"));
            // A key that does not exist gives the default rather than throwing.
            Assert.False(RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS + @"\Absent", "Show", false));
        }

        [Fact]
        public void MonitorKey_RaisesRegChangedOnValueChangeUntilStopped() {
            AutoResetEvent changed = new AutoResetEvent(false);
            RegistryMonitor mon = RegistryHelper.MonitorKey(KeyNames.REG_HPMSS_ASSISTANT, (s, e) => changed.Set());
            Assert.True(mon.IsMonitoring);
            // The pause shows that starting the monitor raises no change on its own.
            Thread.Sleep(700);
            Assert.False(changed.WaitOne(0));
            RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_ASSISTANT, KeyNames.REG_STEP, 2);
            Assert.True(changed.WaitOne(5000));

            mon.Stop();
            Assert.False(mon.IsMonitoring);
            RegistryHelper.SetIntValue(KeyNames.REG_HPMSS_ASSISTANT, KeyNames.REG_STEP, 3);
            // After Stop, a change goes unheard for the whole 1.5 s wait.
            Assert.False(changed.WaitOne(1500));
        }

        [Fact]
        public void HpAppLog_WritesEntryWithExceptionDetailsToLogFile() {
            // The log file is shared across runs, so the unique id ties the asserts to this entry.
            string id = Guid.NewGuid().ToString();
            try {
                // Thrown rather than just created, so the exception carries a stack trace that
                // starts in this method.
                throw new InvalidOperationException("inner " + id);
            }
            catch (Exception ex) {
                new HpAppLog("TestLog").Error("failed " + id, ex);
            }
            string text = File.ReadAllText(Path.Combine(Path.GetTempPath(), "HpAppLog.log"));
            Assert.Contains("ERROR [TestLog] failed " + id, text);
            Assert.Contains("exception: System.InvalidOperationException", text);
            Assert.Contains("message: inner " + id, text);
            Assert.Contains("stack trace:   at HPConfiguration.Tests.RegistryAndLogTests.HpAppLog_", text);
        }
    }
}
