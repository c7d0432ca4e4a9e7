/*
 * Stand-in for Windows' shell32.dll, built as libshell32.so for Mono. Only SHGetKnownFolderPath
 * for FOLDERID_LocalAppDataLow, which Desinstalacao.LocalLow asks for: it answers
 * $HOME/AppData/LocalLow, as %USERPROFILE%\AppData\LocalLow on Windows. The UTF-16 string is
 * malloc'ed, which is what Marshal.FreeCoTaskMem frees under Mono.
 */
#include <stdlib.h>
#include <string.h>

typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } Guid;

static const Guid LocalAppDataLow =
    { 0xA520A1A4, 0x1780, 0x4FF6, { 0xBD, 0x18, 0x16, 0x73, 0x43, 0xC5, 0xAF, 0x16 } };

int SHGetKnownFolderPath(const Guid *id, unsigned int flags, void *token, unsigned short **caminho)
{
    (void)flags; (void)token;
    *caminho = NULL;
    const char *casa = getenv("HOME");
    if (memcmp(id, &LocalAppDataLow, sizeof(Guid)) != 0 || casa == NULL)
        return (int)0x80070002; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
    const char *resto = "/AppData/LocalLow";
    size_t n = strlen(casa) + strlen(resto);
    unsigned short *s = malloc((n + 1) * sizeof *s);
    if (s == NULL) return (int)0x8007000E; /* E_OUTOFMEMORY */
    /* HOME is UTF-8: each sequence of one to three bytes becomes one UTF-16 unit, so a folder
       such as /home/joão comes out as the same name. */
    size_t i = 0;
    for (const unsigned char *p = (const unsigned char *)casa; *p; i++)
    {
        if (*p < 0x80) s[i] = *p++;
        else if (*p < 0xE0 && p[1]) { s[i] = (unsigned short)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else if (p[1] && p[2]) { s[i] = (unsigned short)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        else s[i] = *p++;
    }
    for (const char *p = resto; *p; p++) s[i++] = (unsigned char)*p;
    s[i] = 0;
    *caminho = s;
    return 0;
}
