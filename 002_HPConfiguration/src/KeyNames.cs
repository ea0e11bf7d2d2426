/*
 * Holds string constants that name environment variables, ini keys and registry paths and value
 * names, so every caller spells them the same way. IniFile reads ENV_HP_DATA_DIR to find its
 * config file and uses the REG_ constants with RegistryHelper and the registry API to read install
 * and server details. Each value is a const, so it is compiled into every assembly that uses it,
 * and a changed value takes effect there only after that assembly is rebuilt.
 */
namespace HPConfiguration
{
    /// <summary>
    /// Ini key lookups are exact and case-sensitive. GetPrivateProfileSection keys its Hashtable on
    /// the untrimmed text before the first '=', so the line 'Model = x' is stored under 'Model '
    /// and a lookup with MODELNUMBER misses it.
    /// </summary>
    public class KeyNames
    {
        // environment variables
        public const string ENV_HP_DATA_DIR = "HP_DATA_DIR";
        /// <summary>
        /// GetDefaultConfigFile appends the ini file name, which starts with a backslash, directly
        /// to the HP_DATA_DIR value. For example, 'D:\data' becomes 'D:\data\&lt;name&gt;.ini', and
        /// a trailing separator in the variable gives a doubled one.
        /// </summary>
        public const string ENV_HP_PROG_DIR = "HP_PROG_DIR";
        public const string ENV_PG_PROG_DIR = "PG_PROG_DIR";
        public const string ENV_PG_DATA_DIR = "PG_DATA_DIR";
        public const string ENV_JETTY_HOME = "JETTY_HOME";

        // product key names
        public const string BIOSVERSION = "BIOSVersion";
        public const string SERIALNUMBER = "Serial";
        public const string MODELNUMBER = "Model";
        /// <summary>
        /// These match the keys UpdateVersion writes into the Server section, or into ProductInfo
        /// in client mode. Both get the same string: the Version value read under REG_HPMSS, with
        /// the assembly version passed as the default.
        /// </summary>
        public const string PRODUCTVERSION = "ProductVersion";
        public const string SOFTWAREVERSION = "SoftwareVersion";
        public const string POSTOOBEENABLE = "PostOOBEEnable";
        public const string POSTOOBE = "PostOOBE";
        public const string NETBIOSNAME = "NetBIOSName";
        public const string DOMAINNAME = "DomainName";
        public const string TITLE = "Title";
        public const string SERVERLOGINS = "ServerLoginNames";
        public const string MAXUPLOAD = "MaxUpload";
        public const string DOMAINURL = "DomainUrl";
        /// <summary>
        /// Same text as the key UpdateVersion writes into the Webshare section in client mode,
        /// taken from the Name value under REG_TRANSPORTSVR.
        /// </summary>
        public const string LOCALDOMAINURL = "LocalDomainUrl";

        // tzo key names
        public const string TZO_MACADDR = "MacAddr";
        public const string TZO_GLOBAL_TZO_KEY = "GlobalTzoKey";
        public const string TZO_EMAIL_ADDRESS = "EmailAddress";
        /// <summary>
        /// Same string as DOMAINNAME. The two reach different entries only because each IniFile
        /// loads a single working section.
        /// </summary>
        public const string TZO_DOMAIN_NAME = "DomainName";
        public const string TZO_SERVICES = "Services";
        public const string TZO_EXPIRES = "Expires";
        public const string TZO_CURRENT_IP = "CurrentIP";
        public const string TZO_DOMAINTYPE = "DomainType";
        public const string TZO_DOMAINTYPE_FAMILY = "family";
        public const string TZO_DOMAINTYPE_VANITY = "vanity";
        public const string TZO_EMAIL_FIRSTNAME = "FirstName";
        public const string TZO_EMAIL_LASTNAME = "LastName";
        /// <summary>
        /// Same text as MCPC_ENABLED. Read through GetBoolean, a stored 'true', 'yes' or '1' in any
        /// letter case gives true, and any other text gives false.
        /// </summary>
        public const string TZO_ENABLED = "Enabled";
        public const string TZO_WEBFWD_ENABLED = "WebForwarding";
        public const string TZO_WEBFWD_PORT = "WebForwardPort";
        public const string TZO_WEBFWD_USERPORT = "WebForwardUserPort";
        public const string TZO_LAST_REFRESH = "LastRefresh";
        public const string TZO_EXPIRED = "Expired";
        public const string TZO_LANIPFALLBACK = "LanIPFallback";

