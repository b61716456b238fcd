/* Stands in for user32.dll under Mono, which has none: the functions the program imports from it
   (RegisterWindowMessage, PostMessage, HideCaret). Mono maps DllImport("user32.dll") to
   libuser32.so in the exe's folder, so the library is built there:
       gcc -shared -fPIC -O2 -o libuser32.so user32.c
   The imports use the default CharSet (Ansi), which Mono passes as a UTF-8 char *. */
#include <stdint.h>

/* Windows gives each distinct name (compared without case) one id from 0xC000 to 0xFFFF, the same
   in every process. Here the id is an FNV-1a hash of the name, so it needs no shared table.
   NULL or "" fails with 0, as on Windows. */
int RegisterWindowMessage(const char *name)
{
    uint32_t hash = 2166136261u;
    if (name == 0 || *name == '\0') return 0;
    for (const unsigned char *p = (const unsigned char *)name; *p; p++)
    {
        unsigned char c = (*p >= 'A' && *p <= 'Z') ? (unsigned char)(*p + 32) : *p;
        hash = (hash ^ c) * 16777619u;
    }
    return 0xC000 + (int)(hash % 0x4000);
}

/* There are no other windows to post to; the message is dropped and reported as posted. */
int PostMessage(intptr_t hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd; (void)msg; (void)wParam; (void)lParam;
    return 1;
}

/* Mono's text boxes draw their own caret; nothing to hide. */
int HideCaret(intptr_t hWnd)
{
    (void)hWnd;
    return 1;
}
