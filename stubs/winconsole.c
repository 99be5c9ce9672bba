/* Stand-in for the Windows console calls that src/Log.cs imports from kernel32.dll and user32.dll.
   Linux has no such DLLs; the terminal is already the program's console, so the console calls just
   succeed, and the "foreground window" belongs to the process that started the program. */
#include <unistd.h>

int AttachConsole(int process_id) { return 1; }
int FreeConsole(void) { return 1; }
int AllocConsole(void) { return 1; }
void *GetForegroundWindow(void) { return (void *)1; }

unsigned int GetWindowThreadProcessId(void *window, int *process_id)
{
    *process_id = (int)getppid();
    return 1;
}
