/* Stand-in for Windows setupapi.dll: the device calls PrivacyDevice makes, over the devices in
   devices.txt of the stand-in home (see stub.h). No hardware is touched. */
#include "stub.h"

/* SP_DEVINFO_DATA and SP_PROPCHANGE_PARAMS as PrivacyDevice marshals them. */
typedef struct { int cbSize; unsigned char ClassGuid[16]; int DevInst; void *Reserved; } SP_DEVINFO_DATA;
typedef struct { int cbSize; int InstallFunction; int StateChange; int Scope; int HwProfile; } SP_PROPCHANGE_PARAMS;
typedef struct { int devInst; int stateChange; } device_set;

#define DIF_PROPERTYCHANGE 0x12
#define DICS_ENABLE 1
#define DICS_DISABLE 2

void *SetupDiGetClassDevsW(void *classGuid, const uint16_t *enumerator, void *hwnd, int flags) {
    (void)classGuid; (void)enumerator; (void)hwnd; (void)flags;
    return calloc(1, sizeof(device_set));
}

int SetupDiOpenDeviceInfoW(device_set *set, const uint16_t *instanceId, void *hwnd, int flags, SP_DEVINFO_DATA *data) {
    device list[64];
    char id[512];
    (void)hwnd; (void)flags;
    to_utf8(instanceId, id, sizeof id);
    int count = load_devices(list, 64);
    for (int i = 0; i < count; i++)
        if (strcasecmp(list[i].id, id) == 0) { data->DevInst = i + 1; set->devInst = i + 1; return 1; }
    errno = (int)0xE000020B; /* ERROR_NO_SUCH_DEVINST */
    return 0;
}

int SetupDiSetClassInstallParams(device_set *set, SP_DEVINFO_DATA *data, SP_PROPCHANGE_PARAMS *params, int size) {
    if (!params || size < (int)sizeof *params || params->InstallFunction != DIF_PROPERTYCHANGE) { errno = 87; return 0; }
    set->devInst = data->DevInst;
    set->stateChange = params->StateChange;
    return 1;
}

int SetupDiCallClassInstaller(int installFunction, device_set *set, SP_DEVINFO_DATA *data) {
    device list[64];
    int count = load_devices(list, 64);
    if (installFunction != DIF_PROPERTYCHANGE || set->devInst != data->DevInst || data->DevInst < 1 || data->DevInst > count
        || (set->stateChange != DICS_ENABLE && set->stateChange != DICS_DISABLE)) { errno = 87; return 0; }
    strcpy(list[data->DevInst - 1].state, set->stateChange == DICS_DISABLE ? "disabled" : "enabled");
    save_devices(list, count);
    return 1;
}

int SetupDiGetDeviceRegistryPropertyW(device_set *set, SP_DEVINFO_DATA *data, int property, int *type, unsigned char *buffer, int size, int *required) {
    device list[64];
    uint16_t text[512];
    (void)set;
    int count = load_devices(list, 64);
    if (property != 0 || data->DevInst < 1 || data->DevInst > count) { errno = 13; return 0; }
    int bytes = (int)(to_utf16(list[data->DevInst - 1].description, text, 512) * 2);
    *type = 1; /* REG_SZ */
    *required = bytes;
    if (!buffer || size < bytes) { errno = 122; return 0; } /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(buffer, text, bytes);
    return 1;
}

int SetupDiDestroyDeviceInfoList(device_set *set) {
    free(set);
    return 1;
}
