/*
 * Stand-in for the one function of Windows' shlwapi.dll that the Updater calls, PathRelativePathTo.
 * The Updater's .exe.config maps shlwapi.dll to this library under Mono. Paths use this system's '/'.
 */
#include <string.h>

#define MAX_PATH 260
#define FILE_ATTRIBUTE_DIRECTORY 16

/* Length of the component that starts at p. */
static size_t component(const char *p)
{
    const char *end = strchr(p, '/');
    return end ? (size_t)(end - p) : strlen(p);
}

/* Steps over the component at p and the separators after it. */
static const char *next(const char *p)
{
    p += component(p);
    while (*p == '/')
        p++;
    return p;
}

int PathRelativePathTo(char *path, const char *from, int attrFrom, const char *to, int attrTo)
{
    char fromDir[MAX_PATH];
    char result[MAX_PATH] = "";
    const char *f, *t;
    size_t length;
    (void)attrTo;

    if (path == NULL || from == NULL || to == NULL || from[0] != '/' || to[0] != '/' || strlen(from) >= MAX_PATH)
        return 0;

    /* A file's relative path starts from its folder. */
    strcpy(fromDir, from);
    if (!(attrFrom & FILE_ATTRIBUTE_DIRECTORY)) {
        char *slash = strrchr(fromDir, '/');
        slash[slash == fromDir ? 1 : 0] = '\0';
    }

    /* Skip the components both paths share. */
    f = next(fromDir);
    t = next(to);
    while (*f && *t && component(f) == component(t) && strncmp(f, t, component(f)) == 0) {
        f = next(f);
        t = next(t);
    }

    /* Go up once for each component of the start folder left over, then down to the end path. */
    if (!*f)
        strcat(result, ".");
    for (; *f; f = next(f))
        strcat(result, *result ? "/.." : "..");
    length = strlen(result) + 1 + strlen(t);
    if (length >= MAX_PATH)
        return 0;
    if (*t) {
        strcat(result, "/");
        strcat(result, t);
    }

    strcpy(path, result);
    return 1;
}
