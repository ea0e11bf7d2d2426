/*
 * Runs a software-update session against an update server, either for a client machine or for the
 * server itself. A caller opens a wizard form, which calls back into the internal check methods;
 * these start background workers that either download the update file into the TEMP folder or poll
 * the server's status address every half second and fetch its catalog. Each result becomes a
 * StatusEventArgs raised through StatusUpdated, or a catalog raised through CatalogReceived. The
 * wizard, the worker fields and the flags downloadComplete and instRqrdEx are shared across those
 * threads, and CancelCheck nulls the workers so that later downloader events treat the session as
 * cancelled. A finished download that passes the signature check is started as a process, and
 * update schedule settings travel to and from the server as small XML documents.
 */
using System;
using System.IO;
using System.Net;
using HPConfiguration;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Globalization;
using Microsoft.Win32;
using System.Security.Principal;
using System.Security.Permissions;
using Pantheon.Software.Networking;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Windows.Forms;
using System.Diagnostics;
using MediaSmartUpdate.Properties;
using System.Web;


namespace MediaSmartUpdate
{
    #region InstallRequiredException

    /// <summary>
    /// Raised, on the client only, when the file download is cancelled. It is stored in instRqrdEx
    /// so that waitForComplete can rethrow it on the calling thread after the worker has finished.
    /// </summary>
    [Serializable]
    public class InstallRequiredException : ApplicationException
    {
        public InstallRequiredException() : base() { }
        public InstallRequiredException(string msg) : base(msg) { }
        public InstallRequiredException(string msg, Exception inner) : base(msg, inner) { }
        /// <summary>
        /// Serialization constructor, needed for the exception to be deserialized across
        /// boundaries; it is guarded by a link demand for the serialization formatter permission.
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        protected InstallRequiredException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    #endregion InstallRequiredException


    ///<summary>Provides for a complete Software Update session.
    ///  The optional bool value allows you to specify whether you are querying
    ///    the server as a client.
    ///  The optional URLs specify the server to query.
    ///</summary>
    public class MediaSmartUpdater : IDisposable
    {
        #region Data Members
        /// <summary>
        /// To ease testing, set m_testing = true.
        /// </summary>
        internal static bool m_testing = false;

        /// <summary>
        /// Named application log; every caught failure in this class is written here rather than
        /// shown directly.
        /// </summary>
        HpAppLog log;
        /// <summary>
        /// Chosen at construction. It decides whether check URLs are rebuilt for the client,
        /// whether a cancelled download becomes an InstallRequiredException, which request timeout
        /// is used (30 s or 10 s), and whether server settings are initialised.
        /// </summary>
        bool isClient;
        /// <summary>
        /// Set false when a download worker starts and true in the completion handler;
        /// waitForComplete polls it from another thread.
        /// </summary>
        bool downloadComplete;
        /// <summary>
        /// Cleared at the start of each internal check and set when a cancel or an install-required
        /// failure is detected, so that waitForComplete can rethrow it.
        /// </summary>
        InstallRequiredException instRqrdEx;

        /// <summary>
        /// To help diagnose WS2 5003 test failure
        /// </summary>
        internal Exception m_TestingException;
        
        /// <summary>
        /// Update wizard that walks the user through the update...
        /// </summary>
        FormUpdateWizard wizard;
        /// <summary>
        /// Defaults to localhost. It is replaced by a URLs object built from the host of each URL
        /// passed to the internal check methods, so the settings, catalog and cancel addresses
        /// follow the last server checked.
        /// </summary>
        internal HPConfiguration.URLs m_hostURLs = new HPConfiguration.URLs("localhost");

        /// <summary>
        /// File downloader pantheon object member
        /// </summary>
        FileDownloader fdl;

        /// <summary>
        /// BackgroundWorker member to create thread for Pantheon downloader
        /// </summary>
        BackgroundWorker downloader;

        /// <summary>
        /// BackgroundWorker member to create thread for status poller.
        /// </summary>
        BackgroundWorker indicator;

        /// <summary>
        /// Cookies.
        /// </summary>
        CookieContainer cookies = new CookieContainer();

        /// <summary>
        /// lock to insure synchronization of some of the code paths.
        /// </summary>
        static object m_lock = new object();
        #endregion Data Members

        #region Event Handling Helpers
        /// <summary>
        /// Raised when the update catalog is received.
        /// </summary>
        public event CatalogReceivedEventHandler CatalogReceived;

        /// <summary>
        /// Raised when the update status changes.
        /// </summary>
        public event StatusEventHandler StatusUpdated;
        #endregion Event Handling Helpers

