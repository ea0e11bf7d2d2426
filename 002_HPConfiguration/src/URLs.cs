namespace HPConfiguration
{
    /// <summary>
    /// Addresses of the update web service, rooted at http://HOST[:PORT]/MediaSmartUpdate/rest.
    /// Without a port, the product key's HTTPPort value (KeyNames.REG_HTTP_PORT) is used, else 80.
    /// </summary>
    public class URLs
    {
        private const string root = "/MediaSmartUpdate/rest";
        private string baseUrl;

        /// <summary>
        /// The update service on this server.
        /// </summary>
        public URLs()
            : this("localhost") {
        }

        /// <param name="host">host name, optionally followed by ":port"</param>
        public URLs(string host) {
            if (host.IndexOf(':') < 0) {
                int port = RegistryHelper.GetIntValue(KeyNames.REG_HTTP_PORT, 80);
                if (port != 80) {
                    host += ":" + port;
                }
            }
            baseUrl = "http://" + host + root;
        }

        /// <summary>Update schedule settings: GET reads them, POST of the settings XML sets them.</summary>
        public string MSU_SETTINGS { get { return baseUrl + "/settings"; } }

        /// <summary>The catalog of updates; also the base of /updatefile/NAME, /cancelupdate and /.notify.</summary>
        public string MSU_CATALOG { get { return baseUrl + "/catalog"; } }

        /// <summary>The path part of MSU_STATUS.</summary>
        public string MSU_STATUS_PATH { get { return root + "/status"; } }

        /// <summary>The status of the running check or update.</summary>
        public string MSU_STATUS { get { return baseUrl + "/status"; } }

        /// <summary>Tells the service that its check interval is due.</summary>
        public string MSU_INTERVAL_NOTICE { get { return baseUrl + "/intervalnotice"; } }

        /// <summary>Installs the update already downloaded (an update-file address).</summary>
        public string MSU_INSTALL_DOWNLOADED { get { return MSU_CATALOG + "/updatefile?downloaded=true"; } }

        /// <summary>Checks for updates now, whatever the schedule.</summary>
        public string MSU_FORCE_UPDATE_CHECK { get { return MSU_CATALOG + "?force=true"; } }

        /// <summary>The user report; "username=...&amp;..." follows.</summary>
        public string NOTIFY_WHS_USER { get { return baseUrl + "/users?"; } }
    }
}
