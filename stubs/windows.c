/* Stand-in for the Windows calls that Program.Main makes: shell32's
   SetCurrentProcessExplicitAppUserModelID and user32's SetProcessDPIAware. The build compiles it
   into libshell32.so and libuser32.so beside StavebnikApp.exe, where Mono looks for them. There is
   no taskbar identity or DPI mode to set here, so both only report success. */
int SetCurrentProcessExplicitAppUserModelID(const void *id) { return 0; }
int SetProcessDPIAware(void) { return 1; }
