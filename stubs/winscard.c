/*
 * Stand-in for winscard.dll, the Windows smart card service with its reader devices, which this
 * machine lacks. It exports only the entry points that RentaTro's WinSCard class declares, with
 * Windows' types (DWORD and LONG are 32 bits, handles pointer-sized), and is built into
 * libwinscard.so beside the assemblies that call it.
 *
 * The readers come from the text file named by WINSCARD_READERS_FILE, read again at each
 * SCardEstablishContext. '#' starts a comment line; "[name]" starts a reader; then, per reader:
 *   type = 0x20                   its SCARD_READER_TYPE (none: the type is unknown)
 *   instance = USB\VID_...\1      its device instance id (none: a redirected reader)
 *   atr = 3B 7D 94 ...            the inserted card's ATR (none: the reader is empty)
 *   0x00010100 = "text"           an attribute id with a text value
 *   0x00010102 = 0x01020003       an attribute id with a number value
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS              0x00000000
#define SCARD_E_INVALID_HANDLE       0x80100003
#define SCARD_E_INVALID_PARAMETER    0x80100004
#define SCARD_E_INSUFFICIENT_BUFFER  0x80100008
#define SCARD_E_UNKNOWN_READER       0x80100009
#define SCARD_E_PROTO_MISMATCH       0x8010000F
#define SCARD_E_READER_UNAVAILABLE   0x80100017
#define SCARD_E_NO_SERVICE           0x8010001D
#define SCARD_E_UNSUPPORTED_FEATURE  0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD         0x80100069

#define SCARD_AUTOALLOCATE  0xFFFFFFFF
#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_EMPTY   0x0010
#define SCARD_STATE_PRESENT 0x0020

#define SCARD_ATTR_CURRENT_PROTOCOL_TYPE  0x00080201
#define SCARD_ATTR_ICC_PRESENCE           0x00090300
#define SCARD_ATTR_ATR_STRING             0x00090303
#define SCARD_ATTR_DEVICE_FRIENDLY_NAME_A 0x7FFF0003

#define MAX_READERS 16
#define MAX_ATTRS   40
#define MAX_HANDLES 64

typedef struct
{
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

typedef struct
{
    DWORD id;
    int is_text;
    DWORD number;
    char text[128];
} attr_t;

typedef struct
{
    char name[128];
    DWORD type;
    char instance[256];
    unsigned char atr[36];
    DWORD atr_len;
    attr_t attrs[MAX_ATTRS];
    int n_attrs;
} reader_t;

static reader_t readers[MAX_READERS];
static int n_readers;
static int contexts[MAX_HANDLES];           /* a context handle is its slot + 1 */
static struct { int used; int reader; DWORD protocol; } cards[MAX_HANDLES];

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

static void copy_text(char *dest, size_t size, const char *src)
{
    snprintf(dest, size, "%s", src);
}

/* Reads the readers file into readers[]; returns 0 when it can't be read. */
static int load_readers(void)
{
    const char *path = getenv("WINSCARD_READERS_FILE");
    char line[512];
    reader_t *r = NULL;
    FILE *f;

    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return 0;

    memset(readers, 0, sizeof(readers));
    n_readers = 0;
    while (fgets(line, sizeof(line), f) != NULL)
    {
        char *s = trim(line), *eq, *key, *value;

        if (*s == '\0' || *s == '#')
            continue;
        if (*s == '[')
        {
            if (n_readers == MAX_READERS)
                break;
            r = &readers[n_readers++];
            s[strcspn(s, "]")] = '\0';
            copy_text(r->name, sizeof(r->name), s + 1);
            continue;
        }
        if (r == NULL || (eq = strchr(s, '=')) == NULL)
            continue;
        *eq = '\0';
        key = trim(s);
        value = trim(eq + 1);

        if (strcmp(key, "type") == 0)
            r->type = (DWORD)strtoul(value, NULL, 0);
        else if (strcmp(key, "instance") == 0)
            copy_text(r->instance, sizeof(r->instance), value);
        else if (strcmp(key, "atr") == 0)
        {
            char *next = value;
            while (*next != '\0' && r->atr_len < sizeof(r->atr))
            {
                char *end;
                unsigned long b = strtoul(next, &end, 16);
                if (end == next)
                    break;
                r->atr[r->atr_len++] = (unsigned char)b;
                next = end;
            }
        }
        else if (isdigit((unsigned char)*key) && r->n_attrs < MAX_ATTRS)
        {
            attr_t *a = &r->attrs[r->n_attrs++];
            a->id = (DWORD)strtoul(key, NULL, 0);
            a->is_text = (*value == '"');
            if (a->is_text)
            {
                value[strcspn(value + 1, "\"") + 1] = '\0';
                copy_text(a->text, sizeof(a->text), value + 1);
            }
            else
                a->number = (DWORD)strtoul(value, NULL, 0);
        }
    }
    fclose(f);
    return 1;
}

