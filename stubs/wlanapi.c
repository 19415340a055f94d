/* Stand-in for wlanapi.dll, the Windows hosted network of a Wi-Fi adapter. It keeps the
   settings, key and state in memory, calls the registered callback with 4096 (state change)
   and 4097 (a station authenticated, one per station line of the stand-in adapter file named
   by WIFI_ADAPTER) and answers with the result codes and reasons Windows gives. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BAD_CONFIGURATION 1610
#define ERROR_INVALID_STATE 5023
#define REASON_SUCCESS 0
#define REASON_BAD_PARAMETERS 2
#define REASON_INTERFACE_UNAVAILABLE 12
#define REASON_PEER_ARRIVED 20
#define STATE_UNAVAILABLE 0
#define STATE_IDLE 1
#define STATE_ACTIVE 2
#define MAX_STATIONS 64

typedef struct { unsigned int source, code; unsigned char guid[16]; unsigned int size; void *data; } NOTIFICATION_DATA;
typedef void (*NOTIFICATION_CALLBACK)(NOTIFICATION_DATA *data, void *context);
typedef struct { unsigned int length; char ssid[32]; unsigned int maxPeers; } CONNECTION_SETTINGS;
typedef struct { unsigned char mac[6]; int authState; } PEER_STATE;
typedef struct { PEER_STATE oldState, newState; int reason; } PEER_STATE_CHANGE;
typedef struct { int oldState, newState, reason; } STATE_CHANGE;
typedef struct { int state; unsigned char guid[16]; unsigned char bssid[6]; int phyType; unsigned int frequency, peers; PEER_STATE peerList[1]; } STATUS;

static NOTIFICATION_CALLBACK callback;
static void *callbackContext;
static int notificationSource, enabled = 1, active;
static CONNECTION_SETTINGS settings;
static char key[64];
static int keyIsPassPhrase, keyPersistent;

/* Reads the interface and station lines of the adapter file; returns the number of interfaces. */
static int readAdapter(unsigned char stations[][6], int *stationCount)
{
    char line[512];
    int interfaces = 0;
    const char *path = getenv("WIFI_ADAPTER");
    FILE *file = path != NULL ? fopen(path, "r") : NULL;
    *stationCount = 0;
    while (file != NULL && fgets(line, sizeof line, file) != NULL)
    {
        unsigned char *mac = stations[*stationCount];
        if (strncmp(line, "interface ", 10) == 0)
        {
            interfaces++;
        }
        else if (*stationCount < MAX_STATIONS && sscanf(line, "station %2hhx%*c%2hhx%*c%2hhx%*c%2hhx%*c%2hhx%*c%2hhx",
            &mac[0], &mac[1], &mac[2], &mac[3], &mac[4], &mac[5]) == 6)
        {
            (*stationCount)++;
        }
    }
    if (file != NULL)
    {
        fclose(file);
    }
    return interfaces;
}

static int currentState(void)
{
    unsigned char stations[MAX_STATIONS][6];
    int count;
    if (readAdapter(stations, &count) == 0 || !enabled)
    {
        return STATE_UNAVAILABLE;
    }
    return active ? STATE_ACTIVE : STATE_IDLE;
}

static void notify(unsigned int code, void *data, unsigned int size)
{
    NOTIFICATION_DATA notification = { 0x80, code, { 0 }, size, data };
    if (callback != NULL && (notificationSource & 0x80))
    {
        callback(&notification, callbackContext);
    }
}

static unsigned int fail(unsigned int result, int reason, int *failReason)
{
    if (failReason != NULL)
    {
        *failReason = reason;
    }
    return result;
}

unsigned int WlanOpenHandle(unsigned int clientVersion, void *reserved, unsigned int *negotiatedVersion, void **handle)
{
    *negotiatedVersion = clientVersion;
    *handle = (void *) 1;
    return ERROR_SUCCESS;
}

unsigned int WlanCloseHandle(void *handle, void *reserved)
{
    callback = NULL;
    notificationSource = 0;
    return ERROR_SUCCESS;
}

unsigned int WlanRegisterNotification(void *handle, unsigned int source, int ignoreDuplicate, NOTIFICATION_CALLBACK function, void *context, void *reserved, unsigned int *previousSource)
{
    if (previousSource != NULL)
    {
        *previousSource = notificationSource;
    }
    notificationSource = source;
    callback = source != 0 ? function : NULL;
    callbackContext = context;
    return ERROR_SUCCESS;
}

unsigned int WlanHostedNetworkInitSettings(void *handle, int *failReason, void *reserved)
{
    unsigned char stations[MAX_STATIONS][6];
    int count;
    if (readAdapter(stations, &count) == 0)
    {
        return fail(ERROR_INVALID_STATE, REASON_INTERFACE_UNAVAILABLE, failReason);
    }
    return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
}

