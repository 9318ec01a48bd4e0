/*
 * Shared part of the C stand-ins for the Win32 DLLs (libmpr.so, libnetapi32.so, libadvapi32.so,
 * libiphlpapi.so, libkernel32.so): the state folder named by SHAREMEDIC_STATE and its TAB-separated
 * files (users.tsv, groups.tsv, shares.tsv, creds.tsv, uses.tsv, policy.tsv), calls.log, the UTF-16
 * strings Mono hands to the W entry points, this PC's identity, Mono's file-backed registry and the
 * user rights secedit keeps, and the local logon check that LogonUserW and a connection to this PC
 * share. Included by each .c; everything here is static.
 */
#ifndef SM_STATE_H
#define SM_STATE_H
#pragma GCC diagnostic ignored "-Wunused-function"

#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef uint16_t WCHAR16;   /* a UTF-16 code unit as Mono marshals CharSet.Unicode */

/* ---- state folder */
static const char *sm_state(void)
{
    const char *s = getenv("SHAREMEDIC_STATE");
    struct stat st;
    if (!s || s[0] != '/' || stat(s, &st) != 0 || !S_ISDIR(st.st_mode)) {
        fprintf(stderr, "win32 stand-in: SHAREMEDIC_STATE does not name a state folder\n");
        return NULL;
    }
    return s;
}

/* ---- UTF-16 <-> UTF-8 */
static char *sm_u8(const WCHAR16 *w)
{
    size_t n = 0, i;
    char *o, *p;
    if (!w) return NULL;
    while (w[n]) n++;
    o = p = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return o;
}

/* UTF-8 -> UTF-16 into out (when not NULL) with a closing 0; returns the code units without it */
static size_t sm_u16(const char *s, WCHAR16 *out)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (out) { out[n] = (WCHAR16)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR16)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (WCHAR16)c;
            n++;
        }
    }
    if (out) out[n] = 0;
    return n;
}

/* ---- calls.log: one line per call, "<function> <arguments>" (passwords are never written) */
static void sm_log(const char *fmt, ...)
{
    const char *s = getenv("SHAREMEDIC_STATE");
    char path[4096], line[2048];
    va_list ap;
    FILE *f;
    if (!s || s[0] != '/') return;
    va_start(ap, fmt);
    vsnprintf(line, sizeof line, fmt, ap);
    va_end(ap);
    snprintf(path, sizeof path, "%s/calls.log", s);
    if ((f = fopen(path, "a"))) { fprintf(f, "%s\n", line); fclose(f); }
}

/* ---- TAB-separated files: one record per line, a missing file is empty */
#define SM_NF 8
typedef struct { char *f[SM_NF]; int nf; } sm_row;
typedef struct { sm_row *r; int n, cap; } sm_tab;

static const char *sm_field(const sm_row *r, int i) { return r && i < r->nf && r->f[i] ? r->f[i] : ""; }

static void sm_set(sm_row *r, int i, const char *v)
{
    free(r->f[i]);
    r->f[i] = strdup(v ? v : "");
    if (r->nf <= i) r->nf = i + 1;
}

static sm_row *sm_add(sm_tab *t)
{
    if (t->n == t->cap) {
        t->cap = t->cap ? t->cap * 2 : 16;
        t->r = realloc(t->r, t->cap * sizeof(sm_row));
    }
    memset(&t->r[t->n], 0, sizeof(sm_row));
    return &t->r[t->n++];
}

static void sm_del(sm_tab *t, int i)
{
    int k;
    for (k = 0; k < t->r[i].nf; k++) free(t->r[i].f[k]);
    memmove(&t->r[i], &t->r[i + 1], (t->n - i - 1) * sizeof(sm_row));
    t->n--;
}

static void sm_free(sm_tab *t)
{
    while (t->n > 0) sm_del(t, t->n - 1);
    free(t->r);
    t->r = NULL;
    t->cap = 0;
}

