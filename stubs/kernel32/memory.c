/*
 * Stand-in for kernel32.dll's GetPhysicallyInstalledSystemMemory off Windows (MainWindow sizes the
 * RAM setting by it): the installed memory in KB, from sysconf. The build makes it a shared library
 * beside the exe, and app.config's dllmap points that one function at it under Mono.
 */
#include <unistd.h>

int GetPhysicallyInstalledSystemMemory(unsigned long long *total_kb)
{
    long pages = sysconf(_SC_PHYS_PAGES), size = sysconf(_SC_PAGESIZE);
    if (pages <= 0 || size <= 0)
        return 0;
    *total_kb = (unsigned long long)pages * (unsigned long long)size / 1024;
    return 1;
}
