/*
 * Stands in for ole32.dll's CoCreateInstance, the COM activation behind Type.GetTypeFromCLSID
 * (the network list manager). Under Mono a failed activation aborts the whole process, so this
 * hands back a bare object with no members: the program's first late-bound call on it then throws
 * NotImplementedException (Mono has no IDispatch binding), as the other COM objects do, and the
 * code's own fallback runs. No network list is stood in for.
 */
#include <stdint.h>
typedef struct Obj { void **vtbl; int refs; } Obj;
static int32_t QueryInterface(Obj *o, const void *iid, void **out) { *out = o; o->refs++; return 0; }
static uint32_t AddRef(Obj *o) { return ++o->refs; }
static uint32_t Release(Obj *o) { return --o->refs; }
static int32_t GetTypeInfoCount(Obj *o, uint32_t *n) { *n = 0; return 0; }
static int32_t GetTypeInfo(Obj *o, uint32_t a, uint32_t b, void **t) { *t = 0; return (int32_t)0x80004001; }          /* E_NOTIMPL */
static int32_t GetIDsOfNames(Obj *o, void *r, void *names, uint32_t n, uint32_t l, int32_t *ids)
{ for (uint32_t i = 0; i < n; i++) ids[i] = -1; return (int32_t)0x80020006; }                                       /* DISP_E_UNKNOWNNAME */
static int32_t Invoke(Obj *o, int32_t id, void *r, uint32_t l, uint16_t f, void *p, void *res, void *ex, uint32_t *ae)
{ return (int32_t)0x80020003; }                                                                                      /* DISP_E_MEMBERNOTFOUND */
static void *vtbl[] = { QueryInterface, AddRef, Release, GetTypeInfoCount, GetTypeInfo, GetIDsOfNames, Invoke };
static Obj obj = { vtbl, 1 };
int32_t CoCreateInstance(void *clsid, void *outer, uint32_t ctx, void *iid, void **out) { *out = &obj; obj.refs++; return 0; }