static sm_tab sm_read(const char *name)
{
    sm_tab t = { 0 };
    const char *s = sm_state();
    char path[4096], *line = NULL;
    size_t cap = 0;
    ssize_t len;
    FILE *f;
    if (!s) return t;
    snprintf(path, sizeof path, "%s/%s", s, name);
    if (!(f = fopen(path, "r"))) return t;
    while ((len = getline(&line, &cap, f)) >= 0) {
        char *p = line, *tab;
        sm_row *r;
        int i = 0;
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) line[--len] = 0;
        if (!len) continue;
        r = sm_add(&t);
        for (;;) {
            tab = strchr(p, '\t');
            if (tab) *tab = 0;
            if (i < SM_NF) sm_set(r, i++, p);
            if (!tab) break;
            p = tab + 1;
        }
    }
    free(line);
    fclose(f);
    return t;
}

/* rewrites the whole file: tmp + rename; 0 or -1 */
static int sm_write(const char *name, const sm_tab *t)
{
    const char *s = sm_state();
    char path[4096], tmp[4200];
    FILE *f;
    int i, k;
    if (!s) return -1;
    snprintf(path, sizeof path, "%s/%s", s, name);
    snprintf(tmp, sizeof tmp, "%s.%d.%ld.tmp", path, (int)getpid(), (long)syscall(SYS_gettid));
    if (!(f = fopen(tmp, "w"))) return -1;
    for (i = 0; i < t->n; i++) {
        for (k = 0; k < t->r[i].nf; k++) fprintf(f, "%s%s", k ? "\t" : "", sm_field(&t->r[i], k));
        fputc('\n', f);
    }
    if (fclose(f) != 0 || rename(tmp, path) != 0) { unlink(tmp); return -1; }
    return 0;
}

/* the row whose first field equals name (case-insensitively), or -1 */
static int sm_find(const sm_tab *t, const char *name)
{
    int i;
    for (i = 0; i < t->n; i++)
        if (strcasecmp(sm_field(&t->r[i], 0), name) == 0) return i;
    return -1;
}

/* policy.tsv: key<TAB>value */
static long sm_policy(const char *key, long def)
{
    sm_tab t = sm_read("policy.tsv");
    int i = sm_find(&t, key);
    long v = i >= 0 && *sm_field(&t.r[i], 1) ? strtol(sm_field(&t.r[i], 1), NULL, 10) : def;
    sm_free(&t);
    return v;
}

/* ---- this PC: 127.0.0.1, localhost, the host name (Environment.MachineName), SHAREMEDIC_SELF_IPS */
static int sm_is_self(const char *host)
{
    char name[256] = "", *dot, ips[1024], *tok, *save;
    const char *env = getenv("SHAREMEDIC_SELF_IPS");
    if (!strcasecmp(host, "127.0.0.1") || !strcasecmp(host, "localhost")) return 1;
    gethostname(name, sizeof name - 1);
    if (name[0] && !strcasecmp(host, name)) return 1;
    if ((dot = strchr(name, '.'))) { *dot = 0; if (!strcasecmp(host, name)) return 1; }
    snprintf(ips, sizeof ips, "%s", env ? env : "");
    for (tok = strtok_r(ips, " \t", &save); tok; tok = strtok_r(NULL, " \t", &save))
        if (!strcasecmp(host, tok)) return 1;
    return 0;
}

/* the account name without a "PC\" prefix or an "@domain" suffix */
static const char *sm_account(const char *user, char *buf, size_t n)
{
    const char *b = strrchr(user, '\\');
    char *at;
    snprintf(buf, n, "%s", b ? b + 1 : user);
    if ((at = strchr(buf, '@'))) *at = 0;
    return buf;
}

/* the login user (Environment.UserName) */
static const char *sm_login_user(void)
{
    const char *u = getenv("USER");
    return u && *u ? u : "";
}

