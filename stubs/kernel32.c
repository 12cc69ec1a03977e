/* Stand-in for Windows's kernel32.dll, which does not exist here: only the calls that
 * LogonTimer makes, freeing what the advapi32 stand-in hands out (strings and tokens). */
#include <stdlib.h>

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}

int CloseHandle(void *handle)
{
    free(handle);
    return 1;
}
