/* Stand-in for the two advapi32.dll registry calls that RegKeyReaderX64 makes, built into libadvapi32.so.
 * The registry is kept as files in the folder STUB_HOME names (read at each call; unset, the current directory):
 * registry/HKEY_LOCAL_MACHINE/<key, '\' as '/'>/<value name> holds a REG_SZ value, one trailing newline dropped;
 * registry/HKEY_CURRENT_USER/... the same. Strings cross as UTF-16. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234
#define REG_SZ 1

typedef uint16_t WCHAR;

static size_t convert(const char *to, const char *from, char *in, size_t length, char *out, size_t size)
{
    char *start = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &length, &out, &size);
    iconv_close(cd);
    return out - start;
}

/* Returns a new string: base, '/', then name in UTF-8 with each '\' as '/'. */
static char *join(const char *base, const WCHAR *name)
{
    size_t length = 0, size = strlen(base) + 2, i;
    char *path;
    while (name[length])
        length++;
    path = calloc(size + length * 3, 1);
    sprintf(path, "%s/", base);
    convert("UTF-8", "UTF-16LE", (char *)name, length * 2, path + size - 1, length * 3);
    for (i = size - 1; path[i]; i++)
        if (path[i] == '\\')
            path[i] = '/';
    return path;
}

/* The handle is the key's folder path, kept for the life of the process as RegKeyReaderX64 never closes it. */
int32_t RegOpenKeyExW(uintptr_t hKey, const WCHAR *subKey, uint32_t options, int32_t sam, uintptr_t *phkResult)
{
    char hive[4096];
    struct stat st;
    char *path;
    snprintf(hive, sizeof hive, "%s/registry/%s", getenv("STUB_HOME") ? getenv("STUB_HOME") : ".",
             hKey == 0x80000002 ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER");
    path = join(hive, subKey);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = (uintptr_t)path;
    return 0;
}

int32_t RegQueryValueExW(uintptr_t hKey, const WCHAR *valueName, int32_t reserved, uint32_t *type, WCHAR *data, int32_t *cbData)
{
    char text[8192], *path = join((const char *)hKey, valueName);
    WCHAR value[8193];
    FILE *file = fopen(path, "rb");
    size_t size, bytes;
    free(path);
    if (!file)
        return ERROR_FILE_NOT_FOUND;
    size = fread(text, 1, sizeof text, file);
    fclose(file);
    if (size > 0 && text[size - 1] == '\n')
        size--;
    bytes = convert("UTF-16LE", "UTF-8", text, size, (char *)value, sizeof value - 2);
    value[bytes / 2] = 0;
    bytes += 2;
    *type = REG_SZ;
    if (*cbData < (int32_t)bytes) {
        *cbData = (int32_t)bytes;
        return ERROR_MORE_DATA;
    }
    memcpy(data, value, bytes);
    *cbData = (int32_t)bytes;
    return 0;
}
