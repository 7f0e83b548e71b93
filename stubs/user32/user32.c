/*
 * Stand-in for Windows' user32.dll on other systems: only MessageBoxW, which the bootstrapper's
 * NativeDialog calls. It writes "caption: text" to standard error as UTF-8 and answers OK (1).
 * Built by the bootstrapper's project as libuser32.dll.so, the name .NET looks for.
 */
#include <stdint.h>
#include <stdio.h>

static void write_utf16(const uint16_t *text)
{
    for (; text != NULL && *text != 0; text++) {
        uint32_t code = *text;
        if (code >= 0xD800 && code <= 0xDBFF && text[1] >= 0xDC00 && text[1] <= 0xDFFF) {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[1] - 0xDC00);
            text++;
        }
        if (code < 0x80) {
            fputc((int)code, stderr);
        } else if (code < 0x800) {
            fputc(0xC0 | (code >> 6), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        } else if (code < 0x10000) {
            fputc(0xE0 | (code >> 12), stderr);
            fputc(0x80 | ((code >> 6) & 0x3F), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        } else {
            fputc(0xF0 | (code >> 18), stderr);
            fputc(0x80 | ((code >> 12) & 0x3F), stderr);
            fputc(0x80 | ((code >> 6) & 0x3F), stderr);
            fputc(0x80 | (code & 0x3F), stderr);
        }
    }
}

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned int type)
{
    (void)window;
    (void)type;
    write_utf16(caption);
    fputs(": ", stderr);
    write_utf16(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