/* ---- Mono's registry: HKLM is $MONO_REGISTRY_PATH/LocalMachine/<key path, lower case>/values.xml */
static long sm_reg_int(const char *key, const char *value, long def)
{
    const char *base = getenv("MONO_REGISTRY_PATH");
    char path[4096], *buf = NULL, *p, want[256];
    long v = def;
    size_t n = 0;
    FILE *f;
    if (!base) return def;
    snprintf(path, sizeof path, "%s/LocalMachine/%s/values.xml", base, key);
    if (!(f = fopen(path, "r"))) return def;
    if (getdelim(&buf, &n, 0, f) < 0) { fclose(f); free(buf); return def; }
    fclose(f);
    snprintf(want, sizeof want, "name=\"%s\"", value);
    for (p = buf; (p = strcasestr(p, want)); p += strlen(want)) {
        char *gt = strchr(p, '>'), *end;
        if (!gt) break;
        v = strtol(gt + 1, &end, 10);
        if (end == gt + 1) v = def;
        break;
    }
    free(buf);
    return v;
}

/* ---- user rights that secedit keeps: $S/secedit/rights.inf (UTF-16LE with BOM) */
/* 1 when the account (or Everyone, or Guests for the Guest account) is listed under right */
static int sm_right_lists(const char *right, const char *user)
{
    const char *s = sm_state();
    char path[4096], *text, *line, *save, *p;
    WCHAR16 *w;
    long size;
    int hit = 0, guest = !strcasecmp(user, "Guest");
    FILE *f;
    if (!s) return 0;
    snprintf(path, sizeof path, "%s/secedit/rights.inf", s);
    if (!(f = fopen(path, "rb"))) return 0;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    w = calloc(size / 2 + 2, 2);
    size = (long)fread(w, 1, size, f);
    fclose(f);
    text = sm_u8(w[0] == 0xFEFF ? w + 1 : w);
    free(w);
    for (line = strtok_r(text, "\r\n", &save); line && !hit; line = strtok_r(NULL, "\r\n", &save)) {
        char *eq = strchr(line, '='), *tok, *save2;
        if (!eq) continue;
        for (p = eq; p > line && (p[-1] == ' ' || p[-1] == '\t'); p--) ;
        if ((size_t)(p - line) != strlen(right) || strncasecmp(line, right, p - line)) continue;
        for (tok = strtok_r(eq + 1, ",", &save2); tok; tok = strtok_r(NULL, ",", &save2)) {
            char who[256];
            while (*tok == ' ' || *tok == '\t') tok++;
            sm_account(tok, who, sizeof who);
            for (p = who + strlen(who); p > who && (p[-1] == ' ' || p[-1] == '\t'); ) *--p = 0;
            if (!strcasecmp(who, user) || !strcasecmp(who, "Everyone") || !strcmp(who, "*S-1-1-0")
                || (guest && (!strcasecmp(who, "Guests") || !strcmp(who, "*S-1-5-32-546")))) { hit = 1; break; }
        }
    }
    free(text);
    return hit;
}

/*
 * The local logon of account user (no prefix) with password pass, as the LSA of this PC decides it:
 * 0, 1326 unknown account or wrong password, 1331 account disabled, 1327 blank password refused
 * over the network (LimitBlankPasswordUse, 1 unless set to 0; the Guest account is exempt), 1385
 * network logon denied (SeDenyNetworkLogonRight).
 */
static int sm_logon(const char *user, const char *pass, int network)
{
    sm_tab u = sm_read("users.tsv");
    int i = sm_find(&u, user), rc = 0;
    if (i < 0 || strcmp(sm_field(&u.r[i], 1), pass ? pass : "") != 0) rc = 1326;
    else if (strcasecmp(sm_field(&u.r[i], 3), "yes") != 0) rc = 1331;
    else if (network && !*sm_field(&u.r[i], 1) && strcasecmp(user, "Guest") != 0
             && sm_reg_int("system/currentcontrolset/control/lsa", "LimitBlankPasswordUse", 1) != 0) rc = 1327;
    else if (network && sm_right_lists("SeDenyNetworkLogonRight", user)) rc = 1385;
    sm_free(&u);
    return rc;
}

#endif
