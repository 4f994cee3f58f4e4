/*
 * Stand-in for Windows' user32.dll off Windows: only MessageBoxW, which JalbeVik.exe calls for its
 * error boxes. It writes the caption and the text to stderr as UTF-8 and answers IDOK. Built by
 * JalbeVik/JalbeVik.csproj as libuser32.dll.so beside the program, where .NET finds it.
 */
#include <stdint.h>
#include <stdio.h>

static void put_utf16(const uint16_t *s)
{
    for (; s && *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) {
            fputc((int)c, stderr);
        } else if (c < 0x800) {
            fputc(0xC0 | (c >> 6), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else if (c < 0x10000) {
            fputc(0xE0 | (c >> 12), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        } else {
            fputc(0xF0 | (c >> 18), stderr);
            fputc(0x80 | ((c >> 12) & 0x3F), stderr);
            fputc(0x80 | ((c >> 6) & 0x3F), stderr);
            fputc(0x80 | (c & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *owner, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)owner;
    (void)type;
    put_utf16(caption);
    fputs(": ", stderr);
    put_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}
