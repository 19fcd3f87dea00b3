/* Stand-in for Windows' SetLocalTime (kernel32.dll): prints the time it is asked to set to standard
   error and returns TRUE; it never changes the clock. Load it with LD_PRELOAD=/absolute/path.so so
   that Mono, which maps kernel32.dll to its own process, finds it. */
#include <stdio.h>

typedef struct
{
    short year, month, dayOfWeek, day, hour, minute, second, milliseconds;
} SYSTEMTIME;

int SetLocalTime(const SYSTEMTIME *time)
{
    fprintf(stderr, "SetLocalTime %04d-%02d-%02d %02d:%02d:%02d.%03d\n", time->year, time->month, time->day,
        time->hour, time->minute, time->second, time->milliseconds);
    return 1;
}
