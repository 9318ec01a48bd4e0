/*
 * Stands in for mpr.dll (libmpr.so), the Windows multiple-provider router through which the program
 * connects to shares: WNetAddConnection2W, WNetCancelConnection2W and WNetGetLastErrorW.
 * A connection to this PC (\\127.0.0.1, \\<host name>, an address in SHAREMEDIC_SELF_IPS) is decided
 * as the Server service of this PC would decide it, from users.tsv, shares.tsv, groups.tsv, the user
 * rights and the Lsa values of the state folder; a connection to another PC is made for real through
 * libsmbclient, and its errno is turned into the Win32 code Windows gives. Either way this PC's client
 * policy applies to a guest session (AllowInsecureGuestAuth, RequireSecuritySignature). A connection
 * that succeeds is recorded in uses.tsv (remote, local, the account given or the saved credential's);
 * WNetCancelConnection2W removes it.
 */
#include "sm_state.h"
#include <pthread.h>
#include <libsmbclient.h>

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    WCHAR16 *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

#define ERROR_ACCESS_DENIED 5
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_INVALID_PARAMETER 87
#define ERROR_EXTENDED_ERROR 1208
#define ERROR_SESSION_CREDENTIAL_CONFLICT 1219
#define ERROR_LOGON_FAILURE 1326
#define ERROR_ACCOUNT_DISABLED 1331
#define ERROR_NOT_CONNECTED 2250
#define ERROR_SMB_GUEST_LOGON_BLOCKED 1272
#define STATUS_SMB_NO_SIGNING_ALGORITHM_OVERLAP 0xC05D0003u

/* the extended error of the last WNetAddConnection2W of this thread (for WNetGetLastErrorW) */
static __thread uint32_t ext_code;
static __thread char ext_text[512];

static uint32_t extended(uint32_t code, const char *text)
{
    ext_code = code;
    snprintf(ext_text, sizeof ext_text, "%s", text);
    return ERROR_EXTENDED_ERROR;
}

/* a client policy value: the Policies key first, then the service's own value, then def */
static long client_policy(const char *value, long def)
{
    long v = sm_reg_int("software/policies/microsoft/windows/lanmanworkstation", value, -1);
    if (v < 0) v = sm_reg_int("system/currentcontrolset/services/lanmanworkstation/parameters", value, -1);
    return v < 0 ? def : v;
}

/* what this PC's client makes of a guest session: refused unless insecure guest logons are allowed
   (Windows 11 Pro default: not allowed), and unsignable when it requires signing (24H2 default) */
static uint32_t guest_session(void)
{
    if (client_policy("AllowInsecureGuestAuth", 0) != 1) return ERROR_SMB_GUEST_LOGON_BLOCKED;
    if (client_policy("RequireSecuritySignature", 1) != 0)
        return extended(STATUS_SMB_NO_SIGNING_ALGORITHM_OVERLAP,
                        "The client requires signing, and a guest session cannot be signed.");
    return 0;
}

/* 1 when the share grants (any right to) the account; grants is "who:RIGHT;who:RIGHT" */
static int granted(const char *grants, const char *user, int guest)
{
    sm_tab g = sm_read("groups.tsv");
    char *copy = strdup(*grants ? grants : "Everyone:READ"), *tok, *save;
    int ok = 0, i;
    for (tok = strtok_r(copy, ";", &save); tok && !ok; tok = strtok_r(NULL, ";", &save)) {
        char who[256], *colon = strrchr(tok, ':');
        if (colon) *colon = 0;
        sm_account(tok, who, sizeof who);
        if (!strcasecmp(who, "Everyone") || !strcmp(who, "*S-1-1-0") || !strcasecmp(who, user)) ok = 1;
        else if (!guest && (!strcasecmp(who, "Authenticated Users") || !strcmp(who, "*S-1-5-11")
                            || !strcasecmp(who, "Users") || !strcmp(who, "*S-1-5-32-545"))) ok = 1;
        else if (guest && (!strcasecmp(who, "Guests") || !strcmp(who, "*S-1-5-32-546"))) ok = 1;
        else {
            if (!strcmp(who, "*S-1-5-32-544")) strcpy(who, "Administrators");
            for (i = 0; i < g.n && !ok; i++)
                if (!strcasecmp(sm_field(&g.r[i], 0), who) && !strcasecmp(sm_field(&g.r[i], 1), user)) ok = 1;
        }
    }
    free(copy);
    sm_free(&g);
    return ok;
}

