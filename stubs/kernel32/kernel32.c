/*
 * Yerine geçen (stand-in): Windows'un kernel32 CreateHardLink işlevi. Linux'ta Mono
 * altında kernel32.dll yoktur; testlerde LD_PRELOAD ile yüklenir. Programın parçası değildir.
 *
 * Derleme: gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
 */
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

/* CharSet.Unicode ile gelen UTF-16 yolu yeni bir UTF-8 dizgeye çevirir. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }
    char *out = malloc(n * 3 + 1);
    char *o = out;
    if (!out)
    {
        return NULL;
    }
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *o++ = (char)c;
        }
        else if (c < 0x800)
        {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = '\0';
    return out;
}

/* lpFileName, lpExistingFileName'e sabit bağlantı olur; başarıda 1, başarısızlıkta 0. */
int CreateHardLink(const uint16_t *lpFileName, const uint16_t *lpExistingFileName, void *lpSecurityAttributes)
{
    (void)lpSecurityAttributes;
    char *yeni = utf8(lpFileName);
    char *mevcut = utf8(lpExistingFileName);
    int sonuc = yeni && mevcut && link(mevcut, yeni) == 0;
    free(yeni);
    free(mevcut);
    return sonuc;
}
