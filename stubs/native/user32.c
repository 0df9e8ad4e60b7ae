/* Stand-in for the four user32.dll calls ValnovikNative makes, for running under Mono off
 * Windows, where Mono finds this libuser32.so beside the program by name. Mono's Windows Forms
 * raise and restore windows themselves through X11 here, so these do nothing: a window is never
 * reported minimised (the form's own WindowState still is), and the rest report success. */

int AllowSetForegroundWindow(int processId) { (void)processId; return 1; }

int IsIconic(void *window) { (void)window; return 0; }

int ShowWindow(void *window, int command) { (void)window; (void)command; return 1; }

int SetForegroundWindow(void *window) { (void)window; return 1; }
