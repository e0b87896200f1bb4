/* Stand-in for the two Kernel32 calls WELRATIXBool makes to learn whether its input is a console.
   A handle is a file descriptor: STD_INPUT_HANDLE (-10) is 0, -11 is 1, -12 is 2.
   Built by stubs/setup.sh as stubs/native/libKernel32.so. */
#include <stdint.h>
#include <unistd.h>

intptr_t GetStdHandle(uint32_t nStdHandle)
{
	return -10 - (int32_t)nStdHandle;
}

/* True for a terminal, false for a file or pipe; no events are ever read. */
int PeekConsoleInput(intptr_t hConsoleInput, void *lpBuffer, uint32_t nLength, uint32_t *lpNumberOfEventsRead)
{
	*lpNumberOfEventsRead = 0;
	return isatty((int)hConsoleInput);
}
