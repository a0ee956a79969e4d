/*
 * Sustituto nativo para Mono (Linux) de las llamadas de Windows que el programa hace:
 *  - winspool.drv: la cola de impresión. Las "impresoras" son las subcarpetas de la carpeta
 *    que indica la variable de entorno ZALRAFEN_IMPRESORAS; cada documento se escribe, byte
 *    por byte, como un archivo nuevo (000001.prn, 000002.prn, ...) en la carpeta de su
 *    impresora. Una impresora que no existe hace fallar OpenPrinter.
 *  - user32.dll SendMessageW y dwmapi.dll DwmSetWindowAttribute: no hacen nada y devuelven 0.
 * Se enlaza con <dllmap> en App.config; en Windows no se usa.
 */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    char carpeta[4096];
    FILE *documento;
} impresora;

typedef struct {
    wchar16 *nombre;
    wchar16 *servidor;
    uint32_t atributos;
} info_impresora4;

static const char *raiz(void) {
    const char *r = getenv("ZALRAFEN_IMPRESORAS");
    return r && *r ? r : NULL;
}

/* UTF-16 a UTF-8 (plano básico; los sustitutos se copian como '?'). */
static void a_utf8(const wchar16 *w, char *salida, size_t tamano) {
    size_t n = 0;
    for (; w && *w && n + 4 < tamano; w++) {
        unsigned c = *w;
        if (c >= 0xD800 && c <= 0xDFFF) c = '?';
        if (c < 0x80) salida[n++] = (char)c;
        else if (c < 0x800) { salida[n++] = (char)(0xC0 | c >> 6); salida[n++] = (char)(0x80 | (c & 0x3F)); }
        else {
            salida[n++] = (char)(0xE0 | c >> 12);
            salida[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            salida[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    salida[n] = 0;
}

/* UTF-8 a UTF-16; devuelve cuántas unidades escribió, sin contar el cero final. */
static size_t a_utf16(const char *s, wchar16 *salida) {
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        if (salida) salida[n] = (wchar16)c;
        n++;
    }
    if (salida) salida[n] = 0;
    return n;
}

static int es_carpeta(const char *ruta) {
    struct stat st;
    return stat(ruta, &st) == 0 && S_ISDIR(st.st_mode);
}

int EnumPrintersW(uint32_t banderas, wchar16 *nombre, uint32_t nivel, unsigned char *buffer,
                  uint32_t tamano, uint32_t *necesario, uint32_t *cuantas) {
    (void)banderas; (void)nombre;
    *necesario = 0;
    *cuantas = 0;
    if (nivel != 4) { errno = EINVAL; return 0; }
    const char *r = raiz();
    DIR *d = r ? opendir(r) : NULL;
    if (!d) return 1;
    char nombres[256][256];
    uint32_t total = 0, texto = 0;
    struct dirent *e;
    while ((e = readdir(d)) && total < 256) {
        char ruta[4096];
        if (e->d_name[0] == '.') continue;
        snprintf(ruta, sizeof ruta, "%s/%s", r, e->d_name);
        if (!es_carpeta(ruta)) continue;
        snprintf(nombres[total], sizeof nombres[total], "%s", e->d_name);
        texto += (uint32_t)(a_utf16(nombres[total], NULL) + 1) * sizeof(wchar16);
        total++;
    }
    closedir(d);
    *necesario = total * (uint32_t)sizeof(info_impresora4) + texto;
    if (!buffer || tamano < *necesario) { errno = ENOBUFS; return 0; }
    info_impresora4 *infos = (info_impresora4 *)buffer;
    wchar16 *cadenas = (wchar16 *)(buffer + total * sizeof(info_impresora4));
    for (uint32_t i = 0; i < total; i++) {
        infos[i].nombre = cadenas;
        infos[i].servidor = NULL;
        infos[i].atributos = 0;
        cadenas += a_utf16(nombres[i], cadenas) + 1;
    }
    *cuantas = total;
    return 1;
}

int OpenPrinterW(const wchar16 *nombre, void **manija, void *predeterminados) {
    (void)predeterminados;
    char utf8[1024];
    const char *r = raiz();
    *manija = NULL;
    a_utf8(nombre, utf8, sizeof utf8);
    if (!r || !*utf8 || strchr(utf8, '/') || utf8[0] == '.') { errno = ENOENT; return 0; }
    impresora *p = calloc(1, sizeof *p);
    if (!p) return 0;
    snprintf(p->carpeta, sizeof p->carpeta, "%s/%s", r, utf8);
    if (!es_carpeta(p->carpeta)) { free(p); errno = ENOENT; return 0; }
    *manija = p;
    return 1;
}

uint32_t StartDocPrinterW(impresora *p, uint32_t nivel, void *info) {
    (void)nivel; (void)info;
    if (!p || p->documento) { errno = EBADF; return 0; }
    for (uint32_t n = 1; n < 1000000; n++) {
        char ruta[4200];
        snprintf(ruta, sizeof ruta, "%s/%06u.prn", p->carpeta, n);
        int fd = open(ruta, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (fd >= 0) { p->documento = fdopen(fd, "wb"); return p->documento ? n : 0; }
        if (errno != EEXIST) return 0;
    }
    return 0;
}

int StartPagePrinter(impresora *p) { return p && p->documento ? 1 : 0; }

int WritePrinter(impresora *p, const void *datos, uint32_t cuantos, uint32_t *escritos) {
    *escritos = 0;
    if (!p || !p->documento) { errno = EBADF; return 0; }
    *escritos = (uint32_t)fwrite(datos, 1, cuantos, p->documento);
    return *escritos == cuantos;
}

int EndPagePrinter(impresora *p) { return p && p->documento ? 1 : 0; }

int EndDocPrinter(impresora *p) {
    if (!p || !p->documento) { errno = EBADF; return 0; }
    int ok = fclose(p->documento) == 0;
    p->documento = NULL;
    return ok;
}

int ClosePrinter(impresora *p) {
    if (!p) return 0;
    if (p->documento) fclose(p->documento);
    free(p);
    return 1;
}

intptr_t SendMessageW(void *ventana, int mensaje, intptr_t w, const void *l) {
    (void)ventana; (void)mensaje; (void)w; (void)l;
    return 0;
}

int DwmSetWindowAttribute(void *ventana, int atributo, const void *valor, int tamano) {
    (void)ventana; (void)atributo; (void)valor; (void)tamano;
    return 0;
}
