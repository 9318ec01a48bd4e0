/*
 * Stands in for advapi32.dll (libadvapi32.so): LogonUserW, the local logon that decides an account
 * and password as this PC's LSA would (users.tsv, the Lsa value LimitBlankPasswordUse, the user right
 * SeDenyNetworkLogonRight), and the Credential Manager calls CredEnumerateW, CredFree and CredDeleteW
 * on creds.tsv (target, user, password, type) of the state folder. A failure returns FALSE and leaves
 * the Win32 code in errno, where Mono's SetLastError picks it up (Marshal.GetLastWin32Error).
 * The token LogonUserW hands out is closed by CloseHandle of the kernel32 stand-in.
 */
#include "sm_state.h"

#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define LOGON32_LOGON_NETWORK 3
#define LOGON32_LOGON_NETWORK_CLEARTEXT 8
#define CRED_TYPE_GENERIC 1
#define CRED_PERSIST_LOCAL_MACHINE 2
#define SM_TOKEN_MAGIC 0x4e4b4f54u   /* shared with kernel32.c (CloseHandle) */

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;
typedef struct {
    uint32_t Flags, Type;
    WCHAR16 *TargetName, *Comment;
    FILETIME LastWritten;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    WCHAR16 *TargetAlias, *UserName;
} CREDENTIALW;

typedef struct { uint32_t magic; } sm_token;

static int fail(int code) { errno = code; return 0; }

int LogonUserW(const WCHAR16 *wuser, const WCHAR16 *wdomain, const WCHAR16 *wpass, uint32_t type,
               uint32_t provider, void **token)
{
    char *user = sm_u8(wuser), *domain = sm_u8(wdomain), *pass = sm_u8(wpass), name[256];
    int rc;
    (void)provider;
    sm_log("LogonUserW %s %s %u", user ? user : "-", domain ? domain : "-", type);
    if (token) *token = NULL;
    if (!user || !token) rc = ERROR_INVALID_PARAMETER;
    else rc = sm_logon(sm_account(user, name, sizeof name), pass ? pass : "",
                       type == LOGON32_LOGON_NETWORK || type == LOGON32_LOGON_NETWORK_CLEARTEXT);
    free(user); free(domain); free(pass);
    if (rc) return fail(rc);
    *token = malloc(sizeof(sm_token));
    ((sm_token *)*token)->magic = SM_TOKEN_MAGIC;
    return 1;
}

/* filter: NULL for all, "prefix*", or an exact target name */
static int matches(const char *target, const char *filter)
{
    size_t n;
    if (!filter) return 1;
    n = strlen(filter);
    if (n && filter[n - 1] == '*') return strncasecmp(target, filter, n - 1) == 0;
    return strcasecmp(target, filter) == 0;
}

int CredEnumerateW(const WCHAR16 *wfilter, uint32_t flags, uint32_t *count, CREDENTIALW ***creds)
{
    char *filter = sm_u8(wfilter), path[4096];
    sm_tab c;
    size_t size;
    int i, n = 0;
    uint64_t ft = 0;
    struct stat st;
    char *p;
    CREDENTIALW **arr, *cr;
    sm_log("CredEnumerateW %s", filter ? filter : "-");
    if (count) *count = 0;
    if (creds) *creds = NULL;
    if (!count || !creds) { free(filter); return fail(ERROR_INVALID_PARAMETER); }
    if (flags & ~1u) { free(filter); return fail(ERROR_INVALID_FLAGS); }
    c = sm_read("creds.tsv");
    for (i = c.n - 1; i >= 0; i--)
        if (!matches(sm_field(&c.r[i], 0), filter)) sm_del(&c, i);
    free(filter);
    if (c.n == 0) { sm_free(&c); return fail(ERROR_NOT_FOUND); }
    /* when the file was last written, as a FILETIME (100 ns since 1601) */
    if (sm_state()) {
        snprintf(path, sizeof path, "%s/creds.tsv", sm_state());
        if (stat(path, &st) == 0) ft = ((uint64_t)st.st_mtime + 11644473600ull) * 10000000ull;
    }
    /* one block, freed by CredFree: the pointer array, the structures, then the strings and blobs */
    size = c.n * (sizeof(CREDENTIALW *) + sizeof(CREDENTIALW));
    for (i = 0; i < c.n; i++)
        size += (sm_u16(sm_field(&c.r[i], 0), NULL) + sm_u16(sm_field(&c.r[i], 1), NULL)
                 + sm_u16(sm_field(&c.r[i], 2), NULL) + 3) * sizeof(WCHAR16);
    arr = calloc(1, size);
    cr = (CREDENTIALW *)(arr + c.n);
    p = (char *)(cr + c.n);
    for (i = 0; i < c.n; i++, cr++) {
        const char *type = sm_field(&c.r[i], 3);
        arr[n++] = cr;
        cr->Type = *type ? (uint32_t)strtoul(type, NULL, 10) : 2;
        cr->Persist = CRED_PERSIST_LOCAL_MACHINE;
        cr->LastWritten.dwLowDateTime = (uint32_t)ft;
        cr->LastWritten.dwHighDateTime = (uint32_t)(ft >> 32);
        cr->TargetName = (WCHAR16 *)p;
        p += (sm_u16(sm_field(&c.r[i], 0), cr->TargetName) + 1) * sizeof(WCHAR16);
        cr->UserName = (WCHAR16 *)p;
        p += (sm_u16(sm_field(&c.r[i], 1), cr->UserName) + 1) * sizeof(WCHAR16);
        /* only a generic credential shows its secret to the program; a domain password stays in the LSA */
        if (cr->Type == CRED_TYPE_GENERIC) {
            cr->CredentialBlob = (uint8_t *)p;
            cr->CredentialBlobSize = (uint32_t)(sm_u16(sm_field(&c.r[i], 2), (WCHAR16 *)p) * sizeof(WCHAR16));
            p += cr->CredentialBlobSize + sizeof(WCHAR16);
        }
    }
    *count = (uint32_t)n;
    *creds = arr;
    sm_free(&c);
    return 1;
}

void CredFree(void *buf)
{
    sm_log("CredFree");
    free(buf);
}

int CredDeleteW(const WCHAR16 *wtarget, uint32_t type, uint32_t flags)
{
    char *target = sm_u8(wtarget), want[16];
    sm_tab c;
    int i, gone = 0;
    sm_log("CredDeleteW %s %u", target ? target : "-", type);
    if (!target) return fail(ERROR_INVALID_PARAMETER);
    if (flags) { free(target); return fail(ERROR_INVALID_FLAGS); }
    snprintf(want, sizeof want, "%u", type);
    c = sm_read("creds.tsv");
    for (i = c.n - 1; i >= 0; i--)
        if (!strcasecmp(sm_field(&c.r[i], 0), target) && !strcmp(*sm_field(&c.r[i], 3) ? sm_field(&c.r[i], 3) : "2", want)) {
            sm_del(&c, i);
            gone = 1;
        }
    if (gone && sm_write("creds.tsv", &c) != 0) gone = -1;
    sm_free(&c);
    free(target);
    if (gone == 0) return fail(ERROR_NOT_FOUND);
    if (gone < 0) return fail(5);
    return 1;
}
