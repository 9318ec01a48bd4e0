/*
 * Stands in for netapi32.dll (libnetapi32.so), the Windows network management API, for this PC's
 * local accounts: NetUserGetInfo (level 0), NetUserAdd (level 1), NetUserSetInfo (level 1003, the
 * password; level 1008, the UF_* flags), NetUserModalsGet (level 3, the lockout policy) and
 * NetApiBufferFree. Accounts are users.tsv (name, password, flags, active) of the state folder, groups
 * groups.tsv, the account policy policy.tsv (MinPasswordLen, LockoutBadCount, LockoutDuration,
 * LockoutObservationWindow; a missing key is the Windows default: no minimum length, no lockout).
 * Only this PC is served (server NULL, empty, or this PC's name).
 */
#include "sm_state.h"

#define ERROR_ACCESS_DENIED 5
#define ERROR_BAD_NETPATH 53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_LEVEL 124
#define NERR_GroupExists 2223
#define NERR_UserExists 2224
#define NERR_UserNotFound 2221
#define NERR_PasswordTooShort 2245
#define UF_ACCOUNTDISABLE 0x2

typedef struct { WCHAR16 *usri0_name; } USER_INFO_0;
typedef struct {
    WCHAR16 *usri1_name, *usri1_password;
    uint32_t usri1_password_age, usri1_priv;
    WCHAR16 *usri1_home_dir, *usri1_comment;
    uint32_t usri1_flags;
    WCHAR16 *usri1_script_path;
} USER_INFO_1;
typedef struct { WCHAR16 *usri1003_password; } USER_INFO_1003;
typedef struct { uint32_t usri1008_flags; } USER_INFO_1008;
typedef struct {
    uint32_t usrmod3_lockout_duration, usrmod3_lockout_observation_window, usrmod3_lockout_threshold;
} USER_MODALS_INFO_3;

static int other_server(const WCHAR16 *wserver)
{
    char *s = sm_u8(wserver), *p;
    int other = 0;
    if (s && *s) {
        for (p = s; *p == '\\'; p++) ;
        other = !sm_is_self(p);
    }
    free(s);
    return other;
}

/* NERR_PasswordTooShort when the password is shorter than the policy's minimum */
static uint32_t password_ok(const char *pw)
{
    long min = sm_policy("MinPasswordLen", 0);
    return (long)sm_u16(pw, NULL) < min ? NERR_PasswordTooShort : 0;
}

uint32_t NetUserGetInfo(const WCHAR16 *server, const WCHAR16 *wuser, uint32_t level, void **buf)
{
    char *user = sm_u8(wuser);
    sm_tab u;
    int i;
    uint32_t rc = 0;
    sm_log("NetUserGetInfo %s %u", user ? user : "-", level);
    if (buf) *buf = NULL;
    if (!buf || !user) rc = ERROR_INVALID_PARAMETER;
    else if (other_server(server)) rc = ERROR_BAD_NETPATH;
    else if (level != 0) rc = ERROR_INVALID_LEVEL;
    if (rc) { free(user); return rc; }
    u = sm_read("users.tsv");
    i = sm_find(&u, user);
    if (i < 0) rc = NERR_UserNotFound;
    else {
        /* one block: the structure, then the name */
        size_t n = sm_u16(sm_field(&u.r[i], 0), NULL);
        USER_INFO_0 *ui = malloc(sizeof *ui + (n + 1) * 2);
        ui->usri0_name = (WCHAR16 *)(ui + 1);
        sm_u16(sm_field(&u.r[i], 0), ui->usri0_name);
        *buf = ui;
    }
    sm_free(&u);
    free(user);
    return rc;
}

