/* Stand-in for the two user32 calls the program makes (Linux has no Windows messages).
   Each call writes the message to standard output, one line a message:
     post <threadId> <msg> <wParam> <lParam>
     send <hWnd> <msg> <wParam> <lParam>
     copydata <hWnd> <wParam> <dwData> <length>   followed by <length> bytes of text and a newline
   The program's .config maps user32.dll to this library. */
#include <stdio.h>
#include <stdint.h>
#include <string.h>

#define WM_COPYDATA 0x004A

typedef struct { intptr_t dwData; int cbData; const char *lpData; } COPYDATASTRUCT;

int PostThreadMessage(int threadId, int msg, int wParam, int lParam)
{
    printf("post %d %d %d %d\n", threadId, msg, wParam, lParam);
    fflush(stdout);
    return 1;
}

int SendMessage(int hWnd, int msg, int wParam, COPYDATASTRUCT *lParam)
{
    if (msg == WM_COPYDATA)
    {
        size_t len = lParam->lpData ? strlen(lParam->lpData) : 0;
        printf("copydata %d %d %ld %zu\n", hWnd, wParam, (long)lParam->dwData, len);
        fwrite(lParam->lpData, 1, len, stdout);
        putchar('\n');
    }
    else printf("send %d %d %d %d\n", hWnd, msg, wParam, (int)(intptr_t)lParam);
    fflush(stdout);
    return 1;
}
