/* Stand-in for Windows' user32.dll: the two window calls of src/WinAPI.cs. Built by Stubs.csproj
   into libuser32.dll.so, the name the runtime loads for DllImport("user32.dll") on Linux. */
#include <stdio.h>

/* The only window here is the game's own. */
static int game_window;

void *GetForegroundWindow(void)
{
    return &game_window;
}

int ShowWindow(void *window, int command)
{
    printf("user32: ShowWindow(window %p, command %d)\n", window, command);
    fflush(stdout);
    return 1;
}
