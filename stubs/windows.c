/* Stand-in for the user32.dll and kernel32.dll functions that the launcher imports, built off Windows into
   libuser32.dll.so and libkernel32.dll.so beside it. A message box is written to stderr and a Yes/No box
   reads its answer as a line from stdin. */
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

/* .NET passes CharSet.Unicode strings as UTF-16; the terminal wants UTF-8. */
static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)owner;
    fputs("[", stderr); put_utf16(caption); fputs("]\n", stderr);
    put_utf16(text); fputs("\n", stderr);
    if ((type & 0xF) != 4) /* MB_YESNO */
        return 1; /* IDOK */
    fputs("(y/n) ", stderr);
    fflush(stderr);
    /* One byte at a time, so that nothing past this answer's line is taken from stdin. */
    char first = 0, c;
    int n = 0;
    while (read(0, &c, 1) == 1 && c != '\n')
        if (n++ == 0) first = c;
    return first == 'y' || first == 'Y' ? 6 /* IDYES */ : 7 /* IDNO */;
}

int AllocConsole(void)
{
    return 1; /* the terminal is already there */
}
