using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using HPConfiguration;
using Xunit;

namespace GallaTo.Tests
{
    public class NetMonTests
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

                // From the CA: the request file is made with certreq, and the provider's library, a
                // licence server's, refuses the request.
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, true);
                RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, true);
                Assert.True(ServiceRun.Until(() => programs().Contains(" certreq.exe -new TZOCert.inf TZOCert.csr") && !requested()));
                Assert.Contains("DEBUG [HPNetMon] Cert request failed: REFUSED", run.Log());
                Assert.DoesNotContain("Retrieving certficate", run.Log());
            }
        }
    }
}
