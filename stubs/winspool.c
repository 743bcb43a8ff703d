/*
 * Stand-in for the Windows spooler API (winspool.drv) that LabelRawPrinter calls, for running the
 * agent where Windows is not. A printer is a folder of its name inside the folder named by
 * WINSPOOL_DIR; each RAW document becomes a new file there. GetPrinter reports the status word read
 * from a `status` file in that folder (0 without one), so a run can set a printer offline or out of
 * paper. A finished document has left the queue, so GetJob reports every job as gone.
 * Built with: gcc -shared -fPIC -o libwinspool.drv.so winspool.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>

typedef struct { char dir[4096]; char path[4200]; FILE *doc; int job; } printer;
typedef struct { const uint16_t *name, *output, *type; } doc_info;

static int last_job;

/* UTF-16 from the marshaller to UTF-8 for the file system. */
static void utf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; s && *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

int OpenPrinter(const uint16_t *name, printer **handle, void *defaults)
{
    const char *root = getenv("WINSPOOL_DIR");
    char printer_name[1024];
    struct stat st;
    (void)defaults;
    *handle = NULL;
    utf8(name, printer_name, sizeof printer_name);
    if (!root || !*printer_name || strchr(printer_name, '/')) return 0;
    printer *p = calloc(1, sizeof *p);
    snprintf(p->dir, sizeof p->dir, "%s/%s", root, printer_name);
    if (stat(p->dir, &st) != 0 || !S_ISDIR(st.st_mode)) { free(p); return 0; }
    *handle = p;
    return 1;
}

int ClosePrinter(printer *p)
{
    if (p && p->doc) fclose(p->doc);
    free(p);
    return 1;
}

int StartDocPrinter(printer *p, int level, doc_info *info)
{
    (void)level; (void)info;
    if (p->doc) return 0;
    p->job = ++last_job;
    snprintf(p->path, sizeof p->path, "%s/%ld-%d.prn", p->dir, (long)time(NULL), p->job);
    p->doc = fopen(p->path, "wb");
    return p->doc ? p->job : 0;
}

int StartPagePrinter(printer *p) { return p->doc != NULL; }
int EndPagePrinter(printer *p) { return p->doc != NULL; }

int WritePrinter(printer *p, const void *bytes, int count, int *written)
{
    *written = p->doc ? (int)fwrite(bytes, 1, (size_t)count, p->doc) : 0;
    return p->doc && *written == count;
}

int EndDocPrinter(printer *p)
{
    if (!p->doc) return 0;
    fclose(p->doc);
    p->doc = NULL;
    return 1;
}

/* PRINTER_INFO_2: 13 pointers, then Attributes, Priority, DefaultPriority, StartTime, UntilTime,
 * Status, cJobs and AveragePPM. */
int GetPrinter(printer *p, uint32_t level, void *buffer, uint32_t size, uint32_t *needed)
{
    const uint32_t want = 13 * sizeof(void *) + 8 * sizeof(uint32_t);
    char path[4200];
    uint32_t words[8] = {0};
    *needed = want;
    if (level != 2 || !buffer || size < want) return 0;
    snprintf(path, sizeof path, "%s/status", p->dir);
    FILE *f = fopen(path, "r");
    if (f) {
        char text[64] = {0};
        if (fgets(text, sizeof text, f)) words[5] = (uint32_t)strtoul(text, NULL, 0);
        fclose(f);
    }
    memset(buffer, 0, want);
    memcpy((char *)buffer + 13 * sizeof(void *), words, sizeof words);
    return 1;
}

int GetJob(printer *p, uint32_t job, uint32_t level, void *buffer, uint32_t size, uint32_t *needed)
{
    (void)p; (void)job; (void)level; (void)buffer; (void)size;
    *needed = 0;
    return 0;
}

/* Deleting the document that is still open drops its file. */
int SetJob(printer *p, uint32_t job, uint32_t level, void *buffer, uint32_t command)
{
    (void)level; (void)buffer;
    if (command != 5 || (int)job != p->job) return 0;
    if (p->doc) { fclose(p->doc); p->doc = NULL; }
    remove(p->path);
    return 1;
}
