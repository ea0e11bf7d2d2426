using System;
using System.Security.Cryptography.X509Certificates;
using HPConfiguration;
using Mono.Security.Authenticode;

namespace MediaSmartUpdate
{
    /// <summary>
    /// Checks an update file's Authenticode signature before it is run.
    /// </summary>
    public static class Verify
    {
        /// <summary>The publisher whose signature an update file must carry.</summary>
        private const string Publisher = "MellaDor";

        /// <summary>
        /// True only when the file carries an Authenticode signature whose hash matches the file,
        /// whose certificate chains to a trusted root, and whose signer is the publisher.
        /// Unsigned, altered, untrusted or otherwise signed files give false.
        /// </summary>
        public static bool VerifyHPSignature(string file, HpAppLog log)
        {
            try
            {
                AuthenticodeDeformatter signature = new AuthenticodeDeformatter(file);
                if (signature.SigningCertificate == null || !signature.IsTrusted())
                {
                    log.Warn("Signature check failed for " + file + " (reason " + signature.Reason + ").");
                    return false;
                }
                X509Certificate2 signer = new X509Certificate2(signature.SigningCertificate.RawData);
                foreach (string part in signer.Subject.Split(','))
                {
                    string p = part.Trim();
                    if (p == "O=" + Publisher || p == "CN=" + Publisher)
                        return true;
                }
                log.Warn("Signature check failed for " + file + ": signed by " + signer.Subject + ".");
            }
            catch (Exception e)
            {
                log.Warn("Signature check failed for " + file + ".", e);
            }
            return false;
        }
    }
}
