/*
 * Stand-in for the one kernel32.dll function that the three services import:
 * GetPrivateProfileString, which reads a key of an INI file. Windows has it; this machine does not.
 * Built into stubs/kernel32.so by stubs/start and loaded with LD_PRELOAD, where Mono finds it.
 * A backslash in the path is a separator, as on Windows; sections and keys match without regard
 * to case; a missing file, section or key gives the default.
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *buffer, int size)
{
    int n = (int)strlen(value);
    if (size <= 0)
        return 0;
    if (n > size - 1)
        n = size - 1;
    memcpy(buffer, value, n);
    buffer[n] = '\0';
    return n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char path[4096];
    char line[4096];
    char *p;
    int in_section = 0;
    FILE *f;

    snprintf(path, sizeof(path), "%s", file ? file : "");
    for (p = path; *p; p++)
        if (*p == '\\')
            *p = '/';

    f = fopen(path, "r");
    if (f != NULL)
    {
        while (fgets(line, sizeof(line), f) != NULL)
        {
            char *s = trim(line);
            char *eq;
            if (*s == '[')
            {
                char *close = strchr(s, ']');
                if (close != NULL)
                    *close = '\0';
                in_section = strcasecmp(trim(s + 1), section) == 0;
                continue;
            }
            if (!in_section || *s == ';' || (eq = strchr(s, '=')) == NULL)
                continue;
            *eq = '\0';
            if (strcasecmp(trim(s), key) == 0)
            {
                fclose(f);
                return copy_out(trim(eq + 1), buffer, size);
            }
        }
        fclose(f);
    }
    return copy_out(def ? def : "", buffer, size);
}
