/*
 * Stand-in for kernel32's GetShortPathName under Mono on Linux, where Uninstall.exe's DllImport
 * of kernel32.dll is looked up in the running process (__Internal): build it as a shared library
 * and load it with LD_PRELOAD. It does what Windows does on a volume without 8.3 names: 0 for a
 * path that does not exist, else the path itself, or the size needed when the buffer is short.
 * Mono passes the strings as UTF-8.
 */
#include <string.h>
#include <unistd.h>

int GetShortPathName(const char *path, char *shortPath, int shortPathLength)
{
    int len;

    if (path == NULL || access(path, F_OK) != 0)
        return 0;
    len = (int)strlen(path);
    if (shortPath == NULL || shortPathLength <= len)
        return len + 1;
    memcpy(shortPath, path, len + 1);
    return len;
}
