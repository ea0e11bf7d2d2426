using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System;
using System.Threading;
using System.Reflection;
using System.Globalization;
using System.Collections.Specialized;

using Microsoft.Win32;

namespace HPConfiguration
{
    /// <summary>
    /// Represents .INI files.
    /// </summary>
    public class IniFile :IDisposable
    {
        /// <summary>
        /// Folder paths get these appended by plain concatenation, so each keeps its leading
        /// backslash. For example, the ProgramFiles folder + product dir + ini name gives a full
        /// path.
        /// </summary>
        private const string defaultProductDir = @"\MellaDor\IXVEVO MediaSmart Server";
        private const string defaultIniFileName = @"\IXVEVO MediaSmart Server.ini";
        private const string defaultClientIniFileName = @"\IXVEVO MediaSmart Client.ini";

        /// <summary>
        /// Open a file, with retries if it fails
        /// </summary>
        /// <param name="aFileName">name of file</param>
        /// <param name="mode">mode to open the file</param>
        /// <param name="access">access level</param>
        /// <param name="share">share mode</param>
        /// <returns></returns>
        private static FileStream OpenFile(string aFileName, FileMode mode , FileAccess access, FileShare share) 
        {
            // attempt to open/create the file, try a few times if we have to
            FileStream fs = null;
            // Five attempts, i from 4 down to 0. UnauthorizedAccessException and any other
            // IOException, such as a sharing violation while another process writes the file, wait
            // 200 ms and retry, so the worst case is about one second. FileNotFoundException stops
            // at once. Any other exception propagates to the caller.
            for(int i=4; i >= 0; i--) {
                try {
                    fs = new FileStream(aFileName, mode, access, share);
                }
                catch (FileNotFoundException) {
                    break;
                }
                catch (UnauthorizedAccessException) { // might try again when file is in use
                    Thread.Sleep(200);
                }
                catch (IOException) { // sharing violation: the file is in use
                    Thread.Sleep(200);
                }
                if (fs != null) {
                    break;
                }
            }
            // Null means the file was not found, or access was still denied or the file still in
            // use after every attempt.
            return fs;
        }

