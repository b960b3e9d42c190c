/*
 * Stand-in for Windows' advapi32.dll, for running the program under Mono on Linux.
 * It holds the five advapi32 calls that src/NativeMethods.cs declares, and the
 * kernel32 CloseHandle for the token. Privileges are always granted. Mono's
 * file-backed registry keeps HKEY_USERS as the folder Users/ under
 * MONO_REGISTRY_PATH, one lower-cased folder per key; here a hive file is a tar
 * archive of such a key folder, unpacked by RegLoadKey and packed back by RegUnLoadKey.
 * Build: gcc -shared -fPIC -o stubs/libadvapi32.so stubs/advapi32.c
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BADDB 1009
#define ERROR_REGISTRY_IO_FAILED 1016

#define TOKEN_HANDLE ((void *)0x70CE)

extern char **environ;

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;
typedef struct { uint32_t PrivilegeCount; LUID Luid; uint32_t Attributes; } TOKEN_PRIVILEGES;

/* A hive loaded here: the key folder and the file it was unpacked from. */
typedef struct Hive { char *dir; char *file; struct Hive *next; } Hive;
static Hive *hives;

/*
 * Mono looks up kernel32.dll calls in its own process rather than in a library, so once
 * loaded this library makes its symbols global, where Mono finds CloseHandle.
 */
__attribute__((constructor)) static void make_global(void)
{
    Dl_info self;
    if (dladdr((void *)make_global, &self))
        dlopen(self.dli_fname, RTLD_NOW | RTLD_GLOBAL | RTLD_NOLOAD);
}

int CloseHandle(void *handle)
{
    return handle == TOKEN_HANDLE;
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    *token = TOKEN_HANDLE;
    return 1;
}

int LookupPrivilegeValue(const char *system, const char *name, LUID *luid)
{
    if (strcmp(name, "SeBackupPrivilege") == 0)
        luid->LowPart = 17;
    else if (strcmp(name, "SeRestorePrivilege") == 0)
        luid->LowPart = 18;
    else
        return 0;
    luid->HighPart = 0;
    return 1;
}

int AdjustTokenPrivileges(void *token, int disableAll, TOKEN_PRIVILEGES *newState,
                          uint32_t bufferLength, void *previousState, void *returnLength)
{
    return token == TOKEN_HANDLE;
}

/* UTF-16 from Mono to a newly allocated UTF-8 string, lower-cased when asked. */
static char *utf8(const uint16_t *s, int lower)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = lower ? tolower(c) : c;
        else if (c < 0x800)
            *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else
            *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F),
            *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return out;
}

/* The folder of HKEY_USERS\subKey, or NULL when MONO_REGISTRY_PATH is unset. */
static char *key_dir(const uint16_t *subKey)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    if (!root || !*root)
        return NULL;
    char *name = utf8(subKey, 1);
    char *dir = malloc(strlen(root) + strlen(name) + 8);
    sprintf(dir, "%s/Users/%s", root, name);
    free(name);
    return dir;
}

/* Runs a program found on PATH and tells whether it exited with 0. */
static int run(char *const argv[])
{
    pid_t pid;
    int status;
    if (posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) != 0)
        return 0;
    return waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

static void remove_dir(char *dir)
{
    char *argv[] = { "rm", "-rf", "--", dir, NULL };
    run(argv);
}

int RegLoadKey(void *hKey, const uint16_t *subKey, const uint16_t *file)
{
    char *dir = key_dir(subKey);
    if (!dir)
        return ERROR_INVALID_PARAMETER;
    char *path = utf8(file, 0);
    if (access(path, F_OK) != 0) {
        free(dir);
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    char *mkdir_argv[] = { "mkdir", "-p", "--", dir, NULL };
    char *tar_argv[] = { "tar", "-xf", path, "-C", dir, NULL };
    if (!run(mkdir_argv) || !run(tar_argv)) {
        remove_dir(dir);
        free(dir);
        free(path);
        return ERROR_BADDB;
    }
    Hive *hive = malloc(sizeof *hive);
    hive->dir = dir;
    hive->file = path;
    hive->next = hives;
    hives = hive;
    return ERROR_SUCCESS;
}

int RegUnLoadKey(void *hKey, const uint16_t *subKey)
{
    char *dir = key_dir(subKey);
    if (!dir)
        return ERROR_INVALID_PARAMETER;
    Hive **link = &hives;
    while (*link && strcmp((*link)->dir, dir) != 0)
        link = &(*link)->next;
    free(dir);
    Hive *hive = *link;
    if (!hive)
        return ERROR_INVALID_PARAMETER;
    char *tar_argv[] = { "tar", "-cf", hive->file, "-C", hive->dir, ".", NULL };
    if (!run(tar_argv))
        return ERROR_REGISTRY_IO_FAILED;
    remove_dir(hive->dir);
    *link = hive->next;
    free(hive->dir);
    free(hive->file);
    free(hive);
    return ERROR_SUCCESS;
}
