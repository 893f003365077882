/*
 * Stand-in for the Windows desktop, for running BingDailyImage off Windows: the one call of
 * user32.dll that the program makes. SystemParametersInfo(SPI_SETDESKWALLPAPER, ...) records the
 * path it is given as the current wallpaper in ~/.wallpaper; nothing is shown.
 *
 * Built by setup.sh into libuser32.so, which Mono finds on LD_LIBRARY_PATH for "user32.dll".
 */
#include <stdio.h>
#include <stdlib.h>

#define SPI_SETDESKWALLPAPER 20

int SystemParametersInfo(int action, int param, const char *value, int flags)
{
    char path[4096];
    FILE *record;

    if (action != SPI_SETDESKWALLPAPER || value == NULL)
        return 0;

    snprintf(path, sizeof path, "%s/.wallpaper", getenv("HOME") ? getenv("HOME") : ".");
    record = fopen(path, "w");
    if (record == NULL)
        return 0;
    fprintf(record, "%s\n", value);
    return fclose(record) == 0;
}

int SystemParametersInfoA(int action, int param, const char *value, int flags)
{
    return SystemParametersInfo(action, param, value, flags);
}
