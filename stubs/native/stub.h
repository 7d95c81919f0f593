/* Shared by the native stand-ins: the stand-in home ($BELMEFEN_STUB_HOME, default
   ~/.belmefen-stubs), UTF-16 text, and the device list in devices.txt (one device a line:
   instance id, enabled or disabled, description, tab-separated; copied first from
   stubs/state/devices.txt). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

static void stub_home(char *out, size_t size) {
    const char *home = getenv("BELMEFEN_STUB_HOME");
    if (home && *home) snprintf(out, size, "%s", home);
    else snprintf(out, size, "%s/.belmefen-stubs", getenv("HOME") ? getenv("HOME") : ".");
    mkdir(out, 0755);
}

/* UTF-16 to UTF-8; returns the number of UTF-16 units read, the terminating NUL included. */
static size_t to_utf8(const uint16_t *in, char *out, size_t size) {
    size_t i = 0, o = 0;
    for (; in[i]; i++) {
        uint32_t c = in[i];
        if (c >= 0xD800 && c < 0xDC00 && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
        if (o + 5 >= size) break;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return i + 1;
}

/* UTF-8 to UTF-16; returns the number of units written, the terminating NUL included. */
static size_t to_utf16(const char *in, uint16_t *out, size_t units) {
    const unsigned char *s = (const unsigned char *)in;
    size_t o = 0;
    while (*s && o + 3 < units) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && *s) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (uint16_t)c;
    }
    out[o++] = 0;
    return o;
}

typedef struct { char id[512]; char state[16]; char description[512]; } device;

static void devices_path(char *out, size_t size) {
    char home[4096];
    stub_home(home, sizeof home);
    snprintf(out, size, "%s/devices.txt", home);
    struct stat st;
    if (stat(out, &st) == 0) return;
    Dl_info info;
    char sample[4096], line[2048];
    dladdr((void *)devices_path, &info);
    snprintf(sample, sizeof sample, "%s", info.dli_fname);
    *strrchr(sample, '/') = 0;
    strcat(sample, "/../state/devices.txt");
    FILE *from = fopen(sample, "r"), *to = fopen(out, "w");
    while (from && to && fgets(line, sizeof line, from)) fputs(line, to);
    if (from) fclose(from);
    if (to) fclose(to);
}

static int load_devices(device *list, int max) {
    char path[4096], line[2048];
    int count = 0;
    devices_path(path, sizeof path);
    FILE *file = fopen(path, "r");
    while (file && count < max && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *state = strchr(line, '\t'), *description = state ? strchr(state + 1, '\t') : NULL;
        if (!description) continue;
        *state++ = 0; *description++ = 0;
        snprintf(list[count].id, sizeof list[count].id, "%s", line);
        snprintf(list[count].state, sizeof list[count].state, "%s", state);
        snprintf(list[count].description, sizeof list[count].description, "%s", description);
        count++;
    }
    if (file) fclose(file);
    return count;
}

static void save_devices(const device *list, int count) {
    char path[4096];
    devices_path(path, sizeof path);
    FILE *file = fopen(path, "w");
    for (int i = 0; file && i < count; i++) fprintf(file, "%s\t%s\t%s\n", list[i].id, list[i].state, list[i].description);
    if (file) fclose(file);
}
