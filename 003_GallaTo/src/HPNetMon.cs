/*
 * Runs as a Windows service with two jobs. The first is a worker thread that checks a dynamic DNS
 * subscription every five minutes, updates one Home Server notification with the days left, and
 * pushes IP address updates. The second is a pair of registry monitors, which react to changes by
 * either making and installing a self-signed certificate with makecert or getting a CA certificate
 * through native calls and installing it into IIS. OnStart must create m_shutdownEvent before
 * anything else runs, because it ends the poll loop, cuts short certificate polling, and decides
 * whether a pending request flag is cleared. The notification must exist before the first Execute.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.HomeServer.SDK.Interop.v1;
using System.IO;
using System.Net;
using HPConfiguration;
using System.Security.Cryptography.X509Certificates;
using HPMediaSmartServer;
using System.Security.Cryptography;

namespace GallaTo
{
    class HPNetMon : ServiceBase
    {
        private const string serviceName = "HPNetMon";

        /// <summary>
        /// OnStart creates the thread and the event. OnStop sets the event, and every long wait in
        /// this class watches it.
        /// </summary>
        protected Thread m_thread = null;
        protected ManualResetEvent m_shutdownEvent = null;
        private WHSInfoClass whs;
        private WHSNotification tzoNotification;
        /// <summary>
        /// This is the pause between Execute passes. The wait ends early when the shutdown event is
        /// set.
        /// </summary>
        protected TimeSpan m_delay = TimeSpan.FromMinutes(5);
        /// <summary>
        /// MinValue forces a key check on the first pass. After that the key is rechecked only once
        /// a full day has passed since the last successful check.
        /// </summary>
        private DateTime lastKeyCheck = DateTime.MinValue;
        /// <summary>
        /// Both monitors route every change to OnRegChanged. The fields keep them for the life of
        /// the service.
        /// </summary>
        private RegistryMonitor certMon;
        private RegistryMonitor certMon2;
        /// <summary>
        /// This is set while GetRealSSLCert runs, so that further registry notifications during a
        /// long certificate poll return at once instead of starting a second request.
        /// </summary>
        private bool requesting = false;
        private IContainer components;

        /// <summary>
        /// The native call sends the key, domain and CSR text, with the address fields passed empty
        /// by the caller. A return of 1 means the request was accepted. Reply or error text lands
        /// in the StringBuilder, whose capacity the caller sets.
        /// </summary>
        [DllImport("HP_Library_Code_DLL.dll", CharSet = CharSet.Ansi)]
        private static extern int TzoRequestSSLCert([MarshalAs(UnmanagedType.LPStr)]string szTzoKey,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szDomainName,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szAddr,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szCity,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szState,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szCountry,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szPostal,
                                                    [MarshalAs(UnmanagedType.LPStr)]string szCSR,
                                                    StringBuilder szReturnBuffer);

        /// <summary>
        /// The native call returns 0 while the certificate is pending and 1 when the buffer holds
        /// it. GetSSLCert loops on the 0 case.
        /// </summary>
        [DllImport("HP_Library_Code_DLL.dll", CharSet = CharSet.Ansi)]
        private static extern int TzoGetSSLCert([MarshalAs(UnmanagedType.LPStr)]string szTzoKey,
                                                    StringBuilder szReturnBuffer);


        private HpAppLog log = new HpAppLog("HPNetMon");

        /// <summary>
        /// These are relative names, so they resolve against the current directory that ServiceMain
        /// sets.
        /// </summary>
        private string CSRFileName = "TZOCert.csr";
        private string INFFileName = "TZOCert.inf";
        private string PEMFileName = "TZOCert.pem";
        
        public HPNetMon()
        {
            InitializeComponent();
            this.CanHandlePowerEvent = true;
            CanShutdown = true;
            CanStop = true;
        }

        protected override void OnStart(string[] args)
        {
            // OnStart returns at once and all work runs on the dedicated thread, so the service
            // control manager is not kept waiting.
            ThreadStart ts = new ThreadStart(ServiceMain);
            m_shutdownEvent = new ManualResetEvent(false);
            m_thread = new Thread(ts);
            m_thread.Start();
        }

        protected override void OnStop()
        {
            m_shutdownEvent.Set();
            // OnStop waits at most ten seconds for the loop to finish. It then removes the
            // notification even if the thread is still inside Execute or a certificate poll.
            m_thread.Join(10000);
            ClearNotification();
        }

        private void InitializeNotification()
        {
            // The notification starts with the OK header at Info severity. Execute then rewrites
            // its header, message and severity and reposts it on each pass.
            tzoNotification = new WHSNotification("TZO-DDNS-Service-Notice", Properties.Resources.TZOMonitorOK, "", WHS_Notification_Severity.WHS_Notification_Info);
            tzoNotification.Add(whs);
        }

        private void ClearNotification()
        {
            // The notification is null when OnStop runs after WHS initialisation failed in
            // ServiceMain.
            if (tzoNotification != null)
                tzoNotification.Remove();
        }

        protected void ServiceMain()
        {
            bool stopped = false;

            // Register in the registry that this is a TZO certificate and that we ask certs from CA
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, "UseCA", true);

            // The CSR, INF and PEM files and the certreq arguments are relative and depend on this
            // directory. The directory is process-wide, and Program runs four services in this
            // process.
            Environment.CurrentDirectory = Environment.GetFolderPath( Environment.SpecialFolder.ProgramFiles) + "\\MellaDor\\HP MediaSmart Server";

            try
            {
                try
                {
                    // If initialisation fails, the thread returns here. No notification is posted,
                    // no registry monitoring starts and no polling happens.
                    whs = new WHSInfoClass();
                    whs.Init(serviceName);
                }
                catch (Exception ex)
                {
                    log.Error(Properties.Resources.msgWHSInitFailed, ex);
                    return;
                }

                InitializeNotification();
                // Started after the notification exists; the start-up check runs on a pool thread,
                // so a certificate still pending does not hold back the first Execute.
                InitializeCertMonitor();
            
                do
                {
                    try
                    {
                        // An exception in one pass is logged and the loop still waits and tries
                        // again.
                        Execute();
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex.Message + "\n" + ex.StackTrace);
                    }

                    // WaitOne returns true only when OnStop sets the event, which ends the loop.
                    // Otherwise it times out after m_delay and the loop runs again.
                    stopped = m_shutdownEvent.WaitOne( m_delay, true);
                }
                while (!stopped);
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        protected virtual void Execute()
        {
            // A fresh library object is created and initialised on each pass, so each pass reads
            // the current settings.
            HPTZOLib.TzoLib tzo = new HPTZOLib.TzoLib();
            tzo.Initialize(false);

            // While the service is disabled, only an informational notice is posted. The key
            // check, expiry handling and IP update are all skipped.
            if (!tzo.Enabled)
            {
                tzoNotification.Message = Properties.Resources.TZODisabled;
                tzoNotification.Header = Properties.Resources.TZOMonitorOK;
                tzoNotification.Severity = WHS_Notification_Severity.WHS_Notification_Info;
                tzoNotification.Repost();
                return;
            }
            // Days counts whole days only. For example, if the last check was at 10:00 yesterday,
            // a pass at 09:59 gives 0 and skips the check, while one at 10:00 gives 1.
            TimeSpan ts = DateTime.Now.Subtract(lastKeyCheck);
            if (ts.Days > 0)
            {
                // A failed check returns without touching lastKeyCheck, so the next pass five
                // minutes later tries again. The notification keeps its earlier state.
                if (tzo.CheckKey() == 0)
                {
                    log.Warn("TZO Key Check Failed: " + tzo.ErrorMessage);
                    return;
                }
                
                lastKeyCheck = DateTime.Now;
                tzo.SaveConfiguration();
            }

            // An expired subscription gets an Alert, and the method returns before any IP update.
            if (tzo.DaysLeft <= 0)
            {
                tzoNotification.Message = Properties.Resources.DDNSAlertExpiredMessage;
                tzoNotification.Header = Properties.Resources.DDNSAlertExpiredHeader;
                tzoNotification.Severity = WHS_Notification_Severity.WHS_Notification_Alert;
                tzoNotification.Repost();
                return;
            }

            // There are three bands: 46 days or more gives Info with an empty message, 11 to 45
            // gives Warning, and 1 to 10 gives Alert. For example, DaysLeft 30 gives a Warning
            // whose header and message have "30" formatted in. DaysLeft 1 uses the last-day texts
            // instead.
            if (tzo.DaysLeft <= 45)
            {
                if (tzo.DaysLeft <= 10)
                    tzoNotification.Severity = WHS_Notification_Severity.WHS_Notification_Alert;
                else
                    tzoNotification.Severity = WHS_Notification_Severity.WHS_Notification_Warning;
                if (tzo.DaysLeft == 1)
                {
                    tzoNotification.Message = Properties.Resources.DDNSAlertLastDayMessage;
                    tzoNotification.Header = Properties.Resources.DDNSAlertLastDayHeader;
                }
                else
                {
                    tzoNotification.Message = String.Format(Properties.Resources.DDNSAlertMessage, tzo.DaysLeft.ToString());
                    tzoNotification.Header = String.Format(Properties.Resources.DDNSAlertHeader, tzo.DaysLeft.ToString());
                }
                tzoNotification.Repost();
            }
            else
            {
                tzoNotification.Severity = WHS_Notification_Severity.WHS_Notification_Info;
                tzoNotification.Header = Properties.Resources.TZOMonitorOK;
                tzoNotification.Message = string.Empty;
                tzoNotification.Repost();
            }
            // When UpdateIPAddress returns true, the library's message text is logged as info and
            // the configuration is saved.
            if (tzo.DaysLeft > 0 && tzo.UpdateIPAddress( false))
            {
                log.Info(tzo.ErrorMessage);
                tzo.SaveConfiguration();
            }
        }

        private void InitializeCertMonitor()
        {
            // Get notified on changes to the registry that triggers our cert request
            // The UseCA flag might not be set when this service starts and "TZO" key might not exist at all...
            certMon = RegistryHelper.MonitorKey(KeyNames.REG_HPMSS_TZO, OnRegChanged);
            // The first monitor watches the key holding UseCA and CertReq, which GetRealSSLCert
            // reads. This one watches the key holding DomainGuid and DomainName, which
            // MakeCertificate reads.
            certMon2 = RegistryHelper.MonitorKey("SOFTWARE\\Microsoft\\Windows Home Server\\Website Manager", OnRegChanged);
            // When this service starts, look for changes anyway (in case we have missed a change during a restart...)
            ThreadPool.QueueUserWorkItem(delegate { OnRegChanged(null, null); });
        }

        /// <summary>
        /// This handler is shared by both monitors and by the start-up work item. Catching here
        /// stops a certificate failure from reaching the process-wide unhandled-exception handler
        /// in Program.
        /// </summary>
        private void OnRegChanged(object sender, EventArgs e)
        {
            try
            {
                MakeCertificate();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
        }

        // This method will check if we should use a real cert from a CA and, if yes, will ask for one if needed...
        private void GetRealSSLCert()
        {
            // This becomes true only once both flags are set, so the finally block clears the
            // request only when a request was actually attempted.
            bool clear = false;
            // A notification that arrives while a request is still polling is dropped here rather
            // than queued.
            if (requesting)
            {
                log.Debug("Already requesting certificate, returning.");
                return;
            }
            this.requesting = true;
            try
            {
                log.Debug("UseCA is " + RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO,
                    "UseCA", false));
                log.Debug("CertReq is " + RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO,
                    "CertReq", false));

                // ServiceMain sets UseCA at every start, so CertReq is the flag that normally
                // decides whether a request goes out.
                if (RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO,
                    "UseCA", false) &&
                    RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO,
                    "CertReq", false))
                {
                    // Clear the registry value in any case
                    clear = true;

                    try
                    {
                        // Delete all intermediate files of a former cert request
                        log.Debug("Delete CSR file");
                        // File.Delete does nothing for a missing file. Other failures, such as a
                        // locked file, are swallowed by the empty catch, so the request still
                        // proceeds.
                        System.IO.File.Delete(this.CSRFileName);

                        log.Debug("Delete PEM file");
                        System.IO.File.Delete(this.PEMFileName);

                        log.Debug("Delete INF file");
                        System.IO.File.Delete(this.INFFileName);
                    }
                    catch
                    {
                    }

                    HPTZOLib.TzoLib tzo = new HPTZOLib.TzoLib();

                    log.Debug("Initialize TZO API");
                    tzo.Initialize(true);

                    // Ask for an SSL certificate from TZO.COM
                    log.Info("Requesting SSL certificate from TZO.COM for " + tzo.GetDomain());

                    // The buffer receives the request's reply or error text, which is logged if
                    // the request fails.
                    System.Text.StringBuilder stringBuilderReturn = new System.Text.StringBuilder(65000);

                    // Generate the CSR we will send to tzo
                    log.Debug("Generating the CSR for " + tzo.GetDomain());
                    // GenerateCSR returns an empty string on failure; then nothing is sent.
                    string csr = GenerateCSR(tzo.GetDomain());
                    // The return still runs the finally block. Because clear is already true,
                    // CertReq is cleared and a failed CSR is not retried until the flag is set
                    // again.
                    if (csr.Length == 0)
                    {
                        return;
                    }

                    log.Debug("Calling TzoRequestSSLCert(" + tzo.GetDomain() + ")");
                    // The address, city, state, country and postal fields are sent as empty
                    // strings, and only the key, domain and CSR carry data.
                    int result = TzoRequestSSLCert(tzo.GetKey(), tzo.GetDomain(), "", "", "", "", "", csr, stringBuilderReturn);

                    if (result == 1)
                    {
                        // The request is being processed by TZO.COM
                        // Wait until we can have the cert back
                        if (GetSSLCert(tzo) != 1)
                        {
                            log.Debug("Cert retrieval failed: " + stringBuilderReturn.ToString());
                        }
                    }
                    else
                    {
                        log.Debug("Cert request failed: " + stringBuilderReturn.ToString());
                    }
                }
            }
            finally
            {
                // If we requested a cert, clear the request flag, unless the service stopped while
                // waiting for it: then the request is made again at the next start
                if ( clear && !m_shutdownEvent.WaitOne( 0, false))
                {
                    // WaitOne with a zero timeout only tests the event. For example, a stop during
                    // GetSSLCert polling leaves CertReq set, so the request runs again at the next
                    // start.
                    log.Debug("Clear cert request registry entry.");
                    HPTZOLib.TzoLib.ClearCertRequest();
                }
                log.Debug("Exiting TZO Registry Changed.");
                // The flag is reset in finally, so every exit path, including an early return or
                // an exception, lets the next registry change start a new request.
                this.requesting = false;
            }

        }

        private void SaveThumbprint(string domainName)
        {
            // The thumbprint is read from the machine MY store by subject name. A null result
            // means nothing is written to the registry.
            byte[] thumb = HPMakeCert.GetCertThumbPrint("MY", domainName);
            if (thumb != null)
            {
                try
                {
                    // CreateSubKey opens the key, or creates it if it is absent. The Thumb value
                    // is stored as binary so that IsCertInstalled can compare it byte by byte with
                    // the IIS hash.
                    RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyNames.REG_HPMSS_TZO);
                    if (key != null)
                    {
                        key.SetValue("Thumb", thumb, RegistryValueKind.Binary);
                        key.Close();
                        log.Debug("Thumbprint saved");
                    }
                }
                catch (Exception ex)
                {
                    log.Debug("SaveThumbprint", ex);
                }
            }
            else
            {
                log.Debug("Null thumbprint");
            }
        }

        /// <summary>
        /// The method returns false if either array is null, so two missing thumbprints never count
        /// as equal. For example, {1,2} and {1,2} give true, while {1,2} and {1,3} give false at
        /// index 1.
        /// </summary>
        private bool ArraysEqual( byte[] ba1, byte[] ba2)
        {
            if (ba1 == null || ba2 == null || ba1.Length != ba2.Length)
                return false;
            for (int i = 0; i < ba1.Length; i++)
            {
                if (ba1[i] != ba2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The method compares the saved registry thumbprint with the SSL certificate hash that the
        /// IIS metabase holds for site /W3SVC/1. It is false when either is missing.
        /// </summary>
        private bool IsCertInstalled()
        {
            MSAdminBaseClass mb = new MSAdminBaseClass();
            byte[] thumb = GetSavedThumbprint();
            byte[] thumbIIS = (byte[])mb.GetMetabaseData(HPMakeCert.SslCertHashId, "/W3SVC/1");
            return ArraysEqual(thumb, thumbIIS);
        }

        /// <summary>
        /// Reading also goes through CreateSubKey, so the key is created if it is absent. A Thumb
        /// value that is not binary comes back null through the as cast.
        /// </summary>
        private byte[] GetSavedThumbprint()
        {
            byte[] ret = null;
            try
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyNames.REG_HPMSS_TZO);
                if (key != null)
                {
                    object obj = key.GetValue("Thumb", null);
                    key.Close();
                    if (obj != null)
                    {
                        ret = obj as byte[];
                    }
                }
            }
            catch (Exception ex)
            {
                log.Debug("GetSavedThumbprint", ex);
            }
            return ret;
        }

        /// <summary>
        /// Polls every 5 seconds while the native call returns 0, until the certificate is ready or
        /// the service stops.
        /// </summary>
        private int GetSSLCert(HPTZOLib.TzoLib tzo)
        {
            // The result stays 0 if the stop event breaks the loop, and the caller treats that as
            // a failed retrieval.
            int result = 0;
            System.Text.StringBuilder stringBuilderReturn = new System.Text.StringBuilder(65000);
            log.Info("Retrieving certficate for " + tzo.GetDomain());
            // The loop repeats only while the native call returns 0. Any other result ends it, but
            // only 1 leads to installation.
            while ((result = TzoGetSSLCert(tzo.GetKey(), stringBuilderReturn))==0)
            {
                log.Debug("Waiting for cert, sleep 5 seconds...");
                if (m_shutdownEvent.WaitOne( 5000, false))
                {
                    break;
                }
            }

            if (result == 1)
            {
                log.Debug("Cert received!");
                // Write the cert to disk for easy certreq 
                StreamWriter sw = new StreamWriter(PEMFileName);
                // The reply is written to the relative PEM file, which certreq -accept reads on
                // the next step.
                sw.WriteLine(stringBuilderReturn.ToString());
                sw.Close();

                // Delete existing certificates created by former requests
                log.Debug("Deleting older certificates");
                
                HPDiskMon.RunCommand("certutil.exe", "-delstore MY \"www." + tzo.GetDomain().Replace("\"", string.Empty) + "\"", true);

                // Accept the new cert
                log.Debug("Accepting the certificate");

                // certreq -accept installs the issued certificate and pairs it with the private
                // key that certreq -new created in GenerateCSR.
                HPDiskMon.RunCommand("certreq.exe", "-accept " + this.PEMFileName, true);

                log.Debug("Deploying certificate to IIS.");
                // Apply the cert and key to HTTPS in IIS
                HPMakeCert.SetSSLCertificate("MY", "www." + tzo.GetDomain().ToLowerInvariant());

                log.Info("SSL certificate for " + tzo.GetDomain() + " has been installed.");

                // Register the new cert thumbprint in the registry to avoid deleting SSL cert in WHS Console.
                SaveThumbprint( "www." + tzo.GetDomain().ToLowerInvariant());

            }
            // A result of 1 means the full install path ran. A stop returns 0, and any other
            // native value is passed back unchanged.
            return result;
        }

        /// <summary>
        /// The method writes a certreq INF file, runs certreq -new to create a key and CSR, and
        /// returns the CSR text. Any exception, including a CSR file that was never created, is
        /// logged and yields an empty string, which the caller treats as failure.
        /// </summary>
        private string GenerateCSR( string domainName)
        {
            string csr = "";

            try
            {
                
                // Generate a certificate to go with the private key stored on the server
                // S = ST
                // L = locality
                // Cn = Common Name
                // E = EMAIL
                // C = Country
                string certSubject = "Subject=\"CN=" +
                            System.Net.Dns.GetHostName() + ",CN=LOCALHOST,CN=" +
                            domainName + 
                            ",CN=WWW." + 
                            domainName + "\"";

                log.Debug("Cert subject: " + certSubject);

                // Create an info file
                // Put it in the current directory, i.e. Like this: 
                // C:\Program Files\MellaDor\HP MediaSmart Server
                StreamWriter sw = new StreamWriter(INFFileName, false);

                // The writer was opened with append false, so the INF file is overwritten.
                // [NewRequest] is the section that certreq -new reads the subject and key settings
                // from.
                sw.WriteLine("[NewRequest]");

                sw.WriteLine(certSubject);

                sw.WriteLine("KeyUsage=0xa0");

                // Can be : 1024, 2048, 4096, 8192, or 16384.
                sw.WriteLine("KeyLength=1024");
                sw.WriteLine("KeySpec=1");
                sw.WriteLine("ProviderType=12");
                sw.WriteLine("MachineKeySet=TRUE");
                // Silent=TRUE stops certreq from showing any UI, which a service cannot answer.
                sw.WriteLine("Silent=TRUE");
                sw.WriteLine("[EnhancedKeyUsageExtension]");
                sw.WriteLine("OID=1.3.6.1.5.5.7.3.1");
                sw.WriteLine("OID=1.3.6.1.5.5.7.3.2");

                sw.Close();

                // Delete an existing CSR file if it exists
                try
                {
                    // The old CSR is removed first so that, if certreq fails to write a new one,
                    // the reader below fails instead of sending a stale request.
                    System.IO.File.Delete(CSRFileName);
                }
                catch { }

                HPDiskMon.RunCommand("certreq.exe", "-new " + this.INFFileName + " " + this.CSRFileName, true);

                // Load the file
                StreamReader certReqFile = new StreamReader(this.CSRFileName);
                csr = certReqFile.ReadToEnd();
                certReqFile.Close();
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            return csr;
        }

        /// <summary>
        /// If no self-signed certificate was requested, the call goes on to the CA path. Otherwise
        /// a self-signed certificate is made for LOCALHOST in the HPMSSKeys store and bound to IIS,
        /// and the earlier one is backed up to the .bak file so it can be restored on failure.
        /// </summary>
        private void MakeCertificate()
        {
            bool clear = false;
            if (!HPTZOLib.TzoLib.NewSelfSignedCertRequested())
            {
                GetRealSSLCert();
                return;
            }

            log.Debug("Self-signed certificate requested.");
            string guid;

            string keyPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\MellaDor\HP MediaSmart Server\";

            string saveFile = keyPath + "HPServerCert.bak";
            string serverCert = keyPath + "HPServerCert.cer";
            string systemKey = "HPMSSKeys";
            string localHostName = "LOCALHOST";

            try
            {
                guid = RegistryHelper.GetStringValue("SOFTWARE\\Microsoft\\Windows Home Server\\Website Manager", "DomainGuid", null);

                // A missing DomainGuid returns without clearing the request, so the next registry
                // change tries again.
                if ((guid == null) || (guid.Length == 0))
                {
                    return;
                }

                // Only these two DomainGuid values lead to a new certificate. Any other value
                // leaves clear false, so the request stays pending.
                if (guid.Equals("{E7BD49E3-8801-4189-AF0A-CDF13AF36CBF}", StringComparison.InvariantCultureIgnoreCase)
                    || guid.Equals("{232B2FE8-AA84-4ff6-981C-EA944C0938E3}", StringComparison.InvariantCultureIgnoreCase))
                {
                    string domainName = null;
                    string serverName = null;
                    serverName = System.Net.Dns.GetHostName();
                    domainName = RegistryHelper.GetStringValue("SOFTWARE\\Microsoft\\Windows Home Server\\Website Manager", "DomainName", null);

                    string certSubject;
                    certSubject = "\"CN=" + serverName + ",CN=" +
                    localHostName;

                    if (domainName != null && domainName.Length > 0)
                    {
                        domainName = domainName.Replace("\"", string.Empty);
                        certSubject += ",CN=" + domainName;
                        certSubject += ",CN=WWW." + domainName;
                    }
                    certSubject += "\"";

                    string guidString = RegistryHelper.GetStringValue("SOFTWARE\\Microsoft\\Windows Home Server\\Transport", "GUID", null);
                    // Without the transport GUID the issuer cannot be named, so the method returns
                    // and the request stays pending.
                    if (guidString == null)
                    {
                        return;
                    }

                    // A malformed GUID string throws here, and the catch block restores the
                    // backup.
                    Guid gWHS = new Guid(guidString);

                    // The "N" format gives 32 hex digits with no hyphens. For example,
                    // 00112233-4455-6677-8899-aabbccddeeff gives issuer
                    // M00112233445566778899aabbccddeeff.
                    string issuer = "M" + gWHS.ToString("N");

                    Guid gKeyContainer = new Guid();
                    DateTime today = DateTime.Today;
                    System.TimeSpan oneYear = new TimeSpan(365, 0, 0, 0);
                    // The start date is moved back 365 days before it goes to -b. The invariant
                    // culture keeps the MM/dd/yyyy slashes whatever the server locale.
                    today = today - oneYear;

                    // The current LOCALHOST certificate is exported to the .bak file before it is
                    // deleted from the store, so every failure path below can add it back.
                    HPDiskMon.RunCommand("certutil", "-store -f " + systemKey + " " + localHostName + " \"" + saveFile + "\"", true);
                    HPDiskMon.RunCommand("certutil", "-delstore " + systemKey + " " + localHostName, true);

                    // that is:
                    // certutil -store -f HPMSSKeys LOCALHOST "c:\Program Files\MellaDor\HP MediaSmart Server\HPServerCert.bak"
                    // certutil -delstore HPMSSKeys LOCALHOST

                    string makecertArgs =
                                "-in " + issuer +
                                " -ir localmachine -is WHSKeys " +
                                " -n " + certSubject +
                                " -ss " + systemKey +
                                " -sr localmachine " +
                                " -eku 1.3.6.1.5.5.7.3.1" +
                                " -m 600 -b " +
                                today.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) +
                                " -a sha1 " +
                                " -sk \"" + gKeyContainer.ToString("D") + "\" " +
                                " -sky exchange" +
                                " -sp \"Microsoft RSA SChannel Cryptographic Provider\"" +
                                " -sy 12 -nscp -pe";

                    log.Info(String.Format(GallaTo.Properties.Resources.msgCreateNewCert, serverName));
                    HPDiskMon.RunCommand("makecert", makecertArgs + " \"" + serverCert + "\"", true);

                    // If makecert wrote no .cer file, the exception carries the full command line
                    // to the catch block, which logs it and restores the backup.
                    if (!File.Exists(serverCert))
                    {
                        throw new System.Exception("makecert " + makecertArgs + " \"" + serverCert + "\"");
                    }

                    // Binding is tried up to five times, 500 ms apart. For example, five failures
                    // cost about 2.5 seconds before the revert runs.
                    int retryCount = 5;
                    bool success = false;
                    while (!success && retryCount > 0)
                    {
                        retryCount--;
                        try
                        {
                            log.Info(String.Format(GallaTo.Properties.Resources.msgInstallSSLCert, serverName));
                            HPMakeCert.SetSSLCertificate(systemKey, serverName);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            log.Warn(GallaTo.Properties.Resources.msgMkCertFail, ex);
                            System.Threading.Thread.Sleep(500);
                        }
                    }
                    if (!success)
                    {
                        log.Warn("Failed to install SSL certificate, attempting to revert certificate.");
                        // The revert re-adds the backup and binds it again. The code still goes on
                        // to set clear, so the request is cleared even after a revert.
                        if (File.Exists(saveFile))
                        {
                            log.Info(GallaTo.Properties.Resources.msgRestoreCert);
                            HPDiskMon.RunCommand("certutil", "-addstore " + systemKey + " \"" + saveFile + "\"", true);
                            HPMakeCert.SetSSLCertificate(systemKey, serverName);
                        }

                    }

                    clear = true;
                }
            }
            catch (Exception ex)
            {
                // Any exception above lands here. The backup is re-added to the store, but unlike
                // the retry path, no IIS binding is done.
                log.Error(GallaTo.Properties.Resources.msgMkCertFail, ex);
                if (File.Exists(saveFile))
                {
                    log.Info(GallaTo.Properties.Resources.msgRestoreCert);
                    HPDiskMon.RunCommand("certutil", "-addstore " + systemKey + " \"" + saveFile + "\"", true);
                }
            }
            finally
            {
                // Clear the registry value only if we have managed to create a certificate
                if (clear)
                {
                    // clear is set only after the new certificate was made and the install or
                    // revert step finished. Early returns and exceptions leave the request
                    // pending.
                    HPTZOLib.TzoLib.ClearCertRequest();
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = serviceName;
        }

        #endregion
    }

}