/* this PC's Server service: session setup (account, guest fallback, forceguest), then the tree
   connect (IPC$ always exists, other shares from shares.tsv and their grants) */
static uint32_t connect_self(const char *share, const char *user, const char *pass)
{
    char name[256];
    sm_tab u = sm_read("users.tsv"), s;
    int known, i, guest = 0;
    uint32_t rc;
    sm_account(user, name, sizeof name);
    known = sm_find(&u, name) >= 0;
    sm_free(&u);
    /* "Guest only" (forceguest 1) maps every network logon to Guest; an unknown account gets Guest
       when the Guest account is on */
    if (sm_reg_int("system/currentcontrolset/control/lsa", "forceguest", 0) == 1 || !known) {
        /* no Guest account, or Guest off: a logon failure; Guest denied network logon: 1385 */
        rc = sm_logon("Guest", "", 1);
        if (rc == ERROR_LOGON_FAILURE || rc == ERROR_ACCOUNT_DISABLED) return ERROR_LOGON_FAILURE;
        if (rc) return rc;
        guest = 1;
        strcpy(name, "Guest");
    } else if ((rc = sm_logon(name, pass, 1)) != 0) {
        return rc;
    }
    if (guest && (rc = guest_session()) != 0) return rc;
    if (!strcasecmp(share, "IPC$")) return 0;
    s = sm_read("shares.tsv");
    i = sm_find(&s, share);
    rc = i < 0 ? ERROR_BAD_NET_NAME : granted(sm_field(&s.r[i], 3), name, guest) ? 0 : ERROR_ACCESS_DENIED;
    sm_free(&s);
    return rc;
}

/* ---- another PC, through libsmbclient (one connection at a time: its set-up is not thread-safe) */
static pthread_mutex_t smb_lock = PTHREAD_MUTEX_INITIALIZER;

typedef struct { const char *domain, *user, *pass; } smb_cred;

static void smb_auth(SMBCCTX *c, const char *srv, const char *shr, char *wg, int wglen,
                     char *un, int unlen, char *pw, int pwlen)
{
    smb_cred *cr = smbc_getOptionUserData(c);
    (void)srv; (void)shr;
    if (cr->domain) snprintf(wg, wglen, "%s", cr->domain);
    snprintf(un, unlen, "%s", cr->user);
    snprintf(pw, pwlen, "%s", cr->pass);
}

/* libsmbclient's own files (its name and connection cache, gencache.tdb) go to $S/samba rather than
   to the machine's /run/samba: a small smb.conf there names that folder */
static void smb_config(SMBCCTX *ctx)
{
    const char *s = sm_state();
    char dir[4096], conf[4200];
    FILE *f;
    if (!s) return;
    snprintf(dir, sizeof dir, "%s/samba", s);
    snprintf(conf, sizeof conf, "%s/smb.conf", dir);
    if (access(conf, R_OK) != 0) {
        mkdir(dir, 0700);
        if (!(f = fopen(conf, "w"))) return;
        fprintf(f, "[global]\n   lock directory = %s\n   state directory = %s\n   cache directory = %s\n"
                   "   private dir = %s\n   ncalrpc dir = %s\n", dir, dir, dir, dir, dir);
        fclose(f);
    }
    smbc_setConfiguration(ctx, conf);
}

/* opens smb://host/ (the share list, through IPC$) or smb://host/share; 0 or the errno */
static int smb_try(const char *host, const char *share, const smb_cred *cr)
{
    char url[2048], enc[1024];
    SMBCCTX *ctx = smbc_new_context();
    SMBCFILE *d;
    int e = 0;
    if (!ctx) return ENOMEM;
    smbc_setDebug(ctx, 0);
    smb_config(ctx);
    smbc_setOptionUserData(ctx, (void *)cr);
    smbc_setFunctionAuthDataWithContext(ctx, smb_auth);
    smbc_setOptionNoAutoAnonymousLogin(ctx, 1);     /* Windows does not fall back to anonymous */
    smbc_setOptionUseKerberos(ctx, 0);
    smbc_setOptionFallbackAfterKerberos(ctx, 1);
    if (!smbc_init_context(ctx)) { e = errno ? errno : EINVAL; smbc_free_context(ctx, 0); return e; }
    smbc_urlencode(enc, (char *)(share ? share : ""), sizeof enc);
    snprintf(url, sizeof url, "smb://%s/%s", host, share ? enc : "");
    d = smbc_getFunctionOpendir(ctx)(ctx, url);
    if (d) smbc_getFunctionClosedir(ctx)(ctx, d);
    else e = errno ? errno : EIO;
    smbc_free_context(ctx, 1);
    return e;
}

