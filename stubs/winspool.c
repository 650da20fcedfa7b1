/* Stand-in for Windows' spooler library winspool.Drv (not the real one): the seven functions
   that RawPrinterHelper imports. Each document goes raw to the CUPS queue of the printer's
   name; a printer that CUPS does not know cannot be opened. Built by start.sh. */
#include <cups/cups.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char *pDocName, *pOutputFile, *pDataType; } DOCINFOA;
typedef struct { char *name; int job; } Drukarka;

int OpenPrinterA(const char *name, void **handle, void *defaults)
{
    cups_dest_t *dests;
    int n = cupsGetDests(&dests);
    int known = name && cupsGetDest(name, NULL, n, dests) != NULL;
    cupsFreeDests(n, dests);
    if (!known)
        return 0;
    Drukarka *d = calloc(1, sizeof *d);
    d->name = strdup(name);
    *handle = d;
    return 1;
}

int ClosePrinter(void *handle)
{
    Drukarka *d = handle;
    free(d->name);
    free(d);
    return 1;
}

int StartDocPrinterA(void *handle, int level, DOCINFOA *di)
{
    Drukarka *d = handle;
    d->job = cupsCreateJob(CUPS_HTTP_DEFAULT, d->name, di->pDocName, 0, NULL);
    return d->job > 0 && cupsStartDocument(CUPS_HTTP_DEFAULT, d->name, d->job, di->pDocName,
                                           CUPS_FORMAT_RAW, 1) == HTTP_STATUS_CONTINUE;
}

int StartPagePrinter(void *handle) { return 1; }

int EndPagePrinter(void *handle) { return 1; }

int WritePrinter(void *handle, const void *bytes, int count, int *written)
{
    *written = 0;
    if (cupsWriteRequestData(CUPS_HTTP_DEFAULT, bytes, count) != HTTP_STATUS_CONTINUE)
        return 0;
    *written = count;
    return 1;
}

int EndDocPrinter(void *handle)
{
    Drukarka *d = handle;
    return cupsFinishDocument(CUPS_HTTP_DEFAULT, d->name) == IPP_STATUS_OK;
}