unsigned int WlanHostedNetworkQueryStatus(void *handle, STATUS **status, void *reserved)
{
    unsigned char stations[MAX_STATIONS][6];
    int count, i;
    readAdapter(stations, &count);
    count = active ? count : 0;
    *status = calloc(1, sizeof(STATUS) + count * sizeof(PEER_STATE));
    (*status)->state = currentState();
    (*status)->peers = count;
    for (i = 0; i < count; i++)
    {
        memcpy((*status)->peerList[i].mac, stations[i], 6);
        (*status)->peerList[i].authState = 1;
    }
    return ERROR_SUCCESS;
}

unsigned int WlanHostedNetworkForceStart(void *handle, int *failReason, void *reserved)
{
    unsigned char stations[MAX_STATIONS][6];
    int count, i, oldState = currentState();
    if (oldState == STATE_UNAVAILABLE)
    {
        return fail(ERROR_INVALID_STATE, REASON_INTERFACE_UNAVAILABLE, failReason);
    }
    if (settings.length == 0)
    {
        return fail(ERROR_BAD_CONFIGURATION, REASON_BAD_PARAMETERS, failReason);
    }
    active = 1;
    if (oldState != STATE_ACTIVE)
    {
        STATE_CHANGE change = { oldState, STATE_ACTIVE, REASON_SUCCESS };
        notify(4096, &change, sizeof change);
        readAdapter(stations, &count);
        for (i = 0; i < count; i++)
        {
            PEER_STATE_CHANGE peer = { { { 0 }, 0 }, { { 0 }, 1 }, REASON_PEER_ARRIVED };
            memcpy(peer.oldState.mac, stations[i], 6);
            memcpy(peer.newState.mac, stations[i], 6);
            notify(4097, &peer, sizeof peer);
        }
    }
    return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
}

unsigned int WlanHostedNetworkForceStop(void *handle, int *failReason, void *reserved)
{
    if (active)
    {
        STATE_CHANGE change = { STATE_ACTIVE, STATE_IDLE, REASON_SUCCESS };
        active = 0;
        change.newState = currentState();
        notify(4096, &change, sizeof change);
    }
    return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
}

/* opcode 0: connection settings, 3: enable */
unsigned int WlanHostedNetworkSetProperty(void *handle, int opcode, unsigned int size, void *data, int *failReason, void *reserved)
{
    if (opcode == 0 && size >= sizeof(CONNECTION_SETTINGS))
    {
        CONNECTION_SETTINGS *value = data;
        if (value->length < 1 || value->length > 32 || value->maxPeers < 1)
        {
            return fail(ERROR_INVALID_PARAMETER, REASON_BAD_PARAMETERS, failReason);
        }
        settings = *value;
        return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
    }
    if (opcode == 3 && size >= sizeof(int))
    {
        enabled = *(int *) data != 0;
        active = active && enabled;
        return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
    }
    return fail(ERROR_INVALID_PARAMETER, REASON_BAD_PARAMETERS, failReason);
}

unsigned int WlanHostedNetworkQueryProperty(void *handle, int opcode, unsigned int *size, void **data, int *valueType, void *reserved)
{
    if (opcode != 0)
    {
        return ERROR_INVALID_PARAMETER;
    }
    *data = malloc(sizeof settings);
    memcpy(*data, &settings, sizeof settings);
    *size = sizeof settings;
    *valueType = 2;
    return ERROR_SUCCESS;
}

/* A passphrase is 8 to 63 characters; the given length counts the terminating NUL after them. */
unsigned int WlanHostedNetworkSetSecondaryKey(void *handle, unsigned int length, const char *data, int isPassPhrase, int persistent, int *failReason, void *reserved)
{
    unsigned int n = data != NULL && length > 0 ? (unsigned int) strnlen(data, length - 1) : 0;
    if (n < 8 || n > 63)
    {
        return fail(ERROR_INVALID_PARAMETER, REASON_BAD_PARAMETERS, failReason);
    }
    memcpy(key, data, n);
    key[n] = '\0';
    keyIsPassPhrase = isPassPhrase;
    keyPersistent = persistent;
    return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
}

unsigned int WlanHostedNetworkQuerySecondaryKey(void *handle, unsigned int *length, char **data, int *isPassPhrase, int *persistent, int *failReason, void *reserved)
{
    *length = key[0] != '\0' ? (unsigned int) strlen(key) + 1 : 0;
    *data = key[0] != '\0' ? strdup(key) : NULL;
    *isPassPhrase = keyIsPassPhrase;
    *persistent = keyPersistent;
    return fail(ERROR_SUCCESS, REASON_SUCCESS, failReason);
}

void WlanFreeMemory(void *memory)
{
    free(memory);
}