        #region Platform invoke
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int PostMessage(int hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        #endregion Platform invoke

        #region Settings struct

        /// <summary>
        /// Schedule values as read back from the server: never disables updates, notify asks before
        /// installing, nDays is the interval in days and date is the last-check time formatted as a
        /// short date string.
        /// </summary>
        public struct Settings
        {
            public bool never, notify;
            public int nDays;
            public string date;
        };

        #endregion Settings struct

        #region Constructors

        /// <summary>
        /// With no arguments the updater acts as a client with the default localhost addresses.
        /// </summary>
        public MediaSmartUpdater() : this(true, null) { }

        /// <summary>
        /// Passing only addresses makes a server-side updater, which also triggers InitSettings
        /// below.
        /// </summary>
        public MediaSmartUpdater(HPConfiguration.URLs url) : this(false, url) { }
        
        public MediaSmartUpdater(bool isClient) : this(isClient, null) { }

        /// <summary>
        /// A null url keeps the localhost default. On the server side InitSettings runs here, so
        /// constructing one can issue a network request to the settings address.
        /// </summary>
        public MediaSmartUpdater(bool isClient, HPConfiguration.URLs url)
        {            
            this.isClient = isClient;
            if (url != null)
                m_hostURLs = url;

            log = new HpAppLog("MediaSmart Server Software Update");
            //Server should not override client settings. 
            // Client is always prompted, which is passed in doing query.
            if (!isClient)
                InitSettings();
        }
		#endregion Constructors

        #region Settings methods

        /*********Update schedule settings ****************/
        public void UpdateMSUConfig(int nDays, bool never, bool notify, long current)
        {
            // The document carries the interval code, the two flags, the UI language and, only
            // when current is positive, the current time value.
            string xml = CreateMSUSettingsDoc(nDays, never, notify, current);

            //Have to create the auth string for the IIS server running MSU updates...
            HttpRequestResponse httpr = new HttpRequestResponse(xml, "text/xml", m_hostURLs.MSU_SETTINGS);
            // The response is not read; a failed send throws to the caller.
            httpr.SendRequest();
        }

        /// <summary>
        /// Copies the machine's automatic-update registry policy into the server's schedule one
        /// time only. The guard flag is written only after a successful send, so any exception,
        /// which is swallowed, leaves it unset and the copy is tried again on the next
        /// construction.
        /// </summary>
        internal void InitSettings()
        {
            try
            {
                // Already done on an earlier run, so the server keeps whatever schedule it has
                // now.
                if (RegistryHelper.GetBoolValue("TORRALIOMsChecked", false))
                    return;
                string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update";
                // Falls back to the policy key when the per-machine Auto Update key is absent.
                if (!RegistryHelper.KeyExists(key))
                {
                    key = "Software\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU";
                }
                // A missing NoAutoUpdate reads as 0, meaning updates are not disabled.
                bool never = RegistryHelper.GetIntValue(key, "NoAutoUpdate", 0) > 0;
                // A missing AUOptions defaults to 4, which gives notify false; only values below 4
                // ask to notify. For example AUOptions 2 gives notify true.
                bool notify = RegistryHelper.GetIntValue(key, "AUOptions", 4) < 4;
                int nDays = 1;
                // Any scheduled install day is treated as a weekly schedule; otherwise the
                // interval stays daily.
                if (RegistryHelper.GetIntValue(key, "ScheduledInstallDay", 0) != 0) //Every week
                    nDays = 7;
                // Passing -1 keeps the current element out of the settings document.
                UpdateMSUConfig(nDays, never, notify, -1);
                RegistryHelper.SetBoolValue("TORRALIOMsChecked", true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Get current values for MediaSmart settings.
        /// </summary>
        /// <returns>Struct with settings from SmartCast server.</returns>
        public Settings GetSettingsValues()
        {
            // Stays empty when the request fails with a WebException, so the parser below falls
            // back to its defaults.
            string msuCfg = "";
            try
            {
                // Other exception types from the request are not caught here and reach the caller.
                msuCfg = GetMSUConfig();
            }
            catch (WebException )
            {
            }
            return GetSettingsValues(msuCfg);
        }

        /// <summary>
        /// Get the current settings for the MSU SmartCast possibly with a previously retrieved MSU config.
        /// </summary>
        /// <param name="msuCfg"></param>
        /// <returns>Settings - see settings struct</returns>
        public Settings GetSettingsValues(string msuCfg)
        {
            // Defaults returned when a value is absent or parsing stops early: updates on, notify
            // on, daily, no date.
            Settings smsetup;
			smsetup.never=false;
			smsetup.notify=true;
			smsetup.nDays = 1;
			smsetup.date = "";
            // Any exception, including bad XML, a non-boolean flag or a date that will not parse,
            // is logged and ends parsing, but values already assigned are kept.
            try
            {
                // Holds the name of the element whose text is being read; it is cleared by every
                // node that is neither an element nor text, so only text directly inside a known
                // element is used.
                string element = "";
                XmlTextReader rdr = new XmlTextReader(new StringReader(msuCfg));
				while (rdr.Read())
				{
                    if (rdr.NodeType == XmlNodeType.Element)
                    {
                        element = rdr.Name;
                    }
                    else if (rdr.NodeType == XmlNodeType.Text)
                    {
                        if (element.Equals("ndays"))
                        {
                            // Interval codes such as "2w" are mapped back to days, so "2w" gives
                            // 14.
                            smsetup.nDays = ConvertIntervalDays(rdr.Value);
                        }
                        else if (element.Equals("never"))
                        {
                            smsetup.never = Convert.ToBoolean(rdr.Value);
                        }
                        else if (element.Equals("notify"))
                        {
                            smsetup.notify = Convert.ToBoolean(rdr.Value);
                        }
                        else if (element.Equals("current"))
                        {
                            smsetup.date = rdr.Value;
                            //Format back to DateTime then to short date string...
                        }
                    }
                    else
                        element = "";
				}
                // The server sends a number; an empty or missing current element makes long.Parse
                // throw, which is logged, and date stays empty.
                smsetup.date = IniFile.GetDateTime(long.Parse(smsetup.date)).ToShortDateString();
  			}
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
			return smsetup;
        }

        /// <summary>
		/// Query the MediaSmart Server for the SoftwareUpdate settings;
		/// </summary>
		/// <returns>settings returned</returns>
		public string GetMSUConfig()
		{
			// A plain request to the settings address; the raw XML body is returned for
			// GetSettingsValues(string) to parse.
			HttpRequestResponse httpr = new HttpRequestResponse(m_hostURLs.MSU_SETTINGS);
            return httpr.SendRequest();
		}

		/// Create the XML doc with the list of files for the update and settings.
		private string CreateMSUSettingsDoc(int nDays, bool never, bool notify, long current)
		{
			// The writer fills this builder, so the finished document is read from it after Close
			// flushes the writer.
			StringBuilder sb = new StringBuilder();
			XmlWriter doc = new XmlTextWriter(new StringWriterWithEncoding(sb, Encoding.UTF8));

			doc.WriteStartDocument();
			// The prefix is written as part of the element name, and the namespace for it is
			// declared as an attribute on the next lines.
			doc.WriteStartElement("n:mediasmart-settings");
			doc.WriteAttributeString("xmlns:n", "http://www.vendor.example/schemas/update/MediaSmart/2007/03/");
			doc.WriteAttributeString("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

			doc.WriteElementString("ndays", ConvertDaysInterval(nDays));
			// Lowercased so the server receives "true" or "false", which Convert.ToBoolean reads
			// back.
			doc.WriteElementString("never", Convert.ToString(never).ToLower());
			doc.WriteElementString("notify", Convert.ToString(notify).ToLower());
            // Two-letter language of the installed UI culture, for example "en".
            doc.WriteElementString("Language", CultureInfo.InstalledUICulture.TwoLetterISOLanguageName);
            if (current > 0)
                doc.WriteElementString("current", Convert.ToString(current));

			doc.WriteEndElement();
			doc.WriteEndDocument();
			doc.Close();
			return sb.ToString();
		}

		/// Convert the string value to an integer for Days.
		public int ConvertIntervalDays(string interval)
		{
			interval = interval.ToLower();
			if (interval.Equals("6m"))
				return 180;
			else if (interval.Equals("3m"))
				return 90;
			else if (interval.Equals("1m"))
				return 30;
			else if (interval.Equals("3w"))
				return 21;
			else if (interval.Equals("2w"))
				return 14;
			else if (interval.Equals("1w"))
				return 7;
			else if (interval.Equals("6d"))
				return 6;
			else if (interval.Equals("5d"))
				return 5;
			else if (interval.Equals("4d"))
				return 4;
			else if (interval.Equals("3d"))
				return 3;
			else if (interval.Equals("2d"))
				return 2;
			else
			{
				try
				{
					return Convert.ToInt32(interval);
				}
				catch (Exception)
				{
				}
			}
			return 1;	//daily
		}

		/// <summary>
		/// Reverses ConvertIntervalDays by rounding into buckets: 1 gives "1d", 5 gives "5d", 14
		/// gives "2w", 20 gives "2w" because of integer division, 45 gives "1m", 90 gives "3m" and
		/// 120 gives "6m". Values above 999 pass through as a bare number, which
		/// ConvertIntervalDays reads back unchanged.
		/// </summary>
		public string ConvertDaysInterval(int nDays)
		{
            if (nDays > 999)  //To get around lame checkbox UI!!! Max intervals other than day is 180.
                return Convert.ToString(nDays);
			if (nDays == 1)
				return "1d";
			if (nDays < 7)
				return Convert.ToString(nDays) + "d";
			if (nDays < 30)
				return Convert.ToString(nDays / 7) + "w";
			if (nDays < 60)
				return "1m";
			if (nDays < 91)
				return "3m";
			return "6m";
		}
        #endregion Settings methods



        #region MediaSmartUpdater Client Call

        /// <summary>
        /// Builds the client catalog request on the same host and port as the given share URL,
        /// always over http. The whole query, type, product version and software version, is
        /// URL-encoded as the single configuration value, so its inner &amp; and = reach the server
        /// as part of that value. Both versions come from the same registry Version value, with the
        /// assembly version from ProductInfo as the fallback.
        /// </summary>
        private string ConstructClientUrl(string WebShareUrl)
        {
            Uri tUrl = new Uri(WebShareUrl);
            string tWebShareUrl = "http://" + tUrl.Authority;
            tWebShareUrl = tWebShareUrl + "/MediaSmartUpdate/rest/catalog/updatefile?configuration=" +
                HttpUtility.UrlEncode("type=client") + 
                HttpUtility.UrlEncode("&ProductVersion=" + RegistryHelper.GetStringValue(KeyNames.REG_HPMSS, "Version", new IniFile("ProductInfo", true).GetAssemblySoftwareVersion())) +
                HttpUtility.UrlEncode("&SoftwareVersion=" + RegistryHelper.GetStringValue(KeyNames.REG_HPMSS, "Version", new IniFile("ProductInfo", true).GetAssemblySoftwareVersion()));
            return tWebShareUrl;
        }

        #endregion MediaSmartUpdater Client Call



        #region MediaSmartUpdater Client And Server Calls
        //This is for server progress indicator only...
        public void waitForComplete()
        {
            //Wait for about 15 minutes
            for (int i = 0; i <= 300; i++)
            {
                // Up to 301 waits of 3 seconds, about 15 minutes, before giving up without an
                // error.
                Thread.Sleep(3000);    //every three seconds...
                if (downloadComplete)
                    break;
            }
            // Brings a cancel or install-required failure raised on the download worker thread
            // back to the caller.
            if (instRqrdEx != null)
                throw instRqrdEx;
        }
        #endregion MediaSmartUpdater Client And Server Calls


        //Client and Server Call
        //This is the typical call for either client or server.
        #region CheckForSoftwareUpdate

        public void CheckForSoftwareUpdate(string WebShareUrl)
        {
            CheckForSoftwareUpdate(WebShareUrl, false);
        }

        /// <summary>
        /// Opens the wizard modally, starting on the progress page when the URL already names the
        /// update file and on the connecting page otherwise.
        /// </summary>
        public void CheckForSoftwareUpdate(string WebShareUrl, bool hideCancel)
        {
            if (isClient)
            {
                // Clients are handed a share URL, which is replaced by the catalog update-file
                // request, so the check below then sees a download URL.
                WebShareUrl = ConstructClientUrl(WebShareUrl);
            }
            
            //Check to see if downloading update file. 
            //If so, start wizard at progress page.
            //Otherwise, default to Checking page.
            FormUpdateWizard.PAGE_INDEXES pgIdx = FormUpdateWizard.PAGE_INDEXES.CONNECTING;
            if (IsDownloadUpdateFileUrl(WebShareUrl))
                pgIdx = FormUpdateWizard.PAGE_INDEXES.PROGRESS;

            wizard = new FormUpdateWizard(this, WebShareUrl, pgIdx, hideCancel);
            // The dialog is shown again each time it closes until the wizard reports Done.
            do
            {
                wizard.ShowDialog();
            } while (!wizard.Done);
        }


        //Starts the download worker for the given URL.
        internal void CheckForSoftwareUpdate(string WebShareUrl, RunWorkerCompletedEventHandler completeHandler)
        {
            // Called by the wizard. It resets the failure state, points the host addresses at the
            // URL's host (without the port) and starts the download worker; failures are logged,
            // turned into a status message where possible and rethrown.
            try
            {
                instRqrdEx = null;
                m_hostURLs = new URLs(new Uri(WebShareUrl).Host);
                
                CreateDownloadWorker(WebShareUrl, completeHandler);
            }
            catch (InstallRequiredException irex)
            {
                // CancelCheck also tells the server to cancel the update before the failure is
                // recorded.
                CancelCheck();
                log.Error(irex.Message, irex);
                instRqrdEx = irex;
                throw irex;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                UpdateStatusWithMessage("<message>" + ex.Message + "</message>");
                CancelCheck();
                throw ex;
            }
        }

        //Starts the status worker for the given URL.
        internal void IssueRequestWithStatus(string WebShareUrl, RunWorkerCompletedEventHandler completeHandler)
        {
            // Uses only the host here; the status worker itself builds addresses with the port.
            m_hostURLs = new URLs(new Uri(WebShareUrl).Host);
            CreateStatusWorker(WebShareUrl, completeHandler);
        }
        #endregion CheckForSoftwareUpdate

        private bool IsDownloadUpdateFileUrl(string url)
        {
            return url.ToLower().IndexOf("/updatefile?") > 0 || url.ToLower().IndexOf("/updatefile/") > 0;
        }


        #region Worker Thread Creation


        /// <summary>
        /// The downloader's progress, status and completion events are wired to this instance
        /// before the worker starts, so they arrive on the downloader's thread and must read the
        /// shared fields.
        /// </summary>
        private void CreateDownloadWorker(string WebShareUrl, RunWorkerCompletedEventHandler completeHandler)
        {
            fdl = new FileDownloader();
            fdl.DownloadProgressChanged += new EventHandler<FileDownloadProgressChangedEventArgs>(this.SoftwareUpdate_DownloadProgress);
            fdl.DownloadStatusChanged += new EventHandler<FileDownloadStatusChangedEventArgs>(this.SoftwareUpdate_DownloadChanged);
            fdl.DownloadCompleted += new EventHandler<FileDownloadCompletedEventArgs>(this.SoftwareUpdate_DownloadComplete);

            downloader = new BackgroundWorker();
            downloader.DoWork += new DoWorkEventHandler(download_DoWork);
            if (completeHandler != null)
                downloader.RunWorkerCompleted += completeHandler;
            // Lets CancelCheck request cancellation; the downloader only notices it through the
            // progress and status handlers.
            downloader.WorkerSupportsCancellation = true;
            downloader.RunWorkerAsync(WebShareUrl);
        }


        private void CreateStatusWorker(string WebShareUrl, RunWorkerCompletedEventHandler completeHandler)
        {
            // The status worker is kept in indicator so that the polling loop and CancelCheck can
            // both watch and cancel it.
            indicator = new BackgroundWorker();
            indicator.DoWork += new DoWorkEventHandler(indicator_DoWork);
            if (completeHandler != null)
                indicator.RunWorkerCompleted += completeHandler;
            indicator.WorkerSupportsCancellation = true;
            indicator.RunWorkerAsync(WebShareUrl);
        }

        
        private void download_DoWork(object sender, DoWorkEventArgs args)
        {
            // Reset here so that waitForComplete waits for this download rather than an earlier
            // one.
            downloadComplete = false;
            // Downloads into the TEMP folder with the shared cookie container, so the session used
            // by the status and cancel requests is reused.
            fdl.Download(args.Argument.ToString(), Environment.GetEnvironmentVariable("TEMP"), cookies);
        }



        //Class variables are used in this routine to prevent loops... unless there's an unknown error, and then there's nothing that can be done!!!
        private void indicator_DoWork(object sender, DoWorkEventArgs args)
        {
           
            try
            {
                //If downloading update file, download worker thread handles.
                if (IsDownloadUpdateFileUrl(args.Argument.ToString()))
                    return;

                // Built with host and port, unlike m_hostURLs, so status polling reaches the exact
                // port of the given URL.
                Uri uri = new Uri(args.Argument.ToString());
                URLs addr = new URLs(uri.Host + ":" + uri.Port);
                // When the given URL is not itself the status address, the catalog request runs on
                // its own worker while this loop polls status.
                if (!args.Argument.ToString().Contains(addr.MSU_STATUS_PATH))
                {
                    BackgroundWorker catalogRequest = new BackgroundWorker();
                    catalogRequest.DoWork += new DoWorkEventHandler(catalogRequest_DoWork);
                    catalogRequest.RunWorkerAsync(args.Argument.ToString());
                }
                string response = "";
                string status = "";
                int err = 0;
                //Log every few seconds until no longer engaged...
                int unknownTimeout = 0;
                // Each pass sleeps half a second and fetches the status; a continue jumps to the
                // loop condition, so an empty or non-XML response simply polls again.
                do
                {
                    try
                    {
                        Thread.Sleep(500);          //1/2 second service wait is acceptable.

                        //This webrequest has a bug in that the connect Timeout does not apply
                        //Do not use an HTTP provider Request object if you can help it as they have bugs in dealing with the callback
						// for p2p connections...
                        WebRequest wreq = new HttpBase().CreateWebRequest(addr.MSU_STATUS, true, true, cookies);
                        // Clients wait 30 seconds for a response, the server 10.
                        wreq.Timeout = isClient ? 30000 : 10000;
                        response = ResponseToString(wreq.GetResponse());
                        if (string.IsNullOrEmpty(response))
                            continue;

                        // The worker is checked after the request, since CancelCheck may have
                        // nulled or cancelled it meanwhile.
                        if (indicator == null || indicator.CancellationPending)
                            break;
                        
                        if (response.Length > 0)
                        {
                            // Parses the response and raises StatusUpdated; the extracted status
                            // decides whether polling continues.
                            StatusEventArgs eargs = UpdateStatusWithMessage(response);
                            status = eargs.status;
                            //Stop logging if status is not getting updated...
                            if (string.IsNullOrEmpty(status) ||
                                (status.ToUpper().Contains("COMPLETE") || status.ToUpper().Contains("ERROR") || status.ToUpper().Contains("FAILED")) ||
                                status.ToUpper().Contains("UNKNOWN") && indicator.CancellationPending)
                                break;

                            //If cancel not available, we're likely supposed to reboot already...
                            if (!wizard.CancelEnabled && status.ToUpper().Contains("UNKNOWN"))
                            {
                                // While cancel is disabled, more than 240 consecutive UNKNOWN
                                // responses, at least two minutes of polling, end the loop; any
                                // other status resets the count.
                                if (++unknownTimeout > 240)
                                    break;
                            }
                            else
                                unknownTimeout = 0;     //Reset timeout...
                        }
                    }
                    catch (Exception e)
                    {
                        // Failures are counted over the whole loop and not reset on success; the
                        // sixth one is rethrown to the outer handler, which reports a connection
                        // problem.
                        if (++err > 5)
                            throw e;        //timeout...
                    }
                } while (indicator != null && !indicator.CancellationPending);          //Keep updating status to MediaSmart until no updates remain or it aborts...
            }
            catch (Exception e)
            {
                // Kept for tests to inspect, then logged and shown to the user as a generic
                // connection message.
                m_TestingException = e;
                log.Error(e.Message, e);
                UpdateStatusWithMessage("<message>" + Resources.ProblemConnectingToHPMSSWeb + "</message>");
            }
        }

        /// <summary>
        /// Fetches the catalog once and raises CatalogReceived with the XML body. Update-file URLs
        /// are skipped because the download worker handles them.
        /// </summary>
        private void catalogRequest_DoWork(object sender, DoWorkEventArgs args)
        {
            if (args.Argument == null || string.IsNullOrEmpty(args.Argument.ToString()) || IsDownloadUpdateFileUrl(args.Argument.ToString()))
                return;

            string response = null;
            try
            {
                WebRequest wreq = new HttpBase().CreateWebRequest(args.Argument.ToString(), true, true, cookies);
                // Same timeouts as status polling: 30 s on the client, 10 s on the server.
                wreq.Timeout = isClient ? 30000 : 10000;
                response = ResponseToString(wreq.GetResponse());
            }
            catch (Exception e)
            {
                m_TestingException = e;
                log.Error(e.Message, e);
                UpdateStatusWithMessage("<message>" + Resources.ProblemConnectingToHPMSSWeb + "</message>");
                // A failed catalog fetch also stops the status polling loop.
                indicator.CancelAsync();
            }
            // ResponseToString returns null for content types that are not XML, so such a response
            // raises no event.
            if (!string.IsNullOrEmpty(response))
            {
                CatalogReceivedEventArgs cargs = new CatalogReceivedEventArgs(response);
                if (CatalogReceived != null)
                    CatalogReceived(this, cargs);
            }
        }


        private delegate void CancelCallback();

        private void SoftwareUpdate_DownloadProgress(Object fdl, FileDownloadProgressChangedEventArgs args)
        {
            if (args == null)
                return;

            // Worker cancellation, or a worker field that CancelCheck has nulled, is passed on to
            // the downloader at each progress event.
            if (downloader == null || downloader.CancellationPending)
                ((FileDownloader)fdl).Cancel = true;
            
            // Once bytes arrive, the progress page is shown without blocking; ShowWizardDialog
            // does nothing if a wizard is already visible.
            if (args.BytesReceived > 0) //This indicates something has started... close dialog window so the tool box etc can be used...
                ShowWizardDialog(false, null, FormUpdateWizard.PAGE_INDEXES.PROGRESS, false);

            // Download progress is always reported as IN_PROGRESS with no messages and the
            // downloader's percentage.
            StatusEventArgs sargs = new StatusEventArgs("IN_PROGRESS", new string[] { }, (int)args.ProgressPercentage);
            if (StatusUpdated != null)
                StatusUpdated(this, sargs);
        }

        private void SoftwareUpdate_DownloadChanged(Object fdl, FileDownloadStatusChangedEventArgs args)
        {
            if (args == null)
                return;

            try
            {
                try
                {
                    //Cancel only applies to the client, not the server.
                    if (isClient)
                    {
                        // A cancel on the client is turned into an install-required failure,
                        // stored for waitForComplete and thrown into the catch below, which
                        // reports it as a status message.
                        if (((FileDownloader)fdl).Cancel || args.Message.Equals(Resources.FileDownloaderCancelled))
                        {
                            instRqrdEx = new InstallRequiredException(Resources.FileDownloaderCancelled + " " + Resources.UpdateRequiredMessage);
                            throw instRqrdEx;
                        }
                    }
                    // Messages already in XML are passed on as they are; plain text is wrapped in
                    // a message element so it parses the same way.
                    UpdateStatusWithMessage((args.Message.StartsWith("<") ? args.Message : "<message>" + args.Message + "</message>"));
                }
                catch (Exception e)
                {
                    UpdateStatusWithMessage("<message>" + e.Message + "</message>");
                    log.Error(e.Message, e);
                }
            }
            finally
            {
                // Runs even when status handling throws, so worker cancellation still reaches the
                // downloader. A worker field that CancelCheck has nulled counts as cancelled.
                if (downloader == null || downloader.CancellationPending)
                    ((FileDownloader)fdl).Cancel = true;
            }
        }


        //Launch Install!!! We've done it!
        private void SoftwareUpdate_DownloadComplete(Object fdl, FileDownloadCompletedEventArgs args)
        {
            // Set first so that waitForComplete stops waiting even when the install is skipped
            // below.
            downloadComplete = true;
            //If the call was cancelled, don't do anything else.
            if ((wizard != null && wizard.Cancelled) ||
                (downloader == null || downloader.CancellationPending || ((FileDownloader)fdl).Cancel))
                return;

            // Nothing is launched for a missing name, a missing file or a zero-length file.
            if (string.IsNullOrEmpty(args.Filename) || !File.Exists(args.Filename) || new FileInfo(args.Filename).Length < 1) //Something is wrong, dude!
                return;

            // The wizard is assumed to exist here; it shows a marquee while the installer is
            // launched.
            wizard.Marquee = true;
            LaunchServerInstall(args.Filename);
        }

        /// <summary>
        /// Runs the wizard's ShowDialog on a worker thread so that the download callback is not
        /// blocked; any exception from the dialog is dropped.
        /// </summary>
        private void showWorker_DoWork(object sender, DoWorkEventArgs args)
        {
            try
            {
                ((FormUpdateWizard)args.Argument).ShowDialog();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ensures a wizard exists and shows it, either modally on the calling thread or through
        /// showWorker_DoWork. A wizard that is already visible is left alone.
        /// </summary>
        private void ShowWizardDialog(bool modal, string url, FormUpdateWizard.PAGE_INDEXES page, bool hideCancel)
        {
            if (wizard != null && !wizard.IsDisposed && wizard.Visible)
                return;

            CreateWizardDialog(url, page);
            if (modal)
            {
                if (hideCancel)
                    wizard.CancelEnabled = false;
                wizard.ShowDialog();
                return;
            }

            BackgroundWorker showWorker = new BackgroundWorker();
            showWorker.DoWork += new DoWorkEventHandler(showWorker_DoWork);
            showWorker.RunWorkerAsync(wizard);
        }

        /// <summary>
        /// Reuses an undisposed wizard and otherwise creates a hidden one on the given page; on the
        /// client the progress label text comes from resources. Failures are only logged, so wizard
        /// may stay null.
        /// </summary>
        private void CreateWizardDialog(string url, FormUpdateWizard.PAGE_INDEXES page)
        {
            try
            {
                if (wizard != null && !wizard.IsDisposed)
                    return;

                wizard = new FormUpdateWizard(this, url, page, false);
                wizard.Visible = false;
                if (isClient)
                    wizard.ProgressLabel = Resources.SoftwareUpdateProgressLabel;
            }
            catch (Exception e)
            {
                log.Error("Failed to open MediaSmartUpdate wizard.", e);
            }
        }
        #endregion Worker Thread Creation

        #region Response Formatting
        /// <summary>
        /// Parses a status XML document into a StatusEventArgs, raises StatusUpdated with it and
        /// returns it. The percentage is the highest number found after the last dot of any
        /// message, or -1 when there is none.
        /// </summary>
        internal StatusEventArgs UpdateStatusWithMessage(string response)
        {
            string percent= "-1";
            string[] messages = new string[] { };
            // Stays empty only if status extraction throws; when the status tag is simply absent,
            // ExtractStatus gives UNKNOWN.
            string status = "";		//this signals that update needs to be started - something bad happend...
            try
            {
                status = ExtractStatus(response, log);               
                messages = ExtractValue("message", response, log);  //And pop them up in progress bar
                foreach (string message in messages)
                {
                    //0. - starting
                    //64. - page
                    //127. - restart
                    //160. - 32 bit done...
                    //224. - 64 bit done
                    //255 - complete
                    if (!string.IsNullOrEmpty(message))
                    {
                        // Messages end in a number after a dot, as in the table above.
                        int colloc = message.LastIndexOf('.');
                        if (colloc > -1 && colloc < message.Length - 1)
                        {
                            // Takes the text after the last dot, minus the final character:
                            // "Step.64%" has its dot at index 4 and length 8, so Substring(5, 2)
                            // gives "64". A message ending in a dot is skipped by the check above.
                            string part = message.Substring(colloc + 1, message.Length - colloc - 2);
                            // A part that is not a number throws into the outer catch, which stops
                            // the scan, but status, messages and any percent already found are
                            // still reported.
                            if (Convert.ToInt32(part) > Convert.ToInt32(percent))
                            {
                                percent = part;
                            }
                        }
                    }
                }
            }
            catch (Exception )
            {
            }
            StatusEventArgs sargs = new StatusEventArgs(status, messages, Convert.ToInt32(percent));
            if (StatusUpdated != null)
            {
                StatusUpdated(this, sargs);
            }
            return sargs;
        }
        #endregion Response Formatting

        #region XML utilities
        /// <summary>
        /// Looks for a message that contains the issued-notify resource text and a drive path. It
        /// starts at the last space before the last ":\" and then cuts at the first space after a
        /// dot found by searching back from the last backslash, returning an empty string when
        /// nothing matches.
        /// </summary>
        private static string ExtractFilename(string xml, HpAppLog log)
		{
			string[] responses = ExtractValue("message", xml, log);  //And pop them up in progress bar
			foreach (string response in responses)
			{
				if (!String.IsNullOrEmpty(response))
				{
					int idx = response.LastIndexOf(Resources.IssuedNotify);
					if (idx >= 0)
					{
						int end = response.LastIndexOf(":\\");
						if (end > -1)
						{
                            string filename = response.Substring(response.LastIndexOf(' ', end));
							int tStart = filename.LastIndexOf(@"\");
							int tEnd = filename.LastIndexOf('.', tStart);
							int space = filename.IndexOf(' ', tEnd);
							if (space < 0)
								return filename;
							return filename.Substring(0, space);
						}
					}
				}
			}
			return "";
		}

        /// <summary>
        /// Takes the first status element's text; a response without one counts as UNKNOWN, which
        /// the polling loop treats specially.
        /// </summary>
        private static string ExtractStatus(string xmlStatus, HpAppLog log)
        {
            string[] statusCode = ExtractValue("status", xmlStatus, log);
            return statusCode.Length > 0 ? statusCode[0] : "UNKNOWN";
        }

		//Node given is expected to have a text value. 
		private static string[] ExtractValue(string tagName, string xml, HpAppLog log)
		{
            // The static lock makes all instances and threads parse one at a time.
            lock (m_lock)
            {
                
                ArrayList arl = new ArrayList();
                // Null or empty input gives an empty array rather than an error.
                if (String.IsNullOrEmpty(xml))
                    return (string[])arl.ToArray(typeof(string));

                try
                {
                    XmlTextReader rdr = new XmlTextReader(new StringReader(xml));
                    while (rdr.Read())
                    {
                        // Tag names are matched ignoring case, so "Message" and "message" both
                        // count.
                        if (rdr.NodeType == XmlNodeType.Element && rdr.Name.Equals(tagName, StringComparison.OrdinalIgnoreCase))
                        {
                            // Only a text node directly after the start tag is taken; an empty
                            // element or other node type adds nothing.
                            rdr.Read(); //Next value should the the content...
                            if (rdr.NodeType == XmlNodeType.Text)
                            {
                                arl.Add(rdr.Value);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A parse error is logged with the full XML, and values read before the error
                    // are still returned.
                    log.Error("Failed parsing XML for tag " + tagName + ".\n" + xml, e);
                }
                return (string[])arl.ToArray(typeof(string));
            }
		}
        #endregion XML utilities

        #region Misc Helper Routines

        /// <summary>
        /// Reads the body as UTF-8, honouring a byte-order mark, only when the content type is XML;
        /// anything else returns null. The reader and the response are closed in every case.
        /// </summary>
        private string ResponseToString(WebResponse response)
        {
            StreamReader sr = null;
            try
            {
                if (!response.ContentType.StartsWith("text/xml") && !response.ContentType.StartsWith("application/xml"))
                    return null;
                sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8, true);
                string theResponse = sr.ReadToEnd();
                return theResponse;
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                if (response != null)
                    response.Close();
            }
        }

        #endregion Misc Helper routines

        #region Status and Cancellation

        public void CancelCheck()
        {
            CancelCheck(false);
        }

        /// <summary>
        /// The parameter means the call comes from the finalizer, where the downloader and worker
        /// fields are left untouched and errors are not logged. The server cancel request below is
        /// sent in both cases.
        /// </summary>
        public void CancelCheck(bool disposing)
        {
            try
            {
                if (!disposing && fdl != null)
                {
                    fdl.Cancel = true;
                    // Nulling the fields makes the downloader handlers and the status loop treat
                    // later events as cancelled.
                    fdl = null;
                }
                if (!disposing && downloader != null)
                {
                    downloader.CancelAsync();
                    downloader = null;
                }
                if (!disposing && indicator != null)
                {
                    indicator.CancelAsync();
                    indicator = null;
                }
            }
            catch (Exception e)
            {
                if (!disposing)
                    log.Error(e.Message, e);
            }

            try
            {
                // Tells the server to cancel the update through the catalog address, sharing the
                // session cookies; the response body is discarded.
                WebRequest wreq = new HttpBase().CreateWebRequest(m_hostURLs.MSU_CATALOG + "/cancelupdate", true, true, cookies);
                wreq.Timeout = 10000;
                ResponseToString(wreq.GetResponse());
            }
            catch (Exception e)
            {
                if (!disposing)
                    log.Warn(Resources.ProblemConnectingToHPMSSWeb, e);
            }
        }

		internal void IssueDeleteNotifyFlag( )
		{
			try
			{
                // Sends a DELETE for the notify flag in the catalog; failure is only logged as a
                // warning.
                HttpRequestResponse httpr = new HttpRequestResponse(m_hostURLs.MSU_CATALOG + "/.notify", "DELETE");
                httpr.SendRequest();
            }
			catch (Exception e)
			{
                log.Warn("Failure issuing delete notify flag.", e);
            }
		}

        /// <summary>
        /// Starts the downloaded installer unless the wizard or the download worker has been
        /// cancelled, in which case it returns false. In testing mode it checks the name and
        /// signature, then shows a placeholder form for five seconds instead of running anything.
        /// </summary>
        internal bool LaunchServerInstall(string filename)
        {
            if ((wizard != null && wizard.Cancelled) ||
                (downloader != null && downloader.CancellationPending))
                return false;

			UpdateStatusWithMessage("<message>" + Resources.UpdateLaunched + "</message>");
			if (m_testing)
			{
				if (String.IsNullOrEmpty(filename) || filename.Equals(Resources.NoAvailablePackages))
				{
					m_TestingException = new Exception("LaunchServerInstall failed with file " + filename);
					throw m_TestingException;
				}
				if (!Verify.VerifyHPSignature(filename, log))
				{
					m_TestingException = new InvalidDataException(Resources.InvalidSignature);
					throw m_TestingException;
				}
				IssueDeleteNotifyFlag();
                Form mytest = new Form();
                mytest.Text = "Launch server install here - " + filename;
                mytest.Show();
                Thread.Sleep(5000);
                mytest.Close();
			}
			else
			{
				try
				{
					if (!File.Exists(filename))
						throw new System.IO.FileNotFoundException(string.Format(CultureInfo.CurrentUICulture, Resources.InvalidFilename, filename));
                    // The signature is checked before the notify flag is cleared and before
                    // anything is run; a failed check throws and nothing starts.
                    if (!Verify.VerifyHPSignature(filename, log))
                        throw new InvalidDataException(Resources.InvalidSignature);
					IssueDeleteNotifyFlag();
					// run the installer
					log.Info("Launching file " + filename);
					Process CommandProcess = new Process();
					ProcessStartInfo CommandStartInfo = new ProcessStartInfo();
					// The file is started by its full path, with the download's folder as the
					// working directory.
					CommandStartInfo.FileName = Path.GetFullPath(filename);
					CommandStartInfo.WorkingDirectory = Path.GetDirectoryName(filename);         
					CommandProcess.StartInfo = CommandStartInfo;
					// Errors from the checks or from starting the process are shown as a status
					// message, logged and rethrown.
					CommandProcess.Start();     //This will execute our download...
				}
				catch (Exception e)
				{
					UpdateStatusWithMessage("<message>" + e.Message + "</message>");
					log.Error(e.Message, e);
					throw e;
				}
			}
            // True when the file still exists, or in testing mode when no test failure was
            // recorded.
            return File.Exists(filename) || (m_testing && m_TestingException == null);
        }

        bool disposed;
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs the cancellation once; a direct Dispose calls CancelCheck(false), while the
        /// finalizer path calls CancelCheck(true).
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                CancelCheck(!disposing);
            }
            disposed = true;
        }

        /// <summary>
        /// Finalizer path, reached only when Dispose was not called because Dispose suppresses
        /// finalization.
        /// </summary>
        ~MediaSmartUpdater()
        {
            Dispose(false);
        }

        #endregion Status and Cancellation

    }
}
