/*
 * Stand-in for shell32.dll's SHGetFolderPath, which this machine lacks; built into libshell32.so
 * beside the assemblies that call it. It knows one folder: CSIDL_SYSTEM is %SystemRoot%\System32,
 * taken from the environment. Any other folder, or no SystemRoot, fails with E_FAIL.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define S_OK         0
#define E_FAIL       ((int32_t)0x80004005)
#define MAX_PATH     260
#define CSIDL_SYSTEM 0x25

int32_t SHGetFolderPathA(void *hwnd, int32_t folder, void *token, uint32_t flags, char *path)
{
    const char *root = getenv("SystemRoot");
    (void)hwnd; (void)token; (void)flags;

    if (path == NULL || (folder & 0xFF) != CSIDL_SYSTEM || root == NULL)
        return E_FAIL;
    if (snprintf(path, MAX_PATH, "%s\\System32", root) >= MAX_PATH)
        return E_FAIL;
    return S_OK;
}
