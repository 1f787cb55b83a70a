/* Stand-in for Windows' kernel32 INI calls (GetPrivateProfileString, WritePrivateProfileString)
 * that Operini imports, built as libkernel32.so for Mono. Sections and keys match without case;
 * backslashes in the path are taken as slashes. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *buf;
    long n;
    if (!f)
        return strdup("");
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    buf = calloc(n + 1, 1);
    fread(buf, 1, n, f);
    fclose(f);
    return buf;
}

static char *unix_path(const char *path)
{
    char *p = strdup(path), *c;
    for (c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

/* s..e trimmed of white space equals name, without case */
static int same(const char *s, const char *e, const char *name)
{
    while (s < e && isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) e--;
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

/* Walks the lines of text; for the line holding key in section, sets *val to its value.
 * Returns the offset where a new key line goes (after the section's last line), or -1 when there
 * is no such section. *line and *line_end give the key's line when found. */
static long find(const char *text, const char *section, const char *key,
                 const char **line, const char **line_end)
{
    const char *p = text, *eol, *eq;
    long insert = -1;
    int in_section = 0;
    *line = NULL;
    while (*p) {
        eol = strchr(p, '\n');
        if (!eol)
            eol = p + strlen(p);
        const char *s = p;
        while (s < eol && isspace((unsigned char)*s)) s++;
        if (*s == '[') {
            const char *close = memchr(s, ']', eol - s);
            in_section = close && same(s + 1, close, section);
        } else if (in_section && (eq = memchr(s, '=', eol - s)) && same(s, eq, key)) {
            *line = p;
            *line_end = eol;
        }
        if (in_section && s < eol)
            insert = (*eol ? eol + 1 : eol) - text;
        p = *eol ? eol + 1 : eol;
    }
    return insert;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retval, int size, const char *path)
{
    char *file = unix_path(path), *text = read_all(file);
    const char *line, *line_end, *v;
    int n;
    find(text, section, key, &line, &line_end);
    if (line) {
        v = memchr(line, '=', line_end - line) + 1;
        while (v < line_end && isspace((unsigned char)*v)) v++;
        while (line_end > v && isspace((unsigned char)line_end[-1])) line_end--;
    } else {
        v = def ? def : "";
        line_end = v + strlen(v);
    }
    n = line_end - v < size - 1 ? line_end - v : size - 1;
    memcpy(retval, v, n);
    retval[n] = 0;
    free(text);
    free(file);
    return n;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *file = unix_path(path), *text = read_all(file);
    const char *line, *line_end;
    long insert = find(text, section, key, &line, &line_end);
    FILE *f = fopen(file, "wb");
    free(file);
    if (!f) {
        free(text);
        return 0;
    }
    if (line) {
        fwrite(text, 1, line - text, f);
        fprintf(f, "%s=%s", key, val);
        fputs(line_end, f);
    } else if (insert >= 0) {
        fwrite(text, 1, insert, f);
        if (insert > 0 && text[insert - 1] != '\n')
            fputs("\n", f);
        fprintf(f, "%s=%s\n", key, val);
        fputs(text + insert, f);
    } else {
        fputs(text, f);
        if (*text && text[strlen(text) - 1] != '\n')
            fputs("\n", f);
        fprintf(f, "[%s]\n%s=%s\n", section, key, val);
    }
    fclose(f);
    free(text);
    return 1;
}
