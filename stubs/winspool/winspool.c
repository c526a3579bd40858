/*
 * Stand-in for the Windows spooler (winspool.drv). Mono loads this library for "winspool.drv"
 * through the dllmap in TSAddinInCS.dll.config. It has only the entry points the add-in calls:
 * a RAW document written with OpenPrinterW / StartDocPrinterW / WritePrinter ... is collected in
 * a temporary file and handed to CUPS with `lp -d <printer> -o raw -t <doc name>`, and
 * GetDefaultPrinterW answers the CUPS default destination (`lpstat -d`).
 * Strings arrive as UTF-16 (CharSet.Unicode); BOOL is a 32-bit int, DWORD a 32-bit unsigned.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

typedef struct {
    WCHAR *pDocName;
    WCHAR *pOutputFile;
    WCHAR *pDatatype;
} DOC_INFO_1W;

typedef struct {
    char printer[512];
    char docName[512];
    char spoolFile[64];
    FILE *spool;
} PRINTER_HANDLE;

/* UTF-16 to UTF-8, cut to the buffer's size. */
static void to_utf8(const WCHAR *src, char *dst, size_t size)
{
    size_t n = 0;
    if (src != NULL) {
        for (; *src != 0 && n + 4 < size; src++) {
            uint32_t c = *src;
            if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000) {
                c = 0x10000 + ((c - 0xD800) << 10) + (src[1] - 0xDC00);
                src++;
            }
            if (c < 0x80) {
                dst[n++] = (char)c;
            } else if (c < 0x800) {
                dst[n++] = (char)(0xC0 | (c >> 6));
                dst[n++] = (char)(0x80 | (c & 0x3F));
            } else if (c < 0x10000) {
                dst[n++] = (char)(0xE0 | (c >> 12));
                dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
                dst[n++] = (char)(0x80 | (c & 0x3F));
            } else {
                dst[n++] = (char)(0xF0 | (c >> 18));
                dst[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
                dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
                dst[n++] = (char)(0x80 | (c & 0x3F));
            }
        }
    }
    dst[n] = 0;
}

/* Runs a program with its arguments, without a shell; returns its exit code. */
static int run(char *const argv[], int quiet)
{
    pid_t pid = fork();
    int status = 0;
    if (pid < 0)
        return -1;
    if (pid == 0) {
        if (quiet) {
            freopen("/dev/null", "w", stdout);
            freopen("/dev/null", "w", stderr);
        }
        execvp(argv[0], argv);
        _exit(127);
    }
    if (waitpid(pid, &status, 0) < 0 || !WIFEXITED(status))
        return -1;
    return WEXITSTATUS(status);
}

BOOL GetDefaultPrinterW(WCHAR *pszBuffer, DWORD *pcchBuffer)
{
    char line[1024];
    const char *marker = "system default destination: ";
    char *name = NULL;
    FILE *p = popen("LANG=C lpstat -d 2>/dev/null", "r");
    size_t len, i;
    if (p == NULL)
        return 0;
    while (fgets(line, sizeof line, p) != NULL) {
        char *found = strstr(line, marker);
        if (found != NULL) {
            name = found + strlen(marker);
            name[strcspn(name, "\r\n")] = 0;
            break;
        }
    }
    pclose(p);
    if (name == NULL || *name == 0)
        return 0;
    len = strlen(name);
    if (pszBuffer == NULL || *pcchBuffer < len + 1) {
        *pcchBuffer = (DWORD)(len + 1);
        return 0;
    }
    /* CUPS queue names are ASCII */
    for (i = 0; i < len; i++)
        pszBuffer[i] = (WCHAR)(unsigned char)name[i];
    pszBuffer[len] = 0;
    *pcchBuffer = (DWORD)(len + 1);
    return 1;
}

BOOL OpenPrinterW(WCHAR *pPrinterName, void **phPrinter, void *pDefault)
{
    PRINTER_HANDLE *h;
    char name[512];
    char *check[] = { "lpstat", "-p", name, NULL };
    to_utf8(pPrinterName, name, sizeof name);
    if (name[0] == 0 || run(check, 1) != 0)
        return 0;
    h = calloc(1, sizeof(PRINTER_HANDLE));
    if (h == NULL)
        return 0;
    strcpy(h->printer, name);
    *phPrinter = h;
    return 1;
}

BOOL ClosePrinter(void *hPrinter)
{
    PRINTER_HANDLE *h = hPrinter;
    if (h == NULL)
        return 0;
    if (h->spool != NULL) {
        fclose(h->spool);
        unlink(h->spoolFile);
    }
    free(h);
    return 1;
}

DWORD StartDocPrinterW(void *hPrinter, DWORD level, DOC_INFO_1W *pDocInfo)
{
    static DWORD jobs = 0;
    PRINTER_HANDLE *h = hPrinter;
    int fd;
    if (h == NULL || h->spool != NULL)
        return 0;
    to_utf8(pDocInfo != NULL ? pDocInfo->pDocName : NULL, h->docName, sizeof h->docName);
    strcpy(h->spoolFile, "/tmp/winspool-XXXXXX");
    fd = mkstemp(h->spoolFile);
    if (fd < 0)
        return 0;
    h->spool = fdopen(fd, "wb");
    return h->spool != NULL ? ++jobs : 0;
}

BOOL StartPagePrinter(void *hPrinter)
{
    return hPrinter != NULL;
}

BOOL EndPagePrinter(void *hPrinter)
{
    return hPrinter != NULL;
}

BOOL WritePrinter(void *hPrinter, void *pBuf, DWORD cbBuf, DWORD *pcWritten)
{
    PRINTER_HANDLE *h = hPrinter;
    size_t written;
    if (h == NULL || h->spool == NULL)
        return 0;
    written = fwrite(pBuf, 1, cbBuf, h->spool);
    if (pcWritten != NULL)
        *pcWritten = (DWORD)written;
    return written == cbBuf;
}

BOOL EndDocPrinter(void *hPrinter)
{
    PRINTER_HANDLE *h = hPrinter;
    int result;
    char *title = h != NULL && h->docName[0] != 0 ? h->docName : "document";
    if (h == NULL || h->spool == NULL)
        return 0;
    fclose(h->spool);
    h->spool = NULL;
    {
        char *lp[] = { "lp", "-d", h->printer, "-o", "raw", "-t", title, h->spoolFile, NULL };
        result = run(lp, 1);
    }
    unlink(h->spoolFile);
    return result == 0;
}