uint32_t NetUserAdd(const WCHAR16 *server, uint32_t level, const void *buf, uint32_t *parm_err)
{
    const USER_INFO_1 *ui = buf;
    char *name, *pw, flags[16];
    sm_tab u, g;
    sm_row *r;
    uint32_t rc = 0;
    if (parm_err) *parm_err = 0;
    if (level != 1) { sm_log("NetUserAdd - %u", level); return ERROR_INVALID_LEVEL; }
    if (!ui || !ui->usri1_name) { sm_log("NetUserAdd - 1"); if (parm_err) *parm_err = 1; return ERROR_INVALID_PARAMETER; }
    name = sm_u8(ui->usri1_name);
    pw = sm_u8(ui->usri1_password);
    sm_log("NetUserAdd %s 1 0x%x", name, ui->usri1_flags);
    if (other_server(server)) { free(name); free(pw); return ERROR_BAD_NETPATH; }
    if (!*name || strpbrk(name, "\"/\\[]:|<>+=;,?*@")) { if (parm_err) *parm_err = 1; rc = ERROR_INVALID_PARAMETER; }
    u = sm_read("users.tsv");
    g = sm_read("groups.tsv");
    if (rc == 0 && sm_find(&u, name) >= 0) rc = NERR_UserExists;
    if (rc == 0 && (sm_find(&g, name) >= 0 || !strcasecmp(name, "Administrators") || !strcasecmp(name, "Users")
                    || !strcasecmp(name, "Guests"))) rc = NERR_GroupExists;
    if (rc == 0 && (rc = password_ok(pw ? pw : "")) != 0 && parm_err) *parm_err = 2;
    if (rc == 0) {
        r = sm_add(&u);
        sm_set(r, 0, name);
        sm_set(r, 1, pw ? pw : "");
        snprintf(flags, sizeof flags, "%u", ui->usri1_flags);
        sm_set(r, 2, flags);
        sm_set(r, 3, ui->usri1_flags & UF_ACCOUNTDISABLE ? "no" : "yes");
        /* Windows puts every new local account in Users */
        r = sm_add(&g);
        sm_set(r, 0, "Users");
        sm_set(r, 1, name);
        if (sm_write("users.tsv", &u) != 0 || sm_write("groups.tsv", &g) != 0) rc = ERROR_ACCESS_DENIED;
    }
    sm_free(&u);
    sm_free(&g);
    free(name);
    free(pw);
    return rc;
}

uint32_t NetUserSetInfo(const WCHAR16 *server, const WCHAR16 *wuser, uint32_t level, const void *buf, uint32_t *parm_err)
{
    char *user = sm_u8(wuser), *pw = NULL, flags[16];
    sm_tab u;
    int i;
    uint32_t rc = 0;
    if (parm_err) *parm_err = 0;
    sm_log("NetUserSetInfo %s %u", user ? user : "-", level);
    if (!user || !buf) rc = ERROR_INVALID_PARAMETER;
    else if (other_server(server)) rc = ERROR_BAD_NETPATH;
    else if (level != 1003 && level != 1008) rc = ERROR_INVALID_LEVEL;
    if (rc) { free(user); return rc; }
    u = sm_read("users.tsv");
    i = sm_find(&u, user);
    if (i < 0) rc = NERR_UserNotFound;
    else if (level == 1003) {
        pw = sm_u8(((const USER_INFO_1003 *)buf)->usri1003_password);
        if ((rc = password_ok(pw ? pw : "")) == 0) sm_set(&u.r[i], 1, pw ? pw : "");
    } else {
        uint32_t f = ((const USER_INFO_1008 *)buf)->usri1008_flags;
        snprintf(flags, sizeof flags, "%u", f);
        sm_set(&u.r[i], 2, flags);
        sm_set(&u.r[i], 3, f & UF_ACCOUNTDISABLE ? "no" : "yes");
    }
    if (rc == 0 && sm_write("users.tsv", &u) != 0) rc = ERROR_ACCESS_DENIED;
    sm_free(&u);
    free(user);
    free(pw);
    return rc;
}

uint32_t NetUserModalsGet(const WCHAR16 *server, uint32_t level, void **buf)
{
    USER_MODALS_INFO_3 *m;
    sm_log("NetUserModalsGet %u", level);
    if (buf) *buf = NULL;
    if (!buf) return ERROR_INVALID_PARAMETER;
    if (other_server(server)) return ERROR_BAD_NETPATH;
    if (level != 3) return ERROR_INVALID_LEVEL;
    m = malloc(sizeof *m);
    m->usrmod3_lockout_duration = (uint32_t)sm_policy("LockoutDuration", 1800);
    m->usrmod3_lockout_observation_window = (uint32_t)sm_policy("LockoutObservationWindow", 1800);
    m->usrmod3_lockout_threshold = (uint32_t)sm_policy("LockoutBadCount", 0);
    *buf = m;
    return 0;
}

uint32_t NetApiBufferFree(void *buf)
{
    free(buf);
    return 0;
}