        // email key names
        public const string EMAIL_TYPE = "type";
        public const string EMAIL_NONE = "none";
        public const string EMAIL_TZO = "tzo";
        public const string EMAIL_SMTP = "smtp";
        public const string EMAIL_FROM = "from";
        public const string EMAIL_FROMNAME = "fromName";
        public const string EMAIL_SMTP_HOST = "host";
        public const string EMAIL_SMTP_PORT = "port";
        public const string EMAIL_SSL = "ssl";
        public const string EMAIL_AUTH = "auth";
        public const string EMAIL_LOGINNAME = "loginName";
        public const string EMAIL_PASSWORD = "password";

        // firefly key names
        public const string FIREFLY_SERVERNAME = "servername";
        public const string FIREFLY_MUSICDIR = "mp3_dir";
        public const string FIREFLY_PASSWORD = "password";
        public const string FIREFLY_RESCANINTERVAL = "rescan_interval";

        // photocenter tools key names
        public const string MCPC_STORAGEPERCENT = "StoragePercent";
        public const string MCPC_ENABLED = "Enabled";

        // mystuff preview key names
        public const string MSU_DAYS = "msu-ndays"; // registry value for days activie
        public const string MSU_CURRENT = "msu-current"; // msu pass is active
        public const string MSU_NEVER = "msu-never"; // user declined preview, do not activate it.
        public const string MSU_NOTIFY = "msu-notify"; // just informed user that preview is active
        /// <summary>
        /// 'Language' is also the key UpdateTorralioLanguage writes into Sections.TORRALIO, set to
        /// the two-letter ISO code of the installed UI culture.
        /// </summary>
        public const string MSU_LANGUAGE = "Language"; // user selected language

        // ddns key
        public const string DDNSURL = "DDNSURL";
        public const string LOG_DEBUG = "DEBUG";

        // registry key names for wizard, assistant, hp sums
        public const string REG_HPMSS = @"Software\MellaDor\IXVEVO MediaSmart Server";
        /// <summary>
        /// REG_HPMSS names no hive, so the hive it resolves under is chosen by the registry helper
        /// that receives it.
        /// </summary>
        public const string REG_WHSOOBE = "WHSOOBE";
        public const string REG_OOBE = "OOBE";
        public const string REG_RECOVER = "Recover";
        public const string REG_HPUPDATEMSCHECKED = "TORRALIOMsChecked";

        // assistant
        public const string REG_HPMSS_ASSISTANT = REG_HPMSS + @"\Assistant";
        /// <summary>
        /// REG_HPMSS_ASSISTANT and the other REG_HPMSS_ composites are joined at compile time, so
        /// editing REG_HPMSS moves all of them together.
        /// </summary>
        public const string REG_RESTART = "Restart";
        public const string REG_ASSIST = "Show";
        public const string REG_STEP = "Step";

        // updates
        public const string REG_HPUPDATE = "TORRALIO";

        // user accounts
        public const string REG_USERACCOUNTS = "Users";

        // media sharing
        public const string REG_MEDIASHARING = "MediaSharing";
        public const string REG_PVSHARING = "PVSharing";

        // learn more
        public const string REG_LEARN = "LearnMore";