        /// <summary>
        /// Determine character encoding of a file 
        /// </summary>
        /// <param name="aFileName">file to check</param>
        /// <returns></returns>
        public static System.Text.Encoding FileEncoding(string aFileName, HpAppLog log) 
        {
            // The system ANSI code page is the result when no byte-order mark is found or the file
            // cannot be read. Errors are logged, not thrown. Where the system code page is UTF-8
            // (Mono), it is taken without a mark, so a file without one is written back without.
            Encoding encoding = Encoding.Default.CodePage == 65001 ? new UTF8Encoding(false) : Encoding.Default;
            try {
                FileStream fs = OpenFile(aFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (fs != null && fs.CanSeek) {
                    byte[] byMark = new byte[4];
                    // The returned count is not checked. In a file shorter than four bytes the
                    // unread slots stay zero, so a two-byte file holding only a UTF-16 mark is
                    // still recognised.
                    fs.Read(byMark, 0, 4);
                    fs.Close();
                    // UTF/unicode markers are as per unicode standards
                    if (byMark[0] == 0xef && byMark[1] == 0xbb && byMark[2] == 0xbf) 	// utf-8
                        encoding = System.Text.Encoding.UTF8;
                    else if (byMark[0] == 0xff && byMark[1] == 0xfe)	// ucs-2le
                        encoding = System.Text.Encoding.Unicode;
                    else if (byMark[0] == 0xfe && byMark[1] == 0xff)	// utf-16be
                        encoding = System.Text.Encoding.BigEndianUnicode;
                    else if (byMark[0] == 0 && byMark[1] == 0 &&
                      byMark[2] == 0xfe && byMark[3] == 0xff)			// ucs-4
                        encoding = System.Text.Encoding.UTF32;
                }
                // This covers the path where CanSeek was false. Closing again after the close
                // above has no effect.
                if (fs != null) {
                    fs.Close();
                    fs.Dispose();
                }
            }
            catch (Exception ex) {
                // log may be null here, unlike in the instance methods.
                if (log != null) {
                    log.Error(ex.Message, ex);
                }
            }
            if (log != null) {
                log.Debug(aFileName + " encoding detected as " + encoding.ToString());
            }
            return encoding;
        }

        /// <summary>
        /// Return section from ini file
        /// </summary>
        /// <param name="section">Name of section to return</param>
        /// <param name="fileName">Full path to ini file</param>
        /// <returns>Section as Hashtable</returns>
        private Hashtable GetPrivateProfileSection(string section, string fileName) 
        {
            // Never returns null. A missing file, a missing section or a read error all give an
            // empty table, and the error is logged.
            Hashtable pairs = new Hashtable();
            try {
                // detect text file encoding
                Encoding encoding = FileEncoding(fileName, log);
                // read ini file
                FileStream fs = OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader sr = new StreamReader(fs, encoding);
                string line;
                bool sectionFound = false;
                // A header must start the line, with no leading spaces, and match "[name]" exactly
                // and case-sensitively. "[Servers]" does not match "Server". If a section header
                // appears more than once, the keys of every copy are merged.
                while ((line = sr.ReadLine()) != null) {
                    // process each line in ini file
                    if (line.IndexOf("[") == 0) {
                        // found a section
                        if (line.IndexOf("[" + section + "]") == 0) {
                            // found our desired section
                            sectionFound = true;
                        }
                        else { // found different section
                            sectionFound = false;
                        }
                    }
                    // look for key/val pair if we're in desired section
                    if (sectionFound) {
                        // pos > 0 skips lines without "=" and lines with an empty key. Key and
                        // value are not trimmed, so "a = b" gives key "a " and value " b".
                        int pos = line.IndexOf("=");
                        if (pos > 0) {
                            string key = line.Substring(0, pos);
                            string val = line.Substring(pos + 1);
                            // Duplicate keys: the last occurrence wins.
                            if (pairs.ContainsKey(key)) {
                                pairs.Remove(key);
                            }
                            pairs.Add(key, val);
                        }
                    }
                }
                sr.Close();
            }
            catch (Exception ex) {
                log.Error(ex.Message, ex);
            }
            return pairs;
        }

        /// <summary>
        /// get specified key value pair from ini file
        /// </summary>
        /// <param name="section">section to look for key in</param>
        /// <param name="key">key to search for</param>
        /// <param name="defaultVal">in absense of value, return this</param>
        /// <param name="fileName">file to look in</param>
        /// <returns>key value from ini file or the default value if not found</returns>
        private string GetPrivateProfileString(string section, string key, string defaultVal, string fileName) {
            // The default applies only when the key is absent. A key with an empty value returns
            // "".
            Hashtable sectionData = GetPrivateProfileSection(section, fileName);
            string  val = defaultVal;
            if (sectionData != null && sectionData.ContainsKey(key)) {
                val = (string)sectionData[key];
            }
            return val;
        }

        /// <summary>
        /// Only string, int and bool are rendered. Any other type, and null, becomes an empty
        /// string. bool becomes "True" or "False", which GetBoolean reads back as true or false.
        /// </summary>
        private string ValueString(object val) {
            string stringVal = string.Empty;
            if (val != null) {
                if (val.GetType() == typeof(string)) {
                    stringVal = (string)val;
                }
                else if (val.GetType() == typeof(int)){
                    stringVal = ((int)val).ToString();
                }
                else if (val.GetType() == typeof(bool)) {
                    stringVal = ((bool)val).ToString();
                }
            }
            return stringVal;
        }

        /// <summary>
        /// Writes a section to the ini file.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <param name="value">The values to write to the ini section.</param>
        private void WriteWorkingSection(Hashtable data, string section, string fileName) {
            // Rewrites the whole file. Lines outside the first copy of the section are kept as
            // they are. Keys found there get new values, missing keys are inserted right after its
            // header, and an absent section is appended. If the file cannot be opened, the
            // StreamReader throws, the error is logged and nothing is written. This never creates
            // the file: a missing file only logs, while any other failure is thrown on to the
            // caller.
            try {
                // detect text file encoding
                Encoding encoding = FileEncoding(fileName, log);
                // read ini file
                FileStream fs = OpenFile(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                StreamReader sr = new StreamReader(fs, encoding);
                string line;
                StringCollection writtenKeys = new StringCollection();
                bool sectionFound = false;
                bool sectionExists = false;
                List<string> newFile = new List<string>();
                int newKeyIdx = 0;
                while ((line = sr.ReadLine()) != null) {
                    // process each line in ini file
                    if (line.IndexOf("[") == 0) {
                        // found a section
                        if (line.IndexOf("[" + section + "]") == 0) {
                            // found our desired section
                            if (!sectionExists) {
                                sectionFound = true;
                                sectionExists = true;
                            }
                            // save new keys here if not already added to formerly-incorrect section
                            newKeyIdx = newFile.Count + 1;
                        }
                        else if (sectionFound) {
                            // found different section
                            // add unwritten keys to new in-memory file
                            AddUnwrittenKeys(data, writtenKeys, newFile, newKeyIdx);
                            // Set only once by the first matching header. A later copy of the
                            // section only moves newKeyIdx and gets no values.
                            sectionFound = false;
                        }
                    }
                    // look for key/val pair if we're in desired section
                    if (sectionFound) {
                        int pos = line.IndexOf("=");
                        if (pos > 0) {
                            string key = line.Substring(0, pos);
                            // Matching is exact and case-sensitive. A file key that differs in
                            // case or has spaces before "=" is left alone, and a second line is
                            // inserted for it.
                            if (data.ContainsKey(key)) {
                                writtenKeys.Add(key);
                                // Every line of the key in the section is rewritten. Any text
                                // after the old value is lost.
                                line = string.Format("{0}={1}", key, ValueString(data[key]));
                            }
                        }
                    }
                    newFile.Add(line);
                }
                if (sectionFound) {
                    // add unwritten keys to new in-memory file
                    AddUnwrittenKeys(data, writtenKeys, newFile, newKeyIdx);
                    sectionFound = false;
                }
                if (!sectionExists) {
                    // write section info to the end of file
                    newFile.Add(string.Format("[{0}]", section));
                    foreach (string key in data.Keys) {
                        newFile.Add(string.Format("{0}={1}", key, ValueString(data[key])));
                    }
                }
                // The reader must be closed before the reopen below. Its FileShare.Read does not
                // allow a second handle to open the file for writing.
                sr.Close();
                sr.Dispose();

                // write ini file
                fs = OpenFile(fileName, FileMode.Open, FileAccess.Write, FileShare.Read);
                // FileMode.Open does not truncate. Without this, shorter new content would leave
                // the old file's tail behind.
                fs.SetLength(0);
                // StreamWriter writes the encoding's preamble at position 0. This keeps a UTF-8 or
                // UTF-16 mark that FileEncoding detected. The ANSI default adds none.
                StreamWriter sw = new StreamWriter(fs, encoding);
                foreach (string newLine in newFile) {
                    sw.WriteLine(newLine);
                }
                sw.Flush();
                sw.Close();
                sw.Dispose();
            }
            catch (Exception ex) {
                log.Error(ex.Message, ex);
                if (File.Exists(fileName)) {
                    throw;
                }
            }
        }

        /// <summary>
        /// Every missing key goes to the same index, one after another. They end up right after the
        /// header in the reverse of the Hashtable's unspecified enumeration order. writtenKeys is
        /// cleared so a later call starts fresh.
        /// </summary>
        private void AddUnwrittenKeys(Hashtable data, StringCollection writtenKeys, List<string> newFile, int newKeyIdx)
        {
            foreach (string key in data.Keys) {
                if (!writtenKeys.Contains(key)) {
                    newFile.Insert(newKeyIdx, string.Format("{0}={1}",key, ValueString(data[key])));
                }
            }
            writtenKeys.Clear();
        }

        /// <summary>
        /// Writes a value to the ini file.
        /// </summary>
        /// <param name="section">Section name.</param>
        /// <param name="key">The key to write the value to.</param>
        /// <param name="value">The value to write to the ini key.</param>
        private void WritePrivateProfileString(string section, string key, string value, string fileName) {
            // Even a single value goes through the full-file rewrite.
            Hashtable data = new Hashtable(1);
            data.Add(key, value);
            WriteWorkingSection(data, section, fileName);
        }

        public string GetDefaultConfigFile() {
            return GetDefaultConfigFile(defaultIniFileName);
        }

        public string GetDefaultClientConfigFile() {
            return GetDefaultConfigFile(defaultClientIniFileName);
        }

        /// <summary>
        /// Search order. On the server only: HP_CONF_FILE as a full path, otherwise HP_DATA_DIR
        /// plus the file name. Neither is checked for existence. Then, on the client only, the
        /// local application data copy. Then the product folder under ProgramFiles if the file
        /// exists there. Last, "C:" plus the file name, which gives a path at the root of C:
        /// whether or not it exists.
        /// </summary>
        private string GetDefaultConfigFile(string filename) {
            string ini = null;
            if (!bRunningInClient) {
                // look for hp config file environment variable
                try {
                    ini = System.Environment.GetEnvironmentVariable("HP_CONF_FILE");
                    if (ini == null || ini == string.Empty) {
                        // Thrown only to fall through to the HP_DATA_DIR lookup in the catch.
                        throw new Exception();
                    }
                }
                catch {
                    // look in hp data directory
                    ini = System.Environment.GetEnvironmentVariable(KeyNames.ENV_HP_DATA_DIR);
                    if (string.IsNullOrEmpty(ini) == false) {
                        // The file name supplies the separator, for example "D:\data" +
                        // "\name.ini".
                        ini += filename;
                    }
                }
            }

            // use hard coded default
            if (ini == null || ini == string.Empty) {
                if (bRunningInClient) {
                    // client path
                    ini = initClientIni(filename);
                }
                String progFilesDir = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                if (ini == null || ini == string.Empty) {
                    if (File.Exists(progFilesDir + defaultProductDir + filename)) {
                        ini = progFilesDir + defaultProductDir + filename;
                    }
                }
                if (ini == null || ini == string.Empty) {
                    ini = "C:" + filename;
                }
            }
            return ini;
        }

        /// <summary>
        /// Creates the product folder under local application data. An existing copy there is used
        /// as is and is never refreshed. Otherwise the ini beside the assembly is copied once.
        /// Returns null if neither exists, and the caller then tries ProgramFiles.
        /// </summary>
        private string initClientIni(string filename) {
            string ini = null;

            // create client ini folder in local application data
            string mediaDevDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!Directory.Exists(mediaDevDataDir + defaultProductDir)) {
                Directory.CreateDirectory(mediaDevDataDir + defaultProductDir);
            }
            if (File.Exists(mediaDevDataDir + defaultProductDir + filename)) {
                ini = mediaDevDataDir + defaultProductDir + filename;
            }
            else {
                // copy ini from assembly folder
                string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
                string path = Path.GetDirectoryName(codeBase);
                string devDir = path.Substring(6);
                string iniSource = devDir + filename;
                string iniTarget = mediaDevDataDir + defaultProductDir + filename;

                if (File.Exists(iniSource)) {
                    File.Copy(iniSource, iniTarget);
                    ini = iniTarget;
                }
            }
            return ini;
        }

        /// <summary>
        /// configData holds the working section in memory. The Get and Set methods touch only this
        /// table. Load replaces it from the file and Save writes it back.
        /// </summary>
        string workingSection = string.Empty;
        Hashtable configData = new Hashtable();

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class.
        /// product-level ini, uses client/server mode based on the registry HPMSS version
        /// Uses default connection file.
        /// </summary>
        public IniFile() {
            // Server mode with no section, so nothing is loaded. Load and Save throw until
            // WorkingSection is set.
            log = new HpAppLog();
            ConfigFileName = GetDefaultConfigFile();
        }

        /// <summary>
        /// product-level ini, uses client/server mode based on the registry HPMSS version
        /// This one allows a client to be informed when a config value changes, see the doc
        /// on IConfigChangeListener.
        /// </summary>
        /// <param name="listener">anybody who implements the IConfigChangeListener</param>
        public IniFile(IConfigChangeListener listener) {
            log = new HpAppLog();
            ConfigFileName = GetDefaultConfigFile();
            myListener = listener;
            ConfigChangeSource.AddConfigChangeListener(listener);
            // The ConfigFileName setter only replaces a watcher that already exists, so the first
            // one has to be created here.
            myWatcher = new IniFileWatcher(ConfigFileName);
        }

        HpAppLog log;
        IConfigChangeListener myListener = null;
        IniFileWatcher myWatcher = null;
        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class
        /// to connection with the specified section and Connection File.
        /// </summary>
        /// <param name="client">client mode</param>
        /// <param name="section">The section.</param>
        public IniFile(string section, bool client)  {
            log = new HpAppLog();
            // Must be set before the file is chosen, because the lookup depends on client mode.
            bRunningInClient = client;
            // A null section throws here.
            workingSection = section.ToString();

            if (client && !section.Equals("MCPSOffloader")) {
                ConfigFileName = GetDefaultClientConfigFile();
            } else {
                ConfigFileName = GetDefaultConfigFile();
            }

            if (section.Equals("MCPSOffloader")) {
                // MCPS offloader reads the client ini beside the assembly
                string codeBase = Assembly.GetExecutingAssembly().GetName().CodeBase;
                string path = Path.GetDirectoryName(codeBase);
                string devDir = path.Substring(6);
                // Replaces the file picked above with the client ini beside the assembly, using
                // the same URI trimming as initClientIni.
                ConfigFileName = devDir + defaultClientIniFileName;
                if (!File.Exists(ConfigFileName)) {
                    // Construction fails if that file is absent.
                    throw new Exception();
                }
            }
            else if (section.Equals("Login")) {
                // Runs before Load, so the loaded section already holds the registry server name.
                UpdateServerName();
            }

            // section is optional now, this fixes a startup problem on HPSS for the assistant...
            if (!String.IsNullOrEmpty(workingSection)) {
                Load();
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IniFile"/> class
        /// to connection with the specified section and Connection File.
        /// This one allows a client to be informed when a config value changes, see the doc
        /// on IConfigChangeListener.
        /// </summary>
        /// <param name="listener">anybody who implements the IConfigChangeListener</param>
        /// <param name="client">client mode</param>
        /// <param name="section">section name</param>
        public IniFile(string section, bool client, IConfigChangeListener listener)
            : this(section, client)
        {
            // The base constructor has already loaded the data. The watcher is built for the final
            // file name.
            myListener = listener;
            ConfigChangeSource.AddConfigChangeListener(listener);
            myWatcher = new IniFileWatcher(ConfigFileName);
        }

        /// <summary>
        /// <value>Indicates the configuration file.</value>
        /// 
        /// </summary>
        private string configFileName = null;
        public string ConfigFileName {
            get {
                return configFileName;
            }
            set {
                // The watcher is swapped only if one exists. The name is stored either way, and
                // configData is not reloaded.
                if (value != configFileName) {
                    // if the config file is changed, we need to new up a watcher.
                    if (myWatcher != null) {
                        // there was an existing watcher, get rid of it
                        myWatcher.Dispose();
                        // new one;
                        myWatcher = new IniFileWatcher(value);
                    }
                }
                configFileName = value;
            }
        }

        DateTime lastUpdateTime = DateTime.MinValue;

        /// <summary>
        /// Gets the last configuration file update time.
        /// </summary>
        /// <value>The last update time.</value>
        public DateTime LastUpdateTime {
            get {
                try {
                    // If access is denied, the value from the previous read is returned, which is
                    // MinValue at first.
                    lastUpdateTime = File.GetLastWriteTime(ConfigFileName);
                }
                catch (UnauthorizedAccessException) {
                }
                return lastUpdateTime;
            }
        }

        /// <summary>
        /// <value>Indicates the working section.</value>
        /// </summary>
        public string WorkingSection {
            get { return workingSection; }
            set { workingSection = value; ; }
        }

        /// <summary>
        /// Determines whether this instance state is ready.
        /// </summary>
        private void CheckInitialization() {
            // Only empty strings are rejected here.
            if (configFileName == string.Empty) {
                throw new Exception("Internal error: missing file name");
            }
            if (workingSection == string.Empty) {
                throw new Exception("Internal error: missing section name");
            }
        }

        private string GetProductGUID() {
            string guid = RegistryHelper.GetStringValue(KeyNames.REG_INSTALLGUID, null);
            if (string.IsNullOrEmpty(guid)) {
                // Without a registry value, one of two fixed values is used, chosen by client
                // mode.
                if (bRunningInClient) {
                    guid = "{084AF11D-CF20-4fd3-AE25-BC655B467BEA}";
                }
                else {
                    guid = "{06BA2616-459A-4542-B3C2-8A53AB8C00CA}";
                }
            }
            return guid;
        }

        public void UpdateServerName() {
            string serverName = RegistryHelper.GetStringValue(KeyNames.REG_WHSTRANSPORT + @"\Server", "Name", String.Empty);
            // Writes only a non-empty name, so a missing registry value leaves the file untouched.
            if (serverName != null && serverName != String.Empty) {
                try {
                    mutex.WaitOne();
                    WritePrivateProfileString("Login", "ServerName", serverName, configFileName);
                }
                catch (Exception) {
                    // Logged by WriteWorkingSection. The Login constructor still loads a file it
                    // cannot write.
                }
                finally {
                    mutex.ReleaseMutex();
                }
            }
        }

        public void UpdateTorralioLanguage()
        {
            try {
                // The name has no Global\ prefix, so the mutex is shared by processes in the same
                // session only.
                mutex.WaitOne();
                string section = Sections.TORRALIO;
                try {
                    WritePrivateProfileString(section, "Language",
                            CultureInfo.InstalledUICulture.TwoLetterISOLanguageName,
                            configFileName);
                }
                catch (Exception ex) {
                    string msg = "Error updating [" + section + "] ProductVersion in " + configFileName + " - " + ex.Message;
                    log.Error(msg);
                }
            }
            finally {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// The registry "Version" under the product key, or the assembly version if it is absent,
        /// is written as both ProductVersion and SoftwareVersion. Client mode uses the ProductInfo
        /// section and the server uses Server, matching GetProductVersion.
        /// </summary>
        public void UpdateVersion() {
            try {
                mutex.WaitOne();
                string section = "Server";
                if (this.bRunningInClient) {
                    section = "ProductInfo";
                }
                string version = string.Empty;
                try {
                    version = RegistryHelper.GetStringValue(KeyNames.REG_HPMSS, "Version", GetAssemblySoftwareVersion());
                    WritePrivateProfileString(section, "ProductVersion", version, configFileName);
                }
                catch (Exception ex) {
                    string msg = "Error updating [" + section + "] ProductVersion in " + configFileName + " - " + ex.Message;
                    log.Error(msg);
                }
                try {
                    WritePrivateProfileString(section, "SoftwareVersion",
                            version,
                            configFileName);
                }
                catch (Exception ex) {
                    string msg = "Error updating [" + section + "] SoftwareVersion in " + configFileName + " - " + ex.Message;
                    log.Error(msg);
                }

                // for client, update webshare section with server's domain name
                if (this.bRunningInClient) {
                    try {
                        // If the key is missing, OpenSubKey returns null. The
                        // NullReferenceException on the next line is caught and logged like any
                        // other failure.
                        RegistryKey tkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(KeyNames.REG_TRANSPORTSVR);
                        object name = tkey.GetValue("Name");
                        tkey.Close();
                        if (name == null || name.ToString() == string.Empty) {
                            throw new Exception("server name is missing");
                        }
                        // this should overwrite key w/o introducing duplicates
                        WritePrivateProfileString("Webshare", "LocalDomainUrl",
                            name.ToString(),
                            configFileName);
                    }
                    catch (Exception ex) {
                        string msg = @"Error updating [Webshare] LocalDomainUrl in " + configFileName
                            + @" from Registry key SOFTWARE\Microsoft\Windows Home Server\Transport\Server - " + ex.Message;
                        log.Error(msg);
                    }
                }
            }
            finally {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// A header is a line starting with "[" that contains "]". The name drops only the first
        /// and last characters, so "[A] ;x" gives "A] ;". Repeated headers are listed again. The
        /// file is read directly, without the retry in OpenFile or the mutex.
        /// </summary>
        public string[] AllSections {
            get {
                List<string> list = new List<string>();
                try {
                    // detect text file encoding
                    Encoding encoding = FileEncoding(configFileName, log);
                    // read ini file
                    StreamReader sr = new StreamReader(configFileName, encoding);
                    string line;
                    while ((line = sr.ReadLine()) != null) {
                        // process each line in ini file
                        if (line.IndexOf("[") == 0 && line.IndexOf("]") > 0) {
                            string section = line.Substring(1, line.Length - 2);
                            list.Add(section);
                        }
                    }
                    sr.Close();
                    sr.Dispose();
                }
                catch (Exception ex) {
                    log.Error(ex.Message, ex);
                }
                return list.ToArray();
            }
        }

        public Hashtable GetAllEntries(string section) {
            if (String.IsNullOrEmpty(section)) {
                // Null or empty falls back to the working section. The result is a fresh table, so
                // changes to it are not saved.
                section = workingSection;
            }
            return GetPrivateProfileSection(section, configFileName);
        }

        /// <summary>
        /// Lookup order: the ini file, then DisplayVersion under the uninstall key for the product
        /// GUID, then "0.0.0".
        /// </summary>
        public string GetProductVersion() 
        {
            string version = "";
            try {
                string section = "Server";
                if (this.bRunningInClient) {
                    section= "ProductInfo";
                }
                version = GetPrivateProfileString(section, "ProductVersion", "", configFileName);
            }
            catch { }
            if (String.IsNullOrEmpty(version)) {
                version = RegistryHelper.GetStringValue(KeyNames.REG_UNINSTALL + @"\" + GetProductGUID(), "DisplayVersion", "");
            }
            if (!String.IsNullOrEmpty(version)) {
                return version;
            }
            return "0.0.0";
        }

        public string GetAssemblySoftwareVersion() {
            try {
                Assembly a = this.GetType().Assembly;
                return a.GetName(false).Version.ToString();
            }
            catch {
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Load the configuration.
        /// </summary>
        public void Load() {
            mutex.WaitOne();
            try {
                // Cleared before the check, so a failed check leaves empty data. Unsaved Set
                // values are always discarded.
                configData.Clear();
                CheckInitialization();
                configData = GetPrivateProfileSection(workingSection, configFileName);
            }
            finally {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Save the connection.
        /// </summary>
        public void Save() {
            // Checked first outside the lock, so an instance that is not ready throws without
            // waiting on other processes.
            CheckInitialization();
            mutex.WaitOne();
            try {
                CheckInitialization();
                // Write each of the values in the Hashtable object to the working section.
                WriteWorkingSection(configData, workingSection, configFileName);
            }
            finally {
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Lock file while reading/writing to establish thread-safety.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(false, "HPConfiguration");

        /// <summary>
        /// Tells every listener registered through ConfigChangeSource that the configuration
        /// changed, the same call an IniFileWatcher makes when the file changes on disk.
        /// </summary>
        public void FireConfigChangeEvents() {
            ConfigChangeSource.FireConfigChangeEvent(new ConfigChangeEvent());
        }

        /// <summary>
        /// Set a value to a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="val">The value.</param>
        public void SetString(string key, string val) {
            // Values stay in memory until Save. Typed values are kept as they are and rendered on
            // save, so true becomes "True".
            configData[key] = val;
        }

        /// <summary>
        /// Set an boolean value to a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="val">The value.</param>
        public void SetBoolean(string key, bool val) {
            configData[key] = val;
        }

        /// <summary>
        /// Set an integer value to a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="val">The value.</param>
        public void SetInt(string key, int val) {
            configData[key] = val;
        }

        /// <summary>
        /// Gets the value of a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <returns></returns>
        public string GetString(string key) {
            return GetString(key, "");
        }

        /// <summary>
        /// Gets the value of a configuration key. Specifies a default value in case the default value does not exist.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <returns></returns>
        public string GetString(string key, string defaultVal) {
            try {
                // A value stored as int or bool, by SetInt or by an earlier GetInt or GetBoolean,
                // fails this cast, and the default is returned.
                string str = (string)configData[key];
                if (str == null) {
                    return defaultVal;
                }
                return str;
            }
            catch (Exception) {
                // nothing to do
            }
            return defaultVal;
        }

        /// <summary>
        /// Gets the boolean value of a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <returns></returns>
        public bool GetBoolean(string key) {
            return GetBoolean(key,false);
        }

        /// <summary>
        /// Gets the boolean value of a configuration key. Specifies a default value in case the default value does not exist.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <returns></returns>
        public bool GetBoolean(string key, bool defaultVal) {
            try {
                bool val;
                object tval = configData[key];
                if (tval == null) {
                    return defaultVal;
                }
                if (tval.GetType() == typeof(string)) {
                    // Only true, yes or 1, in any case, mean true. Any other text, including
                    // empty, is false, not the default. The bool is cached back, so Save then
                    // writes "True" or "False"; "yes" becomes "True".
                    if (((string)tval).Equals("true", StringComparison.InvariantCultureIgnoreCase)
                        || ((string)tval).Equals("yes", StringComparison.InvariantCultureIgnoreCase)
                        || ((string)tval).Equals("1", StringComparison.InvariantCultureIgnoreCase)) {
                        val = true;
                    }
                    else {
                        val = false;
                    }
                    configData[key]=val;
                }
                else {
                    val = (bool)tval;
                }
                return val;
            }
            catch (Exception) {
                // nothing to do
            }
            return defaultVal;
        }

        /// <summary>
        /// Gets the interger value of a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <returns></returns>
        public int GetInt(string key) {
            return GetInt(key, 0);
        }

        /// <summary>
        /// Gets the interger value of a configuration key. Specifies a default value in case the default value does not exist.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <returns></returns>
        public int GetInt(string key, int defaultVal) {
            try {
                int val;
                object tval = configData[key];
                if (tval == null) {
                    return defaultVal;
                }
                if (tval.GetType() == typeof(string)) {
                    // Empty text, a non-number or an overflow such as "3000000000" throws, the
                    // default is returned, and the text stays uncached.
                    val = int.Parse((string)tval);
                    configData[key] = val;
                }
                else {
                    val = (int)tval;
                }
                return val;
            }
            catch (Exception) {
                // nothing to do
            }
            return defaultVal;
        }

        /// <summary>
        /// Gets the interger value of a configuration key.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <returns></returns>
        public long GetLong(string key) {
            return GetLong(key, 0);
        }

        /// <summary>
        /// Gets the interger value of a configuration key. Specifies a default value in case the default value does not exist.
        /// </summary>
        /// <param name="key">The configuration key.</param>
        /// <param name="defaultVal">The default value.</param>
        /// <returns></returns>
        public long GetLong(string key, long defaultVal) {
            try {
                long val;
                object tval = configData[key];
                if (tval == null) {
                    return defaultVal;
                }
                if (tval.GetType() == typeof(string)) {
                    val = long.Parse((string)tval);
                    configData[key] = val;
                }
                else {
                    // A boxed int cannot be unboxed as long. A value already converted by GetInt
                    // or SetInt returns the default here.
                    val = (long)tval;
                }
                return val;
            }
            catch (Exception) {
                // nothing to do
            }
            return defaultVal;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch. The epoch has Kind Unspecified, which ToLocalTime
        /// treats as UTC. 86400000 gives one day after the epoch, shown in local time.
        /// </summary>
        public static System.DateTime GetDateTime(long timestamp) {
            // the unix epoch
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            return epoch.AddMilliseconds(timestamp).ToLocalTime();
        }

        public static long GetTimeStamp(System.DateTime datetime) {
            // the unix epoch
            System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, 0);
            // Unspecified input is treated as local time. The cast drops fractions of a
            // millisecond, so the round trip through GetDateTime is exact only to whole
            // milliseconds.
            long timestamp =(long)(datetime.ToUniversalTime() - epoch).TotalMilliseconds;
            return timestamp;
        }

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this); // don't need finalizer to be called
        }

        private bool disposed = false;

        /// <summary>
        /// The finalizer passes false and touches nothing but the flag. The listener and the
        /// watcher are released only through Dispose.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!this.disposed) {    // the idea here is to ensure dipose/finalize called only once
                if (disposing) {
                    if (myListener != null) {
                        // this will stop us getting events that we don't need anymore, nobody will be listening
                        ConfigChangeSource.RemoveConfigChangeListener(myListener);
                        myListener = null;
                    }
                    if (myWatcher != null) {
                        // this will kill any background thread busy watching this file
                        myWatcher.Dispose();
                        myWatcher = null;
                    }
                }
            }
            this.disposed = true;
        }

        #endregion IDisposable Members

        ~IniFile() {
            Dispose(false);
        }


        /// <summary>
        /// Set only by the section constructors. It selects the client file, the ProductInfo
        /// section and the client fallback GUID.
        /// </summary>
        private bool bRunningInClient = false;
    }

}
