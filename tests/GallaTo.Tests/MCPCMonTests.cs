/*
 * Runs the HPMCPCMon service through ServiceRun against a built folder tree, where a volumes file
 * sizes drive D: and the Recorded TV folder holds two recordings. Requests are files named
 * client.size.req dropped into the Control folder. The first test checks that the service answers
 * with .ok after deleting the older recording and with .err for a size beyond what can be freed.
 * It also checks that a malformed request is left alone and that the marker file switches when the
 * service is disabled. The second test checks that a connection error is logged when whs is a
 * file.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace GallaTo.Tests
{
    public class MCPCMonTests
    {
        // Under Mono the resource folders are names in the working directory, and a control file
        // (ControlDir + @"\MCPC.enabled") is one name beside the control folder.
        private const string Recorded = @"D:\shares\Recorded TV", Control = @"D:\shares\Recorded TV\Control";

        [Fact]
        public void RequestsAreAnsweredAfterTheOldestRecordingsGo()
        {
            const string Ini = "[MCPC]\nEnabled=True\nStoragePercent=10\nDebug=False\n";
            using (ServiceRun run = new ServiceRun(Ini, dir =>
            {
                Directory.CreateDirectory(dir + "/whs");
                // The volume table gives drive D: 1000000 bytes, tab-separated, against which the
                // stored share is reckoned.
                File.WriteAllText(dir + "/whs/volumes", "D:\\\t1000000\n");
                Directory.CreateDirectory(Path.Combine(dir, Recorded));
                File.WriteAllBytes(Path.Combine(dir, Recorded, "old_t.dvr-ms"), new byte[60000]);
                // The pause gives the two recordings different write times, so old_t counts as the
                // older one.
                Thread.Sleep(50);
                File.WriteAllBytes(Path.Combine(dir, Recorded, "new_t.dvr-ms"), new byte[60000]);
            }))
            {
                run.Start("HPMCPCMon");
                // Requests are sent only once the enabled marker exists.
                Assert.True(ServiceRun.Until(() => File.Exists(run.At(Control + @"\MCPC.enabled"))));
                string control = run.At(Control);

                // 120000 recorded + 50000 asked is 17% of the volume: the oldest recording goes.
                File.WriteAllText(Path.Combine(control, "pc1.50000.req"), "");
                Assert.True(ServiceRun.Until(() => File.Exists(Path.Combine(control, "pc1.50000.ok"))));
                Assert.False(File.Exists(Path.Combine(run.At(Recorded), "old_t.dvr-ms")));
                Assert.True(File.Exists(Path.Combine(run.At(Recorded), "new_t.dvr-ms")));

                // More than every recording frees.
                File.WriteAllText(Path.Combine(control, "pc3.900000.req"), "");
                Assert.True(ServiceRun.Until(() => File.Exists(Path.Combine(control, "pc3.900000.err"))));

                // A size that is not a number gets no answer: a second later the request file is
                // still there.
                File.WriteAllText(Path.Combine(control, "pc2.big.req"), "");
                Thread.Sleep(1000);
                Assert.True(File.Exists(Path.Combine(control, "pc2.big.req")));

                // Restarting with Enabled=False must replace the enabled marker with a disabled
                // one.
                File.WriteAllText(run.At("test.ini"), Ini.Replace("Enabled=True", "Enabled=False"));
                run.Start("HPMCPCMon");
                Assert.True(ServiceRun.Until(() => File.Exists(run.At(Control + @"\MCPC.disabled"))));
                Assert.False(File.Exists(run.At(Control + @"\MCPC.enabled")));
            }
        }

        [Fact]
        public void ServiceThatCannotReachTheHomeServerStops()
        {
            // A file where the host keeps its state: the service cannot reach the Home Server.
            using (ServiceRun run = new ServiceRun("[MCPC]\nEnabled=True\n", dir => File.WriteAllText(dir + "/whs", "")))
            {
                run.Start("HPMCPCMon");
                Assert.Contains("Could not connect to the home server", run.Log());
            }
        }
    }
}
