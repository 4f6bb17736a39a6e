/*
 * Stand-in for the Windows print spooler (winspool.drv) and the printers behind it, built off
 * Windows only. It exports just the functions that src/PrintLabel.cs imports. Each printer is a
 * folder under $PRINTERS_DIR named as the printer: ReadPrinter answers the bytes of its `status`
 * file (at most the count asked, failing where there is none), and every byte written to it is
 * appended to its `received` file. It does nothing else.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { char dir[4096]; } Printer;

/* Opens <file> in the printer's folder with the given fopen mode. */
static FILE *OpenPrinterFile(Printer *printer, const char *file, const char *mode)
{
    char path[4200];
    snprintf(path, sizeof path, "%s/%s", printer->dir, file);
    return fopen(path, mode);
}

int OpenPrinterA(const char *name, Printer **handle, void *defaults)
{
    const char *root = getenv("PRINTERS_DIR");
    struct stat info;
    Printer *printer;
    (void)defaults;
    if (!root || !name)
        return 0;
    printer = calloc(1, sizeof *printer);
    snprintf(printer->dir, sizeof printer->dir, "%s/%s", root, name);
    if (stat(printer->dir, &info) != 0 || !S_ISDIR(info.st_mode)) {
        free(printer);
        return 0;
    }
    *handle = printer;
    return 1;
}

int ClosePrinter(Printer *printer)
{
    free(printer);
    return 1;
}

int StartDocPrinterA(Printer *printer, int level, void *docInfo) { (void)printer; (void)level; (void)docInfo; return 1; }
int EndDocPrinter(Printer *printer) { (void)printer; return 1; }
int StartPagePrinter(Printer *printer) { (void)printer; return 1; }
int EndPagePrinter(Printer *printer) { (void)printer; return 1; }

int WritePrinter(Printer *printer, const void *bytes, int count, int *written)
{
    FILE *received = OpenPrinterFile(printer, "received", "ab");
    if (!received)
        return 0;
    *written = (int)fwrite(bytes, 1, (size_t)count, received);
    fclose(received);
    return *written == count;
}

int ReadPrinter(Printer *printer, void *buffer, int count, int *read)
{
    FILE *status = OpenPrinterFile(printer, "status", "rb");
    if (!status)
        return 0;
    *read = (int)fread(buffer, 1, (size_t)count, status);
    fclose(status);
    return 1;
}
