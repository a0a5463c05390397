/* Stand-in for the one operating-system call that src/OsHelper.cs imports from KERNEL32.dll:
 * written for this project from its caller. .NET on Linux finds DllImport("KERNEL32.dll") as
 * libKERNEL32.dll.so. */
#include <string.h>

int lstrlenA(const char *s)
{
	return s ? (int)strlen(s) : 0;
}
