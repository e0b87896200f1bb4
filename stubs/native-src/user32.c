/* Stand-in for the user32 call CompletionBox makes: MessageBeep rings the terminal bell
   (on standard error), whatever the sound type. Built by stubs/setup.sh as stubs/native/libuser32.so. */
#include <stdint.h>
#include <unistd.h>

int MessageBeep(int32_t uType)
{
	return write(2, "\a", 1) == 1;
}
