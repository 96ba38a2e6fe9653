/* Stand-in for the two Windows functions that ZalriLor calls, kernel32's GetModuleFileName and
   ADVAPI32's SetServiceStatus, so that it runs under Mono. Built as libADVAPI32.DLL.so: Mono finds
   SetServiceStatus in it on LD_LIBRARY_PATH, and GetModuleFileName when it is in LD_PRELOAD. */
#include <unistd.h>

/* The path of the running program's executable, as Windows gives that of the process. */
int GetModuleFileName(int module, char *path, int size)
{
	ssize_t length = readlink("/proc/self/exe", path, size - 1);
	if (length < 0)
		length = 0;
	path[length] = 0;
	return (int)length;
}

/* There is no service control manager here: the state is taken and reported as set. */
int SetServiceStatus(void *handle, void *status)
{
	return 1;
}
