/* Stand-in for the Windows print spooler (winspool.drv) and kernel32's GetLastError, as the TPV kernel calls them
   (Kernel.Logic_Print in Printer.cs, Print.Logic_Print_Etiquetas): Mono maps them here through <dllmap> in Kernel.dll.config.
   Each printer is a file named after it, <name>.prn in the folder the program runs in (or <name>.prn where an absolute
   name points); every print job's RAW bytes are appended to it. A handle closed twice, or one never opened (0), is
   refused. Built by Tpv/Tpv.csproj with gcc into libwinspool.so. */
#include <stdio.h>
#include <stdint.h>

#define IMPRESORAS 64
static struct { intptr_t h; FILE *f; } abiertas[IMPRESORAS];
static intptr_t ultimo;

static FILE *fichero(intptr_t h)
{
	for (int i = 0; i < IMPRESORAS; i++)
		if (h && abiertas[i].h == h) return abiertas[i].f;
	return NULL;
}

int OpenPrinterA(const char *nombre, intptr_t *h, void *defecto)
{
	char ruta[4096];
	*h = 0;
	if (!nombre || !*nombre) return 0;
	snprintf(ruta, sizeof ruta, "%s.prn", nombre);
	for (int i = 0; i < IMPRESORAS; i++)
		if (!abiertas[i].h) {
			FILE *f = fopen(ruta, "ab");
			if (!f) return 0;
			abiertas[i].f = f;
			*h = abiertas[i].h = ++ultimo;
			return 1;
		}
	return 0;
}

int ClosePrinter(intptr_t h)
{
	for (int i = 0; i < IMPRESORAS; i++)
		if (h && abiertas[i].h == h) {
			fclose(abiertas[i].f);
			abiertas[i].h = 0;
			return 1;
		}
	return 0;
}

int StartDocPrinterA(intptr_t h, int nivel, void *documento) { return fichero(h) != NULL; }
int StartPagePrinter(intptr_t h) { return fichero(h) != NULL; }
int EndPagePrinter(intptr_t h) { return fichero(h) != NULL; }
int EndDocPrinter(intptr_t h) { FILE *f = fichero(h); return f && fflush(f) == 0; }

int WritePrinter(intptr_t h, const void *bytes, int cuantos, int *escritos)
{
	FILE *f = fichero(h);
	*escritos = f ? (int)fwrite(bytes, 1, cuantos, f) : 0;
	return f && *escritos == cuantos;
}

int GetLastError(void) { return 0; }
