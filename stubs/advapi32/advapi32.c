/* Stand-in for Windows' credential vault (advapi32's CredRead, CredWrite, CredDelete, CredFree):
 * one file a target under $HOME/.local/share/advapi32/, so a credential written in one launch is read in the next.
 * The record is laid out as DesktopSessionStore.NativeCredential; strings are UTF-16. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    uint32_t flags, type;
    uint16_t *target, *comment;
    uint32_t low, high;
    uint32_t length;
    uint8_t *bytes;
    uint32_t persist, count;
    void *attributes;
    uint16_t *alias, *user;
} Credential;

static size_t units(const uint16_t *text) {
    size_t n = 0;
    while (text && text[n]) n++;
    return n;
}

/* The file of a target: safe characters kept, every other UTF-16 unit written as %XXXX. */
static int path_of(const uint16_t *target, char *path, size_t size) {
    const char *home = getenv("HOME");
    int at = snprintf(path, size, "%s/.local/share/advapi32/", home ? home : ".");
    for (size_t i = 0; target[i] && at < (int)size - 6; i++) {
        uint16_t c = target[i];
        if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.' || c == '_')
            path[at++] = (char)c;
        else
            at += snprintf(path + at, size - at, "%%%04X", c);
    }
    path[at] = 0;
    return at < (int)size - 6;
}

static void make_folder(void) {
    char path[4096];
    const char *home = getenv("HOME");
    const char *parts[] = { "/.local", "/.local/share", "/.local/share/advapi32" };
    for (int i = 0; i < 3; i++) {
        snprintf(path, sizeof path, "%s%s", home ? home : ".", parts[i]);
        mkdir(path, 0700);
    }
}

int CredWrite(const Credential *credential, uint32_t flags) {
    char path[4096];
    if (!credential || !credential->target || !path_of(credential->target, path, sizeof path)) return 0;
    make_folder();
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    uint32_t user = (uint32_t)units(credential->user);
    fwrite(&credential->type, 4, 1, file);
    fwrite(&credential->persist, 4, 1, file);
    fwrite(&credential->length, 4, 1, file);
    fwrite(credential->bytes, 1, credential->length, file);
    fwrite(&user, 4, 1, file);
    fwrite(credential->user, 2, user, file);
    return fclose(file) == 0;
}

int CredRead(const uint16_t *name, uint32_t type, uint32_t flags, Credential **result) {
    char path[4096];
    uint32_t stored, persist, length, user;
    *result = NULL;
    if (!name || !path_of(name, path, sizeof path)) return 0;
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    int ok = fread(&stored, 4, 1, file) && fread(&persist, 4, 1, file) && fread(&length, 4, 1, file) && stored == type;
    size_t target = units(name);
    Credential *record = ok ? calloc(1, sizeof(Credential) + (target + 1) * 2 + length + 4) : NULL;
    if (record) {
        record->type = stored;
        record->persist = persist;
        record->length = length;
        record->target = (uint16_t *)(record + 1);
        memcpy(record->target, name, target * 2);
        record->bytes = (uint8_t *)(record->target + target + 1);
        ok = fread(record->bytes, 1, length, file) == length && fread(&user, 4, 1, file);
        record->user = ok ? calloc(user + 1, 2) : NULL;
        ok = ok && record->user && fread(record->user, 2, user, file) == user;
    }
    fclose(file);
    if (!ok) {
        if (record) free(record->user);
        free(record);
        return 0;
    }
    *result = record;
    return 1;
}

int CredDelete(const uint16_t *name, uint32_t type, uint32_t flags) {
    char path[4096];
    return name && path_of(name, path, sizeof path) && remove(path) == 0;
}

void CredFree(void *buffer) {
    Credential *record = buffer;
    if (record) free(record->user);
    free(record);
}