static int valid_context(SCARDCONTEXT ctx)
{
    return ctx > 0 && ctx <= MAX_HANDLES && contexts[ctx - 1];
}

static reader_t *find_reader(const char *name)
{
    int i;
    for (i = 0; name != NULL && i < n_readers; i++)
        if (strcmp(readers[i].name, name) == 0)
            return &readers[i];
    return NULL;
}

/* The protocols the ATR offers, as SCARD_PROTOCOL bits: T=0 is 1, T=1 is 2. */
static DWORD atr_protocols(const reader_t *r)
{
    DWORD mask = 0, pos = 2;
    unsigned y = r->atr_len > 1 ? r->atr[1] >> 4 : 0;
    int any_td = 0;

    while (y != 0)
    {
        pos += (y & 1) + ((y >> 1) & 1) + ((y >> 2) & 1);
        if (!(y & 8) || pos >= r->atr_len)
            break;
        any_td = 1;
        mask |= 1u << (r->atr[pos] & 0x0F);
        y = r->atr[pos++] >> 4;
    }
    return any_td ? (mask & 3) : 1;
}

/* Copies an answer into the caller's buffer, or only tells its size when the buffer is NULL. */
static LONG answer(const void *data, DWORD size, unsigned char *buf, DWORD *len)
{
    if (len == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (buf != NULL)
    {
        if (*len < size)
        {
            *len = size;
            return SCARD_E_INSUFFICIENT_BUFFER;
        }
        memcpy(buf, data, size);
    }
    *len = size;
    return SCARD_S_SUCCESS;
}

LONG SCardEstablishContext(DWORD scope, const void *reserved1, const void *reserved2, SCARDCONTEXT *ctx)
{
    int i;
    (void)scope; (void)reserved1; (void)reserved2;

    if (ctx == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (!load_readers())
        return SCARD_E_NO_SERVICE;
    for (i = 0; i < MAX_HANDLES; i++)
    {
        if (!contexts[i])
        {
            contexts[i] = 1;
            *ctx = (SCARDCONTEXT)(i + 1);
            return SCARD_S_SUCCESS;
        }
    }
    return SCARD_E_NO_SERVICE;
}

LONG SCardReleaseContext(SCARDCONTEXT ctx)
{
    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    contexts[ctx - 1] = 0;
    return SCARD_S_SUCCESS;
}

LONG SCardIsValidContext(SCARDCONTEXT ctx)
{
    return valid_context(ctx) ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardListReadersA(SCARDCONTEXT ctx, const char *groups, char *out, DWORD *cch)
{
    DWORD total = 1;
    char *list, *p;
    int i;
    (void)groups;

    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    if (cch == NULL)
        return SCARD_E_INVALID_PARAMETER;
    if (n_readers == 0)
        return SCARD_E_NO_READERS_AVAILABLE;

    for (i = 0; i < n_readers; i++)
        total += (DWORD)strlen(readers[i].name) + 1;
    if ((list = p = malloc(total)) == NULL)
        return SCARD_E_NO_SERVICE;
    for (i = 0; i < n_readers; i++)
        p += sprintf(p, "%s", readers[i].name) + 1;
    *p = '\0';

    if (*cch == SCARD_AUTOALLOCATE && out != NULL)
    {
        /* The caller frees the list with SCardFreeMemory */
        *(char **)out = list;
        *cch = total;
        return SCARD_S_SUCCESS;
    }
    {
        LONG rc = answer(list, total, (unsigned char *)out, cch);
        free(list);
        return rc;
    }
}

LONG SCardFreeMemory(SCARDCONTEXT ctx, const void *mem)
{
    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    free((void *)mem);
    return SCARD_S_SUCCESS;
}

LONG SCardGetDeviceTypeIdA(SCARDCONTEXT ctx, const char *name, DWORD *type)
{
    reader_t *r = find_reader(name);

    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    if (r == NULL || type == NULL)
        return r == NULL ? SCARD_E_UNKNOWN_READER : SCARD_E_INVALID_PARAMETER;
    if (r->type == 0)
        return SCARD_E_UNSUPPORTED_FEATURE;
    *type = r->type;
    return SCARD_S_SUCCESS;
}

LONG SCardGetReaderDeviceInstanceIdA(SCARDCONTEXT ctx, const char *name, char *buf, DWORD *cch)
{
    reader_t *r = find_reader(name);

    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    if (r == NULL)
        return SCARD_E_UNKNOWN_READER;
    if (r->instance[0] == '\0')
        return SCARD_E_READER_UNAVAILABLE;
    return answer(r->instance, (DWORD)strlen(r->instance) + 1, (unsigned char *)buf, cch);
}

LONG SCardGetStatusChangeA(SCARDCONTEXT ctx, DWORD timeout, SCARD_READERSTATEA *states, DWORD count)
{
    DWORD i;
    (void)timeout;

    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    for (i = 0; i < count; i++)
    {
        reader_t *r = find_reader(states[i].szReader);
        if (r == NULL)
            return SCARD_E_UNKNOWN_READER;
        states[i].dwEventState = SCARD_STATE_CHANGED | (r->atr_len ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
        states[i].cbAtr = r->atr_len;
        memcpy(states[i].rgbAtr, r->atr, r->atr_len);
    }
    return SCARD_S_SUCCESS;
}

LONG SCardConnectA(SCARDCONTEXT ctx, const char *name, DWORD share, DWORD preferred, SCARDHANDLE *card, DWORD *protocol)
{
    reader_t *r = find_reader(name);
    DWORD common;
    int i;
    (void)share;

    if (!valid_context(ctx))
        return SCARD_E_INVALID_HANDLE;
    if (r == NULL || card == NULL || protocol == NULL)
        return r == NULL ? SCARD_E_UNKNOWN_READER : SCARD_E_INVALID_PARAMETER;
    if (r->atr_len == 0)
        return SCARD_W_REMOVED_CARD;
    if ((common = atr_protocols(r) & preferred) == 0)
        return SCARD_E_PROTO_MISMATCH;

    for (i = 0; i < MAX_HANDLES; i++)
    {
        if (!cards[i].used)
        {
            cards[i].used = 1;
            cards[i].reader = (int)(r - readers);
            cards[i].protocol = (common & 2) ? 2 : 1;
            *card = (SCARDHANDLE)(i + 1);
            *protocol = cards[i].protocol;
            return SCARD_S_SUCCESS;
        }
    }
    return SCARD_E_NO_SERVICE;
}

LONG SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
    (void)disposition;

    if (card == 0 || card > MAX_HANDLES || !cards[card - 1].used)
        return SCARD_E_INVALID_HANDLE;
    cards[card - 1].used = 0;
    return SCARD_S_SUCCESS;
}

LONG SCardGetAttrib(SCARDHANDLE card, DWORD id, unsigned char *buf, DWORD *len)
{
    const reader_t *r;
    unsigned char presence;
    int i;

    if (card == 0 || card > MAX_HANDLES || !cards[card - 1].used || cards[card - 1].reader >= n_readers)
        return SCARD_E_INVALID_HANDLE;
    r = &readers[cards[card - 1].reader];

    switch (id)
    {
    case SCARD_ATTR_ATR_STRING:
        return answer(r->atr, r->atr_len, buf, len);
    case SCARD_ATTR_ICC_PRESENCE:
        presence = r->atr_len ? 2 : 0;
        return answer(&presence, 1, buf, len);
    case SCARD_ATTR_DEVICE_FRIENDLY_NAME_A:
        return answer(r->name, (DWORD)strlen(r->name) + 1, buf, len);
    case SCARD_ATTR_CURRENT_PROTOCOL_TYPE:
        return answer(&cards[card - 1].protocol, sizeof(DWORD), buf, len);
    }
    for (i = 0; i < r->n_attrs; i++)
    {
        const attr_t *a = &r->attrs[i];
        if (a->id == id)
            return a->is_text ? answer(a->text, (DWORD)strlen(a->text) + 1, buf, len)
                              : answer(&a->number, sizeof(DWORD), buf, len);
    }
    return SCARD_E_UNSUPPORTED_FEATURE;
}
