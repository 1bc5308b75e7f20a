/*
 * Stand-in for the GPS Intermediate Driver of Windows Mobile (gpsapi.dll) and its receiver.
 * The build turns it into libgpsapi.so beside CaldaRa.exe, which Mono loads for "gpsapi.dll".
 * The fix comes from the text file named by the environment variable CALDARA_GPS_FILE: one line
 * "latitude longitude" in decimal degrees. No file, or an empty one, means no fix yet.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87

#define GPS_VALID_UTC_TIME 0x00000001
#define GPS_VALID_LATITUDE 0x00000002
#define GPS_VALID_LONGITUDE 0x00000004

#define SERVICE_STATE_ON 1
#define FRIENDLY_NAME "CaldaRa stand-in GPS receiver"

typedef struct {
	uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* GPS_POSITION up to the fields the program reads; dwSize tells how much the caller has. */
typedef struct {
	uint32_t dwVersion;
	uint32_t dwSize;
	uint32_t dwValidFields;
	uint32_t dwFlags;
	SYSTEMTIME stUTCTime;
	double dblLatitude;
	double dblLongitude;
} GPS_POSITION;

typedef struct {
	uint32_t dwVersion;
	uint32_t dwSize;
	uint32_t dwServiceState;
	uint32_t dwDeviceState;
	uint64_t ftLastDataReceived;
	uint16_t szGPSDriverPrefix[16];
	uint16_t szGPSMultiplexPrefix[16];
	uint16_t szGPSFriendlyName[64];
} GPS_DEVICE;

static int g_iDevice;

void *GPSOpenDevice(void *hNewLocationData, void *hDeviceStateChange, const void *szDeviceName, uint32_t dwFlags)
{
	return &g_iDevice;
}

uint32_t GPSCloseDevice(void *hGPSDevice)
{
	return hGPSDevice == &g_iDevice ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

uint32_t GPSGetPosition(void *hGPSDevice, GPS_POSITION *pGPSPosition, uint32_t dwMaximumAge, uint32_t dwFlags)
{
	if (hGPSDevice != &g_iDevice)
		return ERROR_INVALID_HANDLE;
	if (pGPSPosition == NULL || pGPSPosition->dwSize < sizeof(GPS_POSITION))
		return ERROR_INVALID_PARAMETER;

	pGPSPosition->dwValidFields = 0;

	const char *tFileName = getenv("CALDARA_GPS_FILE");
	FILE *tFile = tFileName != NULL ? fopen(tFileName, "r") : NULL;
	if (tFile == NULL)
		return ERROR_SUCCESS;

	double dLatitude, dLongitude;
	int iRead = fscanf(tFile, "%lf %lf", &dLatitude, &dLongitude);
	fclose(tFile);
	if (iRead != 2)
		return ERROR_SUCCESS;

	time_t tNow = time(NULL);
	struct tm tUtc;
	gmtime_r(&tNow, &tUtc);
	pGPSPosition->stUTCTime.wYear = tUtc.tm_year + 1900;
	pGPSPosition->stUTCTime.wMonth = tUtc.tm_mon + 1;
	pGPSPosition->stUTCTime.wDayOfWeek = tUtc.tm_wday;
	pGPSPosition->stUTCTime.wDay = tUtc.tm_mday;
	pGPSPosition->stUTCTime.wHour = tUtc.tm_hour;
	pGPSPosition->stUTCTime.wMinute = tUtc.tm_min;
	pGPSPosition->stUTCTime.wSecond = tUtc.tm_sec;
	pGPSPosition->stUTCTime.wMilliseconds = 0;
	pGPSPosition->dblLatitude = dLatitude;
	pGPSPosition->dblLongitude = dLongitude;
	pGPSPosition->dwValidFields = GPS_VALID_UTC_TIME | GPS_VALID_LATITUDE | GPS_VALID_LONGITUDE;
	return ERROR_SUCCESS;
}

uint32_t GPSGetDeviceState(GPS_DEVICE *pGPSDevice)
{
	if (pGPSDevice == NULL || pGPSDevice->dwSize < sizeof(GPS_DEVICE))
		return ERROR_INVALID_PARAMETER;

	memset(&pGPSDevice->dwServiceState, 0, sizeof(GPS_DEVICE) - 2 * sizeof(uint32_t));
	pGPSDevice->dwServiceState = SERVICE_STATE_ON;
	pGPSDevice->dwDeviceState = SERVICE_STATE_ON;
	for (size_t i = 0; i < sizeof(FRIENDLY_NAME) - 1; i++)
		pGPSDevice->szGPSFriendlyName[i] = FRIENDLY_NAME[i];
	return ERROR_SUCCESS;
}