        // website
        public const string REG_WEBSHARE = "Webshare";
        public const string REG_REMOTE = "RemoteAccess";
        public const string REG_ADDINS = "AddIns";
        // MS registry keys
        public const string REG_MSMEDIACONNECT2 = @"SOFTWARE\Microsoft\Windows Media Connect 2";
        public const string REG_MSMCSHARES = REG_MSMEDIACONNECT2 + @"\Shares\S-1-5-32-544";
        public const string REG_MSWHSUSERMGR = @"SOFTWARE\Microsoft\Windows Home Server\User Manager";
        public const string REG_MSWHSUSERS = REG_MSWHSUSERMGR + @"\Users";
        public const string REG_WHSWEBSITEMGR = @"SOFTWARE\Microsoft\Windows Home Server\Website Manager";
        /// <summary>
        /// UpdateServerName appends '\Server' to this path, the same path as REG_TRANSPORTSVR, and
        /// reads its Name value to refresh ServerName in the Login section.
        /// </summary>
        public const string REG_WHSTRANSPORT = @"SOFTWARE\Microsoft\Windows Home Server\Transport";
        public const string REG_WHSFOLDERS = @"SOFTWARE\Microsoft\Windows Home Server\Storage Manager\Folders";
        public const string REG_WHSINSTALL = @"SOFTWARE\Microsoft\Windows Home Server\install";
        // MS registry names
        public const string REG_CONNECTIVITY = "Connectivity";
        public const string REG_WSHEADLINE = "WebsiteHeadline";

        public const string REG_DOMAINGUID_SELECTED = "SelectedGuid";
        public const string REG_DOMAINURL = "DomainUrl";
        public const string REG_DOMAINGUID = "DomainGuid";
        public const string REG_DOMAINNAME = "DomainName";
        public const string REG_WHSPORTFWD = @"SOFTWARE\Microsoft\Windows Home Server\Port Forwarding Service";
        public const string REG_EXTERNALPORT = "External Port";
        public const string REG_FIRSTNAME = "FirstName";
        public const string REG_LASTNAME = "LastName";
        public const string REG_ISREMOTE = "IsRemoteAccessUser";

        public const string REG_INSTALLGUID = "InstallGUID";
        /// <summary>
        /// When the ini has no ProductVersion, GetProductVersion reads DisplayVersion from this
        /// path plus '\' and the product GUID. The GUID is the InstallGUID value, or a fixed one
        /// picked by client or server mode.
        /// </summary>
        public const string REG_UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// UpdateVersion opens this under HKEY_LOCAL_MACHINE. If the key or its Name value is
        /// missing, the error is logged and LocalDomainUrl is left unchanged.
        /// </summary>
        public const string REG_TRANSPORTSVR = REG_WHSTRANSPORT + @"\Server";

        // LEDs
        public const string REG_HPMSS_LEDS = REG_HPMSS + @"\LEDs";
        public const string REG_LED_BRIGHTNESS = "Brightness";
        public const string REG_LED_THEME = "Theme";

        // Health
        public const string REG_HPMSS_HEALTH = REG_HPMSS + @"\Health";
        public const string REG_HEALTH = "Health";
        public const string REG_HEALTH_HW = "Hardware";
        public const string REG_HEALTH_DISK = "Disk";
        public const string REG_HEALTH_WHS = "WHS";
        public const string REG_VOLTAGE_WARNINGS = "ShowVoltageWarnings";
        public const string REG_SHOWWHSHEALTH = "ShowWHSHealth";

        // Drives
        public const string REG_HPMSS_DRIVES = REG_HPMSS + @"\Drives";

        public const string REG_DRIVE_NAME = "Name";
        public const string REG_DRIVE_STATE = "Status";

        // for QoS...
        public const string REG_HPMSS_QOS = REG_HPMSS + @"\QoS";
        // Streaming active
        public const string REG_STREAMINGACTIVE = "StreamingActive";
        // Network backup
        public const string REG_NETWORKACTIVE = "NetworkActive";
        // Local backup
        public const string REG_BACKUPACTIVE = "BackupActive";
        // Flag for QoS
        public const string REG_QOSFLAG = "QoS";

        /// <summary>
        /// Built from REG_HPMSS like the LEDs, Health, Drives and QoS paths, so all these subkeys
        /// sit under the same product key.
        /// </summary>
        public const string REG_HPMSS_TZO = REG_HPMSS + @"\TZO";
        public const string REG_HPMSS_TZO_CERTREQ = "CertReq";
        public const string REG_HPMSS_TZO_USE_CA = "UseCA";
        public const string REG_HTTP_PORT = "HTTPPort";
    }
}
