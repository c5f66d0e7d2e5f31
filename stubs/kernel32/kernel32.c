/*
 * Stand-in for the Win32 profile (INI file) functions of kernel32.dll, which Linux lacks:
 * GetPrivateProfileSection, GetPrivateProfileString and WritePrivateProfileString with their
 * Win32 meaning. Section and key names match case-insensitively; a missing file, section or
 * key gives the default; writing creates the file, the section or the key.
 * Mono maps "Kernel32.dll" to this library through the dllmap in the assembly's .config file.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096
#define LINE_LEN 2048

typedef struct { char *lines[MAX_LINES]; int count; } ini_t;

static void rstrip(char *s) {
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r' || isspace((unsigned char)s[n - 1]))) s[--n] = 0;
}

static char *lstrip(char *s) {
    while (*s && isspace((unsigned char)*s)) s++;
    return s;
}

static int load(const char *file, ini_t *ini) {
    char buf[LINE_LEN];
    FILE *f = fopen(file, "r");
    ini->count = 0;
    if (!f) return 0;
    while (ini->count < MAX_LINES && fgets(buf, sizeof buf, f)) {
        rstrip(buf);
        ini->lines[ini->count++] = strdup(buf);
    }
    fclose(f);
    return 1;
}

static void release(ini_t *ini) {
    for (int i = 0; i < ini->count; i++) free(ini->lines[i]);
    ini->count = 0;
}

/* Is this line the header of the named section? */
static int is_section(const char *line, const char *name) {
    const char *s = lstrip((char *)line);
    if (*s != '[') return 0;
    s++;
    const char *end = strchr(s, ']');
    if (!end) return 0;
    size_t n = (size_t)(end - s);
    return strlen(name) == n && strncasecmp(s, name, n) == 0;
}

static int is_any_section(const char *line) {
    return *lstrip((char *)line) == '[';
}

/* If line is "key=value" for this key, returns a pointer to the value, else NULL. */
static char *key_value(const char *line, const char *key) {
    char *s = lstrip((char *)line);
    char *eq = strchr(s, '=');
    if (!eq || *s == ';') return NULL;
    size_t n = (size_t)(eq - s);
    while (n > 0 && isspace((unsigned char)s[n - 1])) n--;
    if (strlen(key) != n || strncasecmp(s, key, n) != 0) return NULL;
    return lstrip(eq + 1);
}

static int find_section(ini_t *ini, const char *section) {
    for (int i = 0; i < ini->count; i++)
        if (is_section(ini->lines[i], section)) return i;
    return -1;
}

static int copy_out(const char *value, char *out, int size) {
    if (size <= 0) return 0;
    size_t n = strlen(value);
    if (n >= 2 && (value[0] == '"' || value[0] == '\'') && value[n - 1] == value[0]) { value++; n -= 2; }
    if ((int)n > size - 1) n = (size_t)(size - 1);
    memcpy(out, value, n);
    out[n] = 0;
    return (int)n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *out, int size,
                            const char *file) {
    ini_t ini;
    int result = -1;
    if (load(file, &ini) && section && key) {
        int start = find_section(&ini, section);
        for (int i = start + 1; start >= 0 && i < ini.count && !is_any_section(ini.lines[i]); i++) {
            char *v = key_value(ini.lines[i], key);
            if (v) { result = copy_out(v, out, size); break; }
        }
    }
    release(&ini);
    return result >= 0 ? result : copy_out(def ? def : "", out, size);
}

/* Fills out with "key=value\0...\0\0"; returns the count of characters copied, less the last null. */
int GetPrivateProfileSection(const char *section, char *out, int size, const char *file) {
    ini_t ini;
    int pos = 0;
    if (size < 2) return 0;
    if (load(file, &ini)) {
        int start = find_section(&ini, section);
        for (int i = start + 1; start >= 0 && i < ini.count && !is_any_section(ini.lines[i]); i++) {
            char *s = lstrip(ini.lines[i]);
            int n = (int)strlen(s);
            if (n == 0 || *s == ';') continue;
            if (pos + n + 2 > size) break;
            memcpy(out + pos, s, (size_t)n + 1);
            pos += n + 1;
        }
    }
    release(&ini);
    out[pos] = 0;
    if (pos == 0) out[1] = 0;
    return pos;
}

/* A NULL key deletes the section, a NULL value deletes the key. Returns nonzero on success. */
int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file) {
    ini_t ini;
    char buf[LINE_LEN];
    if (!section) return 0;
    load(file, &ini);
    int start = find_section(&ini, section);
    int end = start + 1;
    while (start >= 0 && end < ini.count && !is_any_section(ini.lines[end])) end++;
    int found = -1;
    for (int i = start + 1; start >= 0 && key && i < end; i++)
        if (key_value(ini.lines[i], key)) { found = i; break; }

    FILE *f = fopen(file, "w");
    if (!f) { release(&ini); return 0; }
    snprintf(buf, sizeof buf, "%s=%s", key ? key : "", value ? value : "");
    for (int i = 0; i < ini.count; i++) {
        if (start >= 0 && !key && i >= start && i < end) continue;    /* section deleted */
        if (i == found) {
            if (value) fprintf(f, "%s\r\n", buf);                   /* key replaced or deleted */
            continue;
        }
        fprintf(f, "%s\r\n", ini.lines[i]);
        if (key && value && found < 0 && start >= 0 && i == end - 1) fprintf(f, "%s\r\n", buf);
    }
    if (start < 0 && key && value) fprintf(f, "[%s]\r\n%s\r\n", section, buf);
    fclose(f);
    release(&ini);
    return 1;
}
