/*
 * Stands in for kernel32.dll (libkernel32.so): CloseHandle for the logon token that the advapi32
 * stand-in's LogonUserW hands out, and GetTickCount64, the milliseconds since this machine started
 * (CLOCK_BOOTTIME, which counts suspended time as Windows does). Mono's own dllmap sends a few other
 * kernel32 names (CopyMemory, ...) elsewhere; every other name is looked up here.
 */
#include "sm_state.h"
#include <time.h>

#define ERROR_INVALID_HANDLE 6
#define SM_TOKEN_MAGIC 0x4e4b4f54u   /* as advapi32.c writes it */

int CloseHandle(void *handle)
{
    sm_log("CloseHandle");
    if (!handle || *(uint32_t *)handle != SM_TOKEN_MAGIC) { errno = ERROR_INVALID_HANDLE; return 0; }
    *(uint32_t *)handle = 0;
    free(handle);
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    sm_log("GetTickCount64");
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000u + (uint64_t)t.tv_nsec / 1000000u;
}
