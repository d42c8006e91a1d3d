/* Stand-in de winspool.drv (el spooler de impresion de Windows) para ejecutar el instalador
   fuera de Windows: AddPrinter, OpenPrinter, DeletePrinter y ClosePrinter como los declara
   Program.cs. Comparte el estado con el stand-in de System.Management: la carpeta $SPOOLER_DIR
   (o "spooler" en $TMPDIR o /tmp), con Win32_Printer/<nombre> (DriverName=, PortName=),
   Win32_PrinterDriver/<nombre[,version,entorno]> y Win32_TCPIPPrinterPort/<nombre>.
   Los errores dejan errno con el codigo de Windows (SetLastError lo lee). */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

typedef struct {
  uint16_t *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
  void *pDevMode;
  uint16_t *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
  void *pSecurityDescriptor;
  uint32_t Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2;

enum { ERROR_INVALID_PRINTER_NAME = 1801, ERROR_PRINTER_ALREADY_EXISTS = 1802,
       ERROR_UNKNOWN_PRINTER_DRIVER = 1797, ERROR_UNKNOWN_PORT = 1796 };

/* UTF-16 -> UTF-8 */
static char *utf8(const uint16_t *s) {
  size_t n = 0, o = 0;
  if (!s) return strdup("");
  while (s[n]) n++;
  char *r = malloc(n * 3 + 1);
  for (size_t i = 0; i < n; i++) {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80) r[o++] = c;
    else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 0x3F); r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
  }
  r[o] = 0;
  return r;
}

static void class_dir(char *out, size_t size, const char *cls) {
  const char *root = getenv("SPOOLER_DIR");
  if (root && *root) snprintf(out, size, "%s/%s", root, cls);
  else {
    const char *tmp = getenv("TMPDIR");
    snprintf(out, size, "%s/spooler/%s", tmp && *tmp ? tmp : "/tmp", cls);
  }
}

/* Ruta de la instancia de nombre 'name' (sin distinguir mayusculas; los drivers se comparan
   hasta la coma), o NULL si no existe */
static char *find(const char *cls, const char *name, int cut_comma) {
  char dir[4096];
  class_dir(dir, sizeof dir, cls);
  DIR *d = opendir(dir);
  char *found = NULL;
  if (!d) return NULL;
  for (struct dirent *e; !found && (e = readdir(d));) {
    size_t len = cut_comma && strchr(e->d_name, ',') ? (size_t)(strchr(e->d_name, ',') - e->d_name) : strlen(e->d_name);
    if (e->d_name[0] != '.' && len == strlen(name) && strncasecmp(e->d_name, name, len) == 0) {
      found = malloc(strlen(dir) + strlen(e->d_name) + 2);
      sprintf(found, "%s/%s", dir, e->d_name);
    }
  }
  closedir(d);
  return found;
}

static int exists(const char *cls, const char *name, int cut_comma) {
  char *p = find(cls, name, cut_comma);
  int found = p != NULL;
  free(p);
  return found;
}

static void *fail(int code) { errno = code; return NULL; }

void *AddPrinter(const uint16_t *pName, uint32_t Level, PRINTER_INFO_2 *p) {
  (void)pName; (void)Level;
  char *name = utf8(p->pPrinterName), *driver = utf8(p->pDriverName), *port = utf8(p->pPortName), *path = NULL;
  int err = exists("Win32_Printer", name, 0) ? ERROR_PRINTER_ALREADY_EXISTS
          : !exists("Win32_PrinterDriver", driver, 1) ? ERROR_UNKNOWN_PRINTER_DRIVER
          : !exists("Win32_TCPIPPrinterPort", port, 0) ? ERROR_UNKNOWN_PORT : 0;
  if (!err) {
    char dir[4096];
    class_dir(dir, sizeof dir, "Win32_Printer");
    mkdir(dir, 0777);
    path = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(path, "%s/%s", dir, name);
    FILE *f = fopen(path, "w");
    if (f) { fprintf(f, "DriverName=%s\nPortName=%s\n", driver, port); fclose(f); }
    else { err = errno; free(path); path = NULL; }
  }
  free(name); free(driver); free(port);
  return err ? fail(err) : path;
}

int OpenPrinter(const uint16_t *pPrinterName, void **phPrinter, void *pDefault) {
  (void)pDefault;
  char *name = utf8(pPrinterName), *path = find("Win32_Printer", name, 0);
  free(name);
  *phPrinter = path;
  if (!path) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
  return 1;
}

int DeletePrinter(void *hPrinter) {
  if (!hPrinter || remove((char *)hPrinter) != 0) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
  return 1;
}

int ClosePrinter(void *hPrinter) {
  free(hPrinter);
  return 1;
}
