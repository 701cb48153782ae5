/* Stand-in for the Windows shell's shell32.dll, which this machine lacks: FileAssoc calls SHChangeNotify after it
 * writes the "Open with" keys, to tell the file manager that associations changed. Here there is no Windows shell
 * to tell, so the call reports the notification on stderr. The window's build makes it libshell32.so beside
 * JalteVel.exe, which Mono loads for shell32.dll. */
#include <stdio.h>

void SHChangeNotify(int eventId, unsigned int flags, const void *item1, const void *item2)
{
    fprintf(stderr, "shell32 stand-in: SHChangeNotify(event 0x%08x, flags 0x%x, %p, %p)\n",
            (unsigned int)eventId, flags, item1, item2);
}
