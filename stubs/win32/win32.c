/*
 * Stand-in for the Windows host's kernel32 and winspool.drv, built into libkernel32.so and
 * libwinspool.drv.so. Only the functions the installer calls: the profile (INI) readers, read
 * through libiniparser, and the print spooler's printer port, read from the [Devices] section of
 * %windir%\win.ini ("<printer name>=winspool,<port>").
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <iniparser/iniparser.h>

static dictionary *load_ini(const char *path)
{
    char unix_path[4096];
    size_t i;

    for (i = 0; path[i] && i < sizeof unix_path - 1; i++)
        unix_path[i] = path[i] == '\\' ? '/' : path[i];
    unix_path[i] = '\0';
    return iniparser_load(unix_path);
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    char entry[1024];
    dictionary *ini = load_ini(path);
    const char *value;
    int n;

    snprintf(entry, sizeof entry, "%s:%s", section, key);
    value = ini ? iniparser_getstring(ini, entry, def) : def;
    if (value == NULL)
        value = "";
    n = strlen(value);
    if (n > size - 1)
        n = size - 1;
    memcpy(ret, value, n);
    ret[n] = '\0';
    if (ini)
        iniparser_freedict(ini);
    return n;
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char entry[1024];
    dictionary *ini = load_ini(path);
    int value;

    if (ini == NULL)
        return def;
    snprintf(entry, sizeof entry, "%s:%s", section, key);
    value = iniparser_getint(ini, entry, def);
    iniparser_freedict(ini);
    return value;
}

/* PRINTER_INFO_2 as GetPrinterW fills it: thirteen pointers, then eight 32-bit values. */
struct printer_info_2 {
    void *server_name, *printer_name, *share_name;
    uint16_t *port_name;
    void *others[9];
    uint32_t values[8];
};

/* The printer handle is the port named for the printer in win.ini. Mono passes the name as UTF-8. */
int OpenPrinter(const char *name, char **printer, void *defaults)
{
    char path[4096], entry[1024];
    const char *value, *comma;
    dictionary *ini;

    *printer = NULL;
    snprintf(entry, sizeof entry, "Devices:%s", name);
    snprintf(path, sizeof path, "%s\\win.ini", getenv("windir") ? getenv("windir") : "");
    ini = load_ini(path);
    if (ini == NULL)
        return 0;
    value = iniparser_getstring(ini, entry, NULL);
    comma = value ? strchr(value, ',') : NULL;
    if (comma)
        *printer = strdup(comma + 1);
    iniparser_freedict(ini);
    return *printer != NULL;
}

int ClosePrinter(char *printer)
{
    free(printer);
    return 1;
}

/* Level 2 only. A buffer too small (or none) fails and reports the size needed in *needed. */
int GetPrinterW(char *printer, int level, unsigned char *buffer, int size, int *needed)
{
    struct printer_info_2 *info = (struct printer_info_2 *)buffer;
    size_t i, length;

    *needed = 0;
    if (printer == NULL || level != 2)
        return 0;
    length = strlen(printer);
    *needed = sizeof *info + (length + 1) * sizeof(uint16_t);
    if (buffer == NULL || size < *needed)
        return 0;
    memset(info, 0, sizeof *info);
    info->port_name = (uint16_t *)(info + 1);
    /* The wide call returns the port, an ASCII name, as UTF-16. */
    for (i = 0; i <= length; i++)
        info->port_name[i] = (unsigned char)printer[i];
    return 1;
}
