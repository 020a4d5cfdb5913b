/* Stand-in for the two functions of Windows' kernel32.dll that the project calls. Mono reaches it
   through the <dllmap> in the calling assemblies' .dll.config. There are no 8.3 short names here:
   GetShortPathName hands back the path as it is, and fails like Windows' when it doesn't exist. */
#include <string.h>
#include <stdlib.h>
#include <unistd.h>

unsigned int GetShortPathName(const char *longPath, char *shortPath, int bufferLength)
{
    size_t length = strlen(longPath);
    char *unixPath = strdup(longPath);
    for (char *c = unixPath; *c; c++)
        if (*c == '\\')
            *c = '/';
    int exists = access(unixPath, F_OK) == 0;
    free(unixPath);
    if (!exists)
        return 0;
    if (length + 1 > (size_t)bufferLength)
        return (unsigned int)(length + 1);
    memcpy(shortPath, longPath, length + 1);
    return (unsigned int)length;
}

void RtlMoveMemory(void *destination, const void *source, int length)
{
    memmove(destination, source, (size_t)length);
}