static int unreachable(int e)
{
    return e == ECONNREFUSED || e == EHOSTUNREACH || e == ENETUNREACH || e == ETIMEDOUT
        || e == EHOSTDOWN || e == ECONNRESET || e == ENOTCONN || e == EPIPE;
}

/* the session (IPC$) tells apart the failures that the share alone cannot: a logon failure, a
   share that refuses the account, a share that is not there */
static uint32_t connect_other(const char *host, const char *share, const char *user, const char *pass)
{
    char dom[256] = "", wrongpw[300];
    const char *bs = strrchr(user, '\\');
    smb_cred cr = { NULL, user, pass }, wrong;
    int ipc = !strcasecmp(share, "IPC$"), e, s, guest = 0;
    uint32_t rc;
    if (bs) {
        snprintf(dom, sizeof dom, "%.*s", (int)(bs - user), user);
        cr.domain = dom;
        cr.user = bs + 1;
    }
    pthread_mutex_lock(&smb_lock);
    e = smb_try(host, ipc ? NULL : share, &cr);
    s = ipc || e == 0 || unreachable(e) ? e : smb_try(host, NULL, &cr);
    if (s == 0) {
        /* a session that opens with a wrong password as well is a guest session */
        snprintf(wrongpw, sizeof wrongpw, "%s#not-the-password", pass);
        wrong = cr;
        wrong.pass = wrongpw;
        guest = smb_try(host, NULL, &wrong) == 0;
    }
    pthread_mutex_unlock(&smb_lock);

    if (s == 0) {
        if (guest && (rc = guest_session()) != 0) return rc;
        if (e == 0) return 0;
        if (e == ENOENT) return ERROR_BAD_NET_NAME;
        if (e == EACCES || e == EPERM) return ERROR_ACCESS_DENIED;
    } else {
        e = s;
    }
    /* samba's client sends no logon with an empty password for a named account (EINVAL): the
       server would refuse it as a logon failure */
    if (e == EACCES || e == EPERM || (e == EINVAL && !*pass)) return ERROR_LOGON_FAILURE;
    if (unreachable(e) || e == ENOENT) return ERROR_BAD_NETPATH;
    return extended((uint32_t)e, strerror(e));
}

/* the saved credential (creds.tsv, domain password) for host, or NULL */
static int saved_cred(const char *host, char *user, size_t un, char *pass, size_t pn)
{
    sm_tab c = sm_read("creds.tsv");
    int i, found = 0;
    for (i = 0; i < c.n && !found; i++)
        if (!strcasecmp(sm_field(&c.r[i], 0), host) && strcmp(sm_field(&c.r[i], 3), "1") != 0) {
            snprintf(user, un, "%s", sm_field(&c.r[i], 1));
            snprintf(pass, pn, "%s", sm_field(&c.r[i], 2));
            found = 1;
        }
    sm_free(&c);
    return found;
}

static void split_unc(const char *unc, char *host, size_t hn, char *share, size_t sn)
{
    const char *p = unc + 2, *b = strchr(p, '\\'), *e;
    snprintf(host, hn, "%.*s", (int)(b ? b - p : (long)strlen(p)), p);
    share[0] = 0;
    if (b) {
        e = strchr(b + 1, '\\');
        snprintf(share, sn, "%.*s", (int)(e ? e - b - 1 : (long)strlen(b + 1)), b + 1);
    }
}

