/* Stand-in for the dynamic-DNS provider's native client library, which HPNetMon loads as
 * HP_Library_Code_DLL.dll (GallaTo.exe.config maps it to this file) to ask the provider for an SSL
 * certificate. The provider is a licence server: every certificate request is refused, with the
 * reason in the return buffer, and no certificate is ever handed out, whatever the key. */
#include <string.h>

/* 1 would mean the request was accepted; the stand-in answers 0 and says why in returnBuffer. */
int TzoRequestSSLCert(const char *tzoKey, const char *domainName, const char *addr, const char *city,
                      const char *state, const char *country, const char *postal, const char *csr,
                      char *returnBuffer)
{
    if (returnBuffer)
        strcpy(returnBuffer, "REFUSED: the provider accepts no certificate request.");
    return 0;
}

/* 1 would hand out the certificate and 0 means it is not ready yet; the stand-in answers -1. */
int TzoGetSSLCert(const char *tzoKey, char *returnBuffer)
{
    if (returnBuffer)
        strcpy(returnBuffer, "REFUSED: no certificate was issued.");
    return -1;
}
