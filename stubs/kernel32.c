/* Stand-in for Windows' kernel32 performance counter, which Live Tuner calls as
 * QueryPerformanceCounter and QueryPerformanceFrequency (DllImport "Kernel32.dll").
 * Live_Tuner.exe.config maps those two entries to this library (libkernel32.so).
 * Both run over the monotonic clock, counting nanoseconds. */
#include <time.h>

int QueryPerformanceCounter(long long *count)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (long long)now.tv_sec * 1000000000LL + now.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(long long *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}
