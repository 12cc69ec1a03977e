/* Stand-in for Windows's wtsapi32.dll, which does not exist here: only the calls that
 * LogonTimer makes. A message or a disconnect is shown on standard output. */
#include <stdio.h>

#define IDASYNC 32001

int WTSSendMessage(void *server, int sessionId, const char *title, int titleLength,
                   const char *message, int messageLength, int style, int timeout,
                   int *response, int wait)
{
    printf("session %d: %s: %s\n", sessionId, title, message);
    fflush(stdout);
    *response = IDASYNC;
    return 1;
}

int WTSDisconnectSession(void *server, int sessionId, int wait)
{
    printf("session %d: disconnected\n", sessionId);
    fflush(stdout);
    return 1;
}