uint32_t WNetAddConnection2W(const NETRESOURCEW *nr, const WCHAR16 *wpass, const WCHAR16 *wuser, uint32_t flags)
{
    char *remote, *local, *user, *pass, host[256], share[256], name[256], other[256], cuser[256], cpass[256];
    const char *effuser, *effpass;
    sm_tab uses;
    int i, saved = 0;
    uint32_t rc = 0;
    ext_code = 0;
    ext_text[0] = 0;
    if (!nr || !nr->lpRemoteName) return ERROR_INVALID_PARAMETER;
    remote = sm_u8(nr->lpRemoteName);
    local = sm_u8(nr->lpLocalName);
    user = sm_u8(wuser);
    pass = sm_u8(wpass);
    sm_log("WNetAddConnection2W %s %s %s", remote, local && *local ? local : "-", user ? user : "-");
    (void)flags;
    if (!sm_state()) { rc = ERROR_EXTENDED_ERROR; ext_code = 31; snprintf(ext_text, sizeof ext_text, "no state folder"); goto out; }
    if (strncmp(remote, "\\\\", 2) != 0) { rc = ERROR_BAD_NET_NAME; goto out; }
    split_unc(remote, host, sizeof host, share, sizeof share);
    if (!host[0] || !share[0]) { rc = ERROR_BAD_NET_NAME; goto out; }

    /* no name given: the saved credential for this server, else the login user's own */
    if (user && *user) { effuser = user; effpass = pass ? pass : ""; }
    else if ((saved = saved_cred(host, cuser, sizeof cuser, cpass, sizeof cpass))) { effuser = cuser; effpass = cpass; }
    else {
        sm_tab u = sm_read("users.tsv");
        int k = sm_find(&u, sm_login_user());
        snprintf(cuser, sizeof cuser, "%s", sm_login_user());
        snprintf(cpass, sizeof cpass, "%s", k >= 0 ? sm_field(&u.r[k], 1) : "");
        sm_free(&u);
        effuser = cuser;
        effpass = cpass;
    }

    uses = sm_read("uses.tsv");
    for (i = 0; i < uses.n && rc == 0; i++) {
        char h[256], s[256];
        split_unc(sm_field(&uses.r[i], 0), h, sizeof h, s, sizeof s);
        if (local && *local && !strcasecmp(sm_field(&uses.r[i], 1), local)) rc = ERROR_ALREADY_ASSIGNED;
        /* explicit credentials that differ from those of an open connection to the same server */
        else if (user && *user && !strcasecmp(h, host)) {
            const char *was = sm_field(&uses.r[i], 2);
            sm_account(*was ? was : sm_login_user(), other, sizeof other);
            if (strcasecmp(sm_account(user, name, sizeof name), other) != 0) rc = ERROR_SESSION_CREDENTIAL_CONFLICT;
        }
    }
    if (rc == 0)
        rc = sm_is_self(host) ? connect_self(share, effuser, effpass) : connect_other(host, share, effuser, effpass);
    if (rc == 0) {
        int dup = 0;
        for (i = 0; i < uses.n; i++)
            if (!strcasecmp(sm_field(&uses.r[i], 0), remote) && !strcasecmp(sm_field(&uses.r[i], 1), local ? local : "")) dup = 1;
        if (!dup) {
            sm_row *r = sm_add(&uses);
            sm_set(r, 0, remote);
            sm_set(r, 1, local ? local : "");
            sm_set(r, 2, user && *user ? user : saved ? cuser : "");   /* the saved credential's account */
            sm_write("uses.tsv", &uses);
        }
    }
    sm_free(&uses);
out:
    free(remote); free(local); free(user); free(pass);
    return rc;
}

uint32_t WNetCancelConnection2W(const WCHAR16 *wname, uint32_t flags, int force)
{
    char *name = sm_u8(wname);
    sm_tab uses;
    int i, gone = 0;
    (void)flags; (void)force;
    sm_log("WNetCancelConnection2W %s", name ? name : "-");
    if (!name) return ERROR_INVALID_PARAMETER;
    uses = sm_read("uses.tsv");
    for (i = uses.n - 1; i >= 0; i--)
        if (!strcasecmp(sm_field(&uses.r[i], 0), name) || (*name && !strcasecmp(sm_field(&uses.r[i], 1), name))) {
            sm_del(&uses, i);
            gone = 1;
        }
    if (gone) sm_write("uses.tsv", &uses);
    sm_free(&uses);
    free(name);
    return gone ? 0 : ERROR_NOT_CONNECTED;
}

/* s as UTF-16 into buf of size characters, cut to fit and terminated */
static void copy_u16(const char *s, WCHAR16 *buf, uint32_t size)
{
    WCHAR16 *w = malloc((sm_u16(s, NULL) + 1) * 2);
    size_t n = sm_u16(s, w);
    if (n >= size) n = size - 1;
    memcpy(buf, w, n * 2);
    buf[n] = 0;
    free(w);
}

uint32_t WNetGetLastErrorW(uint32_t *error, WCHAR16 *buf, uint32_t size, WCHAR16 *namebuf, uint32_t namesize)
{
    sm_log("WNetGetLastErrorW");
    if (!error || (!buf && size) || (!namebuf && namesize)) return ERROR_INVALID_PARAMETER;
    *error = ext_code;
    if (buf && size) copy_u16(ext_text, buf, size);
    if (namebuf && namesize) copy_u16("Microsoft Windows Network", namebuf, namesize);
    return 0;
}
