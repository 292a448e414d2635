/* Stand-in for kernel32's INI file functions (GetPrivateProfileString, WritePrivateProfileString,
 * GetPrivateProfileSectionNames), which this system lacks; built as libkernel32.so beside each
 * program. Windows' rules: section and key names are case-insensitive and blanks around names and
 * values do not count, lines starting with ';' are comments, the default is returned when the key
 * is absent, values are cut to the buffer, and section names come as a double-NUL list. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **line; int count; } ini_t;

static char *trim(char *s)
{
    char *e;
    while (isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

static void ini_load(const char *path, ini_t *ini)
{
    char buf[65536];
    FILE *f = fopen(path, "r");
    ini->line = NULL;
    ini->count = 0;
    if (!f) return;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = '\0';
        ini->line = realloc(ini->line, (ini->count + 1) * sizeof(char *));
        ini->line[ini->count++] = strdup(buf);
    }
    fclose(f);
}

static void ini_free(ini_t *ini)
{
    int i;
    for (i = 0; i < ini->count; i++) free(ini->line[i]);
    free(ini->line);
}

/* The name of the section that the line opens, or NULL (the result is to be freed) */
static char *section_of(const char *line)
{
    char *copy = strdup(line), *s = trim(copy), *end, *name = NULL;
    if (*s == '[' && (end = strchr(s, ']')) != NULL) {
        *end = '\0';
        name = strdup(trim(s + 1));
    }
    free(copy);
    return name;
}

/* Whether the line sets the key; its value, trimmed, goes to value (to be freed) when asked */
static int is_key(const char *line, const char *key, char **value)
{
    char *copy = strdup(line), *s = trim(copy), *eq = strchr(s, '=');
    int found = 0;
    if (*s != ';' && eq != NULL) {
        *eq = '\0';
        found = strcasecmp(trim(s), key) == 0;
        if (found && value) *value = strdup(trim(eq + 1));
    }
    free(copy);
    return found;
}

/* Lines [first, last) of the section, first being its header; -1 when it is absent */
static int find_section(ini_t *ini, const char *section, int *last)
{
    int i, first = -1;
    for (i = 0; i < ini->count; i++) {
        char *name = section_of(ini->line[i]);
        if (name != NULL) {
            if (first >= 0) { free(name); break; }
            if (strcasecmp(name, section) == 0) first = i;
        }
        free(name);
    }
    *last = i;
    return first;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    ini_t ini;
    int i, last, first, len;
    char *value = NULL, *result;
    if (size <= 0) return 0;
    ini_load(path, &ini);
    first = find_section(&ini, section, &last);
    for (i = first + 1; first >= 0 && i < last && value == NULL; i++)
        is_key(ini.line[i], key, &value);
    ini_free(&ini);
    if (value == NULL) value = strdup(def ? def : "");
    result = trim(value);
    len = strlen(result);
    if (len >= 2 && (result[0] == '"' || result[0] == '\'') && result[len - 1] == result[0]) {
        result[len - 1] = '\0';
        result++;
        len -= 2;
    }
    if (len > size - 1) len = size - 1;
    memcpy(ret, result, len);
    ret[len] = '\0';
    free(value);
    return len;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *path)
{
    ini_t ini;
    int i, last, first, at = -1, ok;
    char *text = NULL;
    FILE *f;
    ini_load(path, &ini);
    first = find_section(&ini, section, &last);
    if (key != NULL && value != NULL) {
        text = malloc(strlen(key) + strlen(value) + 2);
        sprintf(text, "%s=%s", key, value);
    }
    f = fopen(path, "w");
    if (!f) { ini_free(&ini); free(text); return 0; }
    if (first >= 0 && key != NULL) {
        for (i = first + 1; i < last && at < 0; i++)
            if (is_key(ini.line[i], key, NULL)) at = i;
        if (at < 0 && text != NULL)            /* a new key goes after the last line of the section */
            for (at = last; at - 1 > first && *trim(ini.line[at - 1]) == '\0'; at--) ;
    }
    for (i = 0; i <= ini.count; i++) {
        if (i == at && text != NULL) fprintf(f, "%s\r\n", text);
        if (i == ini.count) break;
        if (first >= 0 && (key == NULL ? (i >= first && i < last) : i == at && is_key(ini.line[i], key, NULL)))
            continue;                          /* the deleted section, or the replaced or deleted key */
        fprintf(f, "%s\r\n", ini.line[i]);
    }
    if (first < 0 && text != NULL) fprintf(f, "[%s]\r\n%s\r\n", section, text);
    ok = fclose(f) == 0;
    ini_free(&ini);
    free(text);
    return ok;
}

int GetPrivateProfileSectionNames(char *ret, int size, const char *path)
{
    ini_t ini;
    int i, used = 0;
    if (size < 2) return 0;
    ini_load(path, &ini);
    for (i = 0; i < ini.count; i++) {
        char *name = section_of(ini.line[i]);
        if (name != NULL && used + (int)strlen(name) + 2 <= size) {
            strcpy(ret + used, name);
            used += strlen(name) + 1;
        }
        free(name);
    }
    ini_free(&ini);
    ret[used] = '\0';
    return used;
}
