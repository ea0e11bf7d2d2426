using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using HPConfiguration;
using Xunit;

namespace GallaTo.Tests
{
    public class NetMonTests : IDisposable
    {
        private const string Notice = "TZO-DDNS-Service-Notice";

        private static string Ini(string tzo)
        {
            return "[env]\nHP_DATA_DIR=$DIR/data\nHP_PROG_DIR=$DIR/prog\n[TZO]\n" + tzo + "\n";
        }

        /// <summary>
        /// The service works in the folder named @"\MellaDor\HP MediaSmart Server" (one name under
        /// Mono) and runs the host programs in HP_PROG_DIR: here they are one folder.
        /// </summary>
        private static void InstallFolder(string dir)
        {
            Directory.CreateDirectory(dir + "/prog");
            Process.Start(new ProcessStartInfo("ln", "-s prog \"\\MellaDor\\HP MediaSmart Server\"") { UseShellExecute = false, WorkingDirectory = dir }).WaitForExit();
        }

        public void Dispose()
        {
            CultureInfo.DefaultThreadCurrentCulture = null;
        }

        [Fact]
        public void StopsCleanlyWhenTheHostCannotBeReached()
        {
            // A file where the host stand-in keeps its state: the host cannot be reached.
            using (ServiceRun run = new ServiceRun(Ini("Enabled=False"), dir => { InstallFolder(dir); File.WriteAllText(dir + "/whs", ""); }))
            {
                run.Start("HPNetMon");
                Assert.True(ServiceRun.Until(() => run.Log().Contains("ERROR [HPNetMon] Could not connect to the home server")));
            }
        }

        [Fact]
        public void DisabledDnsIsNotedAndTheRefusedKeyCheckIsLogged()
        {
            using (ServiceRun run = new ServiceRun(Ini("Enabled=False"), InstallFolder))
            {
                run.Start("HPNetMon");
                Assert.True(ServiceRun.Until(() => HealthMonTests.Has(run.Notice(Notice), "Severity=Info", "Message=Dynamic DNS is turned off.")));
            }

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            Process provider = Process.Start(new ProcessStartInfo("mono", "\"" + ServiceRun.Stub("DDNSProvider/bin/Debug/DDNSProvider.exe") + "\" " + url)
                { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                Assert.Equal("listening on " + url, provider.StandardOutput.ReadLine());
                using (ServiceRun run = new ServiceRun(Ini("Enabled=True\nDDNSURL=" + url + "\nDomainName=home.example.org\nGlobalTzoKey=ABC123\nExpires=0"), InstallFolder))
                {
                    run.Start("HPNetMon");
                    Assert.Equal("GET /check?key=ABC123&domain=home.example.org", provider.StandardOutput.ReadLine());
                    Assert.True(ServiceRun.Until(() => run.Log().Contains("WARN [HPNetMon] TZO Key Check Failed: REFUSED")));
                    // Nothing passes the refused check: no expiry is kept and the notice stays plain.
                    Assert.Contains("Expires=0", File.ReadAllText(run.At("test.ini")));
                    Assert.True(HealthMonTests.Has(run.Notice(Notice), "Severity=Info", "Message=\n"));
                }
            }
            finally
            {
                provider.Kill();
            }
        }

        [Fact]
        public void CertificateRequestsRunTheCertificateToolsAndAreCleared()
        {
            Func<bool> requested = () => RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, false);
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, false);
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, false);
            RegistryHelper.SetStringValue(KeyNames.REG_WHSTRANSPORT, "GUID", "{0E0C2B4A-1111-2222-3333-444455556666}");
            RegistryHelper.SetStringValue(KeyNames.REG_WHSWEBSITEMGR, KeyNames.REG_DOMAINGUID, "{E7BD49E3-8801-4189-AF0A-CDF13AF36CBF}");
            // a locale whose date separator is not a slash
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            using (ServiceRun run = new ServiceRun(Ini("Enabled=False"), InstallFolder))
            {
                run.Start("HPNetMon");
                Func<string> programs = () => File.Exists(run.At("programs.log")) ? File.ReadAllText(run.At("programs.log")) : "";
                // At start it sets UseCA and looks at the flags once.
                Assert.True(ServiceRun.Until(() => run.Log().Contains("Exiting TZO Registry Changed.")));
                Assert.True(RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, false));

                // Self-signed: made with makecert; binding it to the web server needs the Windows
                // certificate store (CRYPT32), which is absent here, so the service gives up and clears.
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, false);
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, true);
                Assert.True(ServiceRun.Until(() => programs().Contains(" makecert ") && !requested()));
                Assert.Contains(" certutil -delstore HPMSSKeys LOCALHOST", programs());
                Assert.Contains(" -b " + DateTime.Today.AddDays(-365).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " ", programs());

                // From the CA: the request file is made with certreq, and the provider's library, a
                // licence server's, refuses the request.
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, true);
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, true);
                Assert.True(ServiceRun.Until(() => programs().Contains(" certreq.exe -new TZOCert.inf TZOCert.csr") && !requested()));
                Assert.Contains("DEBUG [HPNetMon] Cert request failed: REFUSED", run.Log());
                Assert.DoesNotContain("Retrieving certficate", run.Log());

                // A request file that cannot be read (a folder stands in its place) is not sent. The
                // monitor, polling twice a second, first sees the flag cleared.
                Thread.Sleep(1000);
                File.Delete(run.At("prog/TZOCert.csr"));
                Directory.CreateDirectory(run.At("prog/TZOCert.csr"));
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, true);
                Assert.True(ServiceRun.Until(() => !requested()));
                Assert.Equal(1, Regex.Matches(run.Log(), "Cert request failed").Count);
            }
        }
    }
}
