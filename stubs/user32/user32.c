/* Stand-in for the three user32.dll window functions the add-in's node optimizer calls (NodeHostLock,
   NodeExecution), so that it runs under Mono on Linux: Mono loads libuser32.so from the test folder for
   DllImport("user32.dll"). It keeps the enabled state of each window handle it is told about and reports
   every window as belonging to the calling process. The tests' build compiles it with gcc. */
#include <stdint.h>
#include <unistd.h>

static intptr_t disabled[256];
static int count;

int IsWindowEnabled(intptr_t window)
{
    for (int i = 0; i < count; i++) if (disabled[i] == window) return 0;
    return 1;
}

/* Returns nonzero when the window was disabled before the call, as the Windows function does. */
int EnableWindow(intptr_t window, int enable)
{
    int was = !IsWindowEnabled(window);
    if (enable) { for (int i = 0; i < count; i++) if (disabled[i] == window) { disabled[i] = disabled[--count]; break; } }
    else if (!was && count < 256) disabled[count++] = window;
    return was;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process)
{
    if (process) *process = (uint32_t)getpid();
    return (uint32_t)getpid();
}
