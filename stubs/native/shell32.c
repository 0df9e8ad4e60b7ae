/* Stand-in for the shell32.dll call SelfInstall makes, for running under Mono off Windows, where
 * Mono finds this libshell32.so beside the program by name. Windows groups a program's taskbar
 * buttons by the id this sets; X11 has no such grouping, so the id is only kept, and the call
 * answers S_OK as Windows does. */

#include <stddef.h>
#include <stdint.h>

static uint16_t app_id[129];

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    size_t i = 0;
    if (id == NULL) return (int)0x80070057; /* E_INVALIDARG */
    for (; id[i] != 0 && i < 128; i++) app_id[i] = id[i];
    app_id[i] = 0;
    return 0;
}
