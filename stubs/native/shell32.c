/* Stand-in for Windows shell32.dll: the two calls SafeFileSystem makes. The Recycle Bin is the
   folder $BELMEFEN_STUB_HOME/RecycleBin (default ~/.belmefen-stubs/RecycleBin). */
#include "stub.h"
#include <ftw.h>
#include <unistd.h>

/* SHFILEOPSTRUCTW as SafeFileSystem marshals it (natural alignment on x86-64 and arm64). */
typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40

static void bin_folder(char *out, size_t size) {
    char home[4096];
    stub_home(home, sizeof home);
    snprintf(out, size, "%s/RecycleBin", home);
    mkdir(out, 0755);
}

int SHFileOperationW(SHFILEOPSTRUCTW *op) {
    char bin[4096], path[4096], target[8192];
    if (!op || op->wFunc != FO_DELETE || !op->pFrom) return 0x78; /* unsupported operation */
    bin_folder(bin, sizeof bin);
    for (const uint16_t *from = op->pFrom; *from; ) {
        from += to_utf8(from, path, sizeof path);
        if (op->fFlags & FOF_ALLOWUNDO) {
            const char *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
            struct stat st;
            snprintf(target, sizeof target, "%s/%s", bin, name);
            for (int n = 1; lstat(target, &st) == 0; n++) snprintf(target, sizeof target, "%s/%d-%s", bin, n, name);
            if (rename(path, target) != 0) { op->fAnyOperationsAborted = 1; return 0x7C; }
        } else if (remove(path) != 0) { op->fAnyOperationsAborted = 1; return 0x7C; }
    }
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw) {
    (void)st; (void)flag;
    return ftw->level == 0 ? 0 : remove(path);
}

int SHEmptyRecycleBinW(void *hwnd, const uint16_t *root, unsigned int flags) {
    char bin[4096];
    (void)hwnd; (void)root; (void)flags;
    bin_folder(bin, sizeof bin);
    return nftw(bin, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 0 : (int)0x80004005;
}
