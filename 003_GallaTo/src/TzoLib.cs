using System;
using System.Globalization;
using System.IO;
using System.Net;
using HPConfiguration;

namespace HPTZOLib
{
    /// <summary>
    /// Client of the dynamic DNS provider. The subscription (key, domain, expiry, address) is kept
    /// in the ini [TZO] section, the certificate request flags under KeyNames.REG_HPMSS_TZO. The
    /// provider is asked over HTTP at the address in [TZO] DDNSURL:
    ///   DDNSURL/check?key=K&amp;domain=D  answers "OK yyyy-MM-dd" (the expiry) for a valid key;
    ///   DDNSURL/update?key=K&amp;domain=D answers "OK a.b.c.d" (the address it now holds).
    /// Any other answer is a refusal, and its text becomes ErrorMessage.
    /// </summary>
    public class TzoLib
    {
        private HpAppLog log = new HpAppLog("TzoLib");
        private IniFile ini;
        private string errorMessage = string.Empty;

        /// <summary>
        /// Loads the [TZO] section; logSettings writes what was loaded to the log.
        /// </summary>
        public void Initialize(bool logSettings)
        {
            ini = new IniFile();
            ini.WorkingSection = Sections.TZO;
            ini.Load();
            if (logSettings)
            {
                log.Debug("DDNS domain " + GetDomain() + ", provider " + ini.GetString(KeyNames.DDNSURL) + ", enabled " + Enabled);
            }
        }

        public bool Enabled
        {
            get { return ini.GetBoolean(KeyNames.TZO_ENABLED, false); }
        }

        public string ErrorMessage
        {
            get { return errorMessage; }
        }

        /// <summary>
        /// Whole days from today to the expiry the provider last confirmed; 0 when none is known.
        /// </summary>
        public int DaysLeft
        {
            get
            {
                long expires = ini.GetLong(KeyNames.TZO_EXPIRES, 0);
                if (expires == 0)
                    return 0;
                return (IniFile.GetDateTime(expires).Date - DateTime.Today).Days;
            }
        }

        public string GetDomain()
        {
            return ini.GetString(KeyNames.TZO_DOMAIN_NAME);
        }

        public string GetKey()
        {
            return ini.GetString(KeyNames.TZO_GLOBAL_TZO_KEY);
        }

        /// <summary>
        /// Asks the provider whether the key is valid: 1 and the expiry kept when it is, else 0.
        /// </summary>
        public int CheckKey()
        {
            string answer = Ask("check");
            DateTime expires;
            if (answer == null || !answer.StartsWith("OK ") ||
                !DateTime.TryParseExact(answer.Substring(3).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
            {
                if (answer != null)
                    errorMessage = answer;
                return 0;
            }
            ini.SetString(KeyNames.TZO_EXPIRES, IniFile.GetTimeStamp(expires).ToString());
            ini.SetBoolean(KeyNames.TZO_EXPIRED, DaysLeft <= 0);
            return 1;
        }

        /// <summary>
        /// Tells the provider this server is here; true when the address it holds changed (or
        /// force is set), and ErrorMessage then says so.
        /// </summary>
        public bool UpdateIPAddress(bool force)
        {
            string answer = Ask("update");
            if (answer == null || !answer.StartsWith("OK "))
            {
                if (answer != null)
                    errorMessage = answer;
                return false;
            }
            string ip = answer.Substring(3).Trim();
            if (!force && ip == ini.GetString(KeyNames.TZO_CURRENT_IP))
                return false;
            ini.SetString(KeyNames.TZO_CURRENT_IP, ip);
            ini.SetString(KeyNames.TZO_LAST_REFRESH, IniFile.GetTimeStamp(DateTime.Now).ToString());
            errorMessage = GetDomain() + " now points at " + ip;
            return true;
        }

        public void SaveConfiguration()
        {
            ini.Save();
        }

        /// <summary>
        /// A self-signed certificate is wanted when a request is flagged and no CA is to be used.
        /// </summary>
        public static bool NewSelfSignedCertRequested()
        {
            return RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, false)
                && !RegistryHelper.GetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_USE_CA, false);
        }

        public static void ClearCertRequest()
        {
            RegistryHelper.SetBoolValue(KeyNames.REG_HPMSS_TZO, KeyNames.REG_HPMSS_TZO_CERTREQ, false);
        }

        /// <summary>
        /// One request to the provider; the trimmed answer, or null (ErrorMessage set) when it
        /// cannot be asked or answers with an error status.
        /// </summary>
        private string Ask(string request)
        {
            string url = ini.GetString(KeyNames.DDNSURL);
            if (url.Length == 0)
            {
                errorMessage = "No DDNS provider address (" + KeyNames.DDNSURL + ") in [" + Sections.TZO + "]";
                return null;
            }
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(url.TrimEnd('/') + "/" + request + "?key=" + Uri.EscapeDataString(GetKey())
                        + "&domain=" + Uri.EscapeDataString(GetDomain())).Trim();
                }
            }
            catch (WebException ex)
            {
                errorMessage = ex.Message;
                if (ex.Response != null)
                {
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                        errorMessage = reader.ReadToEnd().Trim();
                }
                return null;
            }
        }
    }
}
