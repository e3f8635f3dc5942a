/*
 * Stand-in for the TurboActivate licensing library (t41.dll), which can't be had here.
 * It exports only the TA_ functions that ObnoRo calls and refuses every licence: nothing is
 * ever activated, genuine, accepted or deactivated, and no feature value is given.
 * Loading product details and cleaning up succeed, so the updater runs with every paid
 * product unregistered.
 */
#ifdef _WIN32
#define TA_API __declspec(dllexport)
#else
#define TA_API
#endif

#define TA_OK 0
#define TA_FAIL 1

typedef unsigned short ta_char; /* UTF-16, as the DllImport declarations pass strings */

TA_API unsigned int TA_GetHandle(const ta_char *versionGUID) { (void)versionGUID; return 1; }

TA_API int TA_PDetsFromByteArray(const unsigned char *pArray, int nSize) { (void)pArray; (void)nSize; return TA_OK; }

TA_API int TA_Cleanup(void) { return TA_OK; }

TA_API int TA_IsActivated(unsigned int handle) { (void)handle; return TA_FAIL; }

TA_API int TA_IsGenuine(unsigned int handle) { (void)handle; return TA_FAIL; }

TA_API int TA_CheckAndSavePKey(unsigned int handle, const ta_char *productKey, unsigned int flags)
{
	(void)handle; (void)productKey; (void)flags;
	return TA_FAIL;
}

TA_API int TA_Activate(unsigned int handle, void *options) { (void)handle; (void)options; return TA_FAIL; }

TA_API int TA_Deactivate(unsigned int handle, unsigned char erasePkey) { (void)handle; (void)erasePkey; return TA_FAIL; }

TA_API int TA_GetFeatureValue(unsigned int handle, const ta_char *featureName, ta_char *lpValueStr, int cchValue)
{
	(void)handle; (void)featureName; (void)lpValueStr; (void)cchValue;
	return TA_FAIL;
}
