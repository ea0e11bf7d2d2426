/*
 * Looks up a certificate by subject text in a local-machine system certificate store through
 * crypt32 and takes its hash. It then writes that hash and the store name into the IIS metabase
 * for each path in dataPaths, going through MSAdminBaseClass. GetCertThumbPrint returns null when
 * nothing is found, and SetSSLCertificate then stops before touching the metabase. The metabase
 * writes are retried as a group.
 */
using System;

using HPConfiguration;


namespace GallaTo
{
    class HPMakeCert
    {
        private const uint PKCS_7_ASN_ENCODING = 0x00010000;
        private const uint X509_ASN_ENCODING = 0x00000001;
        private const uint CERT_FIND_SUBJECT_STR = (8 << 16 | 0x00000007);
        private const uint CERT_SYSTEM_STORE_LOCAL_MACHINE = (0x00020000);

        private const uint CERT_STORE_PROV_SYSTEM_A = 9;

        /// <summary>
        /// Metabase identifiers that SetSSLCertificate passes to SetMetabaseData. The hash goes
        /// under the first and the store name under the second.
        /// </summary>
        public const uint SslCertHashId = 5506;
        public const uint SslStoreNameId = 5511;
        private static uint MY_ENCODING_TYPE = (X509_ASN_ENCODING | PKCS_7_ASN_ENCODING);

        /// <summary>
        /// Each path here receives both metabase writes, on every attempt.
        /// </summary>
        private static string[] dataPaths = new string[] { "/W3SVC/1" };

        [System.Runtime.InteropServices.DllImport("CRYPT32.DLL", SetLastError = true)]
        public static extern IntPtr CertOpenStore(
            int storeProvider,
            int encodingType,
            IntPtr hcryptProv,
            int flags,
            string storeName);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertCloseStore(
            IntPtr hCertStore,
            uint dwFlags);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        public static extern IntPtr CertFindCertificateInStore(
                    IntPtr hCertStore,
                    uint dwCertEncodingType,
                    uint dwFindFlags,
                    uint dwFindType,
                    [System.Runtime.InteropServices.In, System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        string pszFindString,
                    IntPtr pPrevCertCntxt);

        [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertFreeCertificateContext(
            IntPtr hCertStore);

        /// <summary>
        /// Returns null when the store cannot be opened or no certificate matches. Otherwise it
        /// returns the hash bytes of the first match.
        /// </summary>
        public static byte[] GetCertThumbPrint(string certStore, string certName)
        {
            IntPtr hStore = IntPtr.Zero;
            IntPtr hFound = IntPtr.Zero;
            byte[] thumbprint = null;
            hStore = CertOpenStore(
                (int)CERT_STORE_PROV_SYSTEM_A,
                (int)MY_ENCODING_TYPE,
                IntPtr.Zero,
                (int)CERT_SYSTEM_STORE_LOCAL_MACHINE,
                certStore);

            System.Security.Cryptography.X509Certificates.X509Certificate cert = null;
            if (hStore != IntPtr.Zero)
            {
                // Passing IntPtr.Zero as the previous context starts the search at the beginning
                // of the store, so only the first match is used.
                hFound = CertFindCertificateInStore(
                    hStore,
                    MY_ENCODING_TYPE,
                    0,
                    CERT_FIND_SUBJECT_STR,
                    certName,
                    IntPtr.Zero);
                if (hFound != IntPtr.Zero)
                {
                    // The hash is read while the native context is still valid, because the
                    // context is freed just below.
                    cert = new System.Security.Cryptography.X509Certificates.X509Certificate(hFound);
                    thumbprint = cert.GetCertHash();
                }
            }

            // The found context is released before the store is closed. Both releases run whether
            // or not a certificate was found.
            if (hFound != IntPtr.Zero)
                CertFreeCertificateContext(hFound);

            if (hStore != IntPtr.Zero)
                CertCloseStore(
                    hStore,
                    0);

            return thumbprint;
        }

        /// <summary>
        /// Returns false if no thumbprint was found or all write attempts failed. Exceptions from
        /// constructing MSAdminBaseClass are not caught here.
        /// </summary>
        public static bool SetSSLCertificate(string certStore, string certName)
        {
            HpAppLog log = new HpAppLog("HPMakeCert");
            byte[] thumbprint = GetCertThumbPrint(certStore, certName);

            if (thumbprint == null)
            {
                log.Debug("Null certificate thumbprint store=" + certStore + " name=" + certName);
                return false;
            }

            MSAdminBaseClass MSA = new MSAdminBaseClass();
            int retries = 5;
            bool success = false;
            // retries starts at 5, so there are up to five attempts. Failures 1 to 4 log a warning
            // and sleep 500 ms. The fifth failure logs an error, and the loop ends with success
            // still false.
            while (retries > 0 && !success)
            {
                retries--;

                try
                {
                    foreach (string s in dataPaths)
                    {
                        log.Debug("Set metabase data for " + s);
                        // If the second write throws, the next attempt writes the hash again for
                        // every path before retrying the store name.
                        MSA.SetMetabaseData(HPMakeCert.SslCertHashId, s, thumbprint);
                        MSA.SetMetabaseData(HPMakeCert.SslStoreNameId, s, certStore);
                    }
                    success = true;
                    break;
                }
                catch (Exception e)
                {
                    if (retries > 0)
                    {
                        log.Warn(e.Message, e);
                        System.Threading.Thread.Sleep(500);
                    }
                    else
                    {
                        log.Error(e.Message, e);
                    }
                }
            }

            return success;
        }



    }
}
