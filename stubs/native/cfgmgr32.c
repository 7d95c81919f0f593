/* Stand-in for Windows cfgmgr32.dll: CM_Get_DevNode_Status over the devices in devices.txt of
   the stand-in home (see stub.h); a disabled device reports problem 22. */
#include "stub.h"

#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22

int CM_Get_DevNode_Status(int *status, int *problem, int devInst, int flags) {
    device list[64];
    (void)flags;
    int count = load_devices(list, 64);
    *status = 0; *problem = 0;
    if (devInst < 1 || devInst > count) return 0xD; /* CR_NO_SUCH_DEVNODE */
    if (strcmp(list[devInst - 1].state, "disabled") == 0) { *status = DN_HAS_PROBLEM; *problem = CM_PROB_DISABLED; }
    else *status = DN_STARTED;
    return 0;
}
