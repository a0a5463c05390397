/* Stand-in for the native secure-daemon library (libtibrvsd) that src/SDContext.cs binds to.
 * It is not that library: it was written for this project from that caller
 * (../shared/native-stand-in.md, section 8). The secure daemon is a server the stand-in does
 * not run; these calls check and store credentials in libtibrv.so (rv_sd_store), where a net
 * transport whose daemon starts with "ssl:" needs a stored user credential. */
#include "tibrv.h"

#include <string.h>

static int has(const char *text, const char *block)
{
	return text && strstr(text, block) != NULL;
}

tibrv_status tibrvSecureDaemon_SetDaemonCert(const char *daemonName, const char *cert)
{
	if (cert && !has(cert, "-----BEGIN CERTIFICATE-----"))
		return TIBRV_INVALID_ARG;
	rv_sd_store(0, daemonName);
	return TIBRV_OK;
}

tibrv_status tibrvSecureDaemon_SetUserCertWithKey(const char *certWithKey, const char *password)
{
	(void)password;
	if (!has(certWithKey, "-----BEGIN CERTIFICATE-----") || !has(certWithKey, "PRIVATE KEY-----"))
		return TIBRV_INVALID_ARG;
	rv_sd_store(1, "certificate");
	return TIBRV_OK;
}

tibrv_status tibrvSecureDaemon_SetUserCertWithKeyBin(const void *certWithKey, uint32_t size,
	const char *password)
{
	(void)password;
	if (!certWithKey || size == 0)
		return TIBRV_INVALID_ARG;
	rv_sd_store(1, "certificate");
	return TIBRV_OK;
}

tibrv_status tibrvSecureDaemon_SetUserNameWithPassword(const char *user, const char *password)
{
	(void)password;
	if (!user || !*user)
		return TIBRV_INVALID_ARG;
	rv_sd_store(1, user);
	return TIBRV_OK;
}
