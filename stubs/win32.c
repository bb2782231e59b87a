/*
 * A stand-in for the Windows host that Module's code was written for: the Windows, CRT, ATL and RPC
 * functions that the library's jobs call, built into libwin32.so and bound by [DllImport("win32")].
 * It keeps to the x86 rules of the code it serves: every block it hands out lies below 2 GiB, so that
 * the code can keep its address in a 4-byte field, and a T** out-parameter is written as 4 bytes.
 * Text is UTF-16 (uint16_t), never the host's 32-bit wchar_t.
 *
 * The RPC runtime carries each call over TCP to the binding's address and endpoint, one connection a
 * call. Framing, all numbers 4-byte little-endian:
 *   request: operation number, length of the NDR data, the NDR data
 *   reply:   status (0, or the server's fault), length of the NDR data, the NDR data
 * A failed call is raised as its RPC status, which reaches the managed caller as an SEHException
 * whose ErrorCode is the status, through the Mono runtime's C API.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/socket.h>
#include <unistd.h>
#include "transfer.h"

typedef uint16_t WCHAR;

/* ---- memory: one region below 2 GiB, blocks in power-of-two classes with a free list each ---- */

#define REGION_SIZE (64u << 20)
static pthread_mutex_t heapLock = PTHREAD_MUTEX_INITIALIZER;
static char *heapTop, *heapEnd;
static void *freeLists[32];

static void *lowAlloc(size_t size)
{
    unsigned sizeClass = 0;
    while (sizeClass < 26 && (16u << sizeClass) < size + 16) sizeClass++;
    pthread_mutex_lock(&heapLock);
    if (!heapTop) {
#ifdef MAP_32BIT
        char *region = mmap(NULL, REGION_SIZE, PROT_READ | PROT_WRITE,
                            MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE | MAP_32BIT, -1, 0);
#else
        char *region = mmap((void *)0x10000000, REGION_SIZE, PROT_READ | PROT_WRITE,
                            MAP_PRIVATE | MAP_ANONYMOUS | MAP_NORESERVE, -1, 0);
#endif
        if (region == MAP_FAILED || (uintptr_t)region + REGION_SIZE > 0x80000000u) {
            fputs("win32: no memory below 2 GiB\n", stderr);
            abort();
        }
        heapTop = region;
        heapEnd = region + REGION_SIZE;
    }
    char *block = freeLists[sizeClass];
    if (block)
        freeLists[sizeClass] = *(void **)(block + 16);
    else if (heapEnd - heapTop >= (16l << sizeClass)) {
        block = heapTop;
        heapTop += 16l << sizeClass;
    }
    if (block)
        *(unsigned *)block = sizeClass;
    pthread_mutex_unlock(&heapLock);
    return block ? block + 16 : NULL;
}

static void lowFree(void *memory)
{
    if (!memory) return;
    char *block = (char *)memory - 16;
    pthread_mutex_lock(&heapLock);
    *(void **)memory = freeLists[*(unsigned *)block];
    freeLists[*(unsigned *)block] = block;
    pthread_mutex_unlock(&heapLock);
}

void *malloc(size_t size) { return lowAlloc(size); }
void free(void *memory) { lowFree(memory); }
void *new(unsigned size) { return lowAlloc(size); }
void delete(void *memory) { lowFree(memory); }
void *NewArray(unsigned size) { return lowAlloc(size); }
void DeleteArray(void *memory) { lowFree(memory); }
void *LocalFree(void *memory) { lowFree(memory); return NULL; }

/* ---- CRT and kernel helpers ---- */

static unsigned length16(const WCHAR *text)
{
    unsigned n = 0;
    while (text[n]) n++;
    return n;
}

unsigned wcslen(const WCHAR *text) { return length16(text); }
void *memmove(void *dst, const void *src, size_t len)
{
    char *d = dst;
    const char *s = src;
    if (d < s) while (len--) *d++ = *s++;
    else while (len--) d[len] = s[len];
    return dst;
}
int InterlockedIncrement(int *addend) { return __atomic_add_fetch(addend, 1, __ATOMIC_SEQ_CST); }
int InterlockedDecrement(int *addend) { return __atomic_sub_fetch(addend, 1, __ATOMIC_SEQ_CST); }

/* UTF-16 to UTF-8, the ANSI code page of this host. A count of -1 takes the terminator too. */
int WideCharToMultiByte(unsigned codePage, unsigned flags, const WCHAR *wide, int wideCount,
                        char *bytes, int byteCount, const char *defaultChar, int *usedDefault)
{
    int n = 0;
    if (wideCount < 0) wideCount = length16(wide) + 1;
    for (int i = 0; i < wideCount; i++) {
        uint32_t c = wide[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < wideCount && wide[i + 1] >= 0xDC00 && wide[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (wide[++i] - 0xDC00);
        char out[4];
        int size = c < 0x80 ? 1 : c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
        if (size == 1) out[0] = c;
        else {
            for (int k = size - 1; k > 0; k--, c >>= 6) out[k] = 0x80 | (c & 0x3F);
            out[0] = (0xF00 >> size) | c;
        }
        if (byteCount) {
            if (n + size > byteCount) return 0;
            memcpy(bytes + n, out, size);
        }
        n += size;
    }
    return n;
}

/* The host's name, up to its first dot: the computer's name on this host. */
int GetComputerNameW(WCHAR *buffer, unsigned *size)
{
    char name[256] = "";
    gethostname(name, sizeof name - 1);
    unsigned n = strcspn(name, ".");
    if (n + 1 > *size) {
        *size = n + 1;
        return 0;
    }
    for (unsigned i = 0; i <= n; i++) buffer[i] = i < n ? (unsigned char)name[i] : 0;
    *size = n;
    return 1;
}

/* ---- messages: FormatMessageW from the system, for the statuses this stand-in produces ---- */

static const struct { unsigned code; const char *text; } systemMessages[] = {
    { 1700, "The string binding is invalid." },
    { 1702, "The binding handle is invalid." },
    { 1722, "The RPC server is unavailable." },
    { 1726, "The remote procedure call failed." },
    { 1745, "The procedure number is out of range." },
    { 1753, "There are no more endpoints available from the endpoint mapper." },
};

/* Only FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM: the text goes to a new block
   whose address is written to *buffer. A code without a text fails, as on Windows. */
unsigned FormatMessageW(unsigned flags, const void *source, unsigned id, unsigned language,
                        WCHAR *buffer, unsigned size, char **args)
{
    for (unsigned i = 0; i < sizeof systemMessages / sizeof *systemMessages; i++) {
        if (systemMessages[i].code != id) continue;
        const char *text = systemMessages[i].text;
        unsigned n = strlen(text);
        WCHAR *copy = lowAlloc((n + 1) * 2);
        for (unsigned k = 0; k <= n; k++) copy[k] = (unsigned char)text[k];
        *(uint32_t *)buffer = (uint32_t)(uintptr_t)copy;
        return n;
    }
    return 0;
}

/* UTF-16 printf over an x86 va_list (one 4-byte slot an argument): %d, %u, %s (a UTF-16 string,
   "(null)" for null) and %%. With no output it only counts. */
static int format16(WCHAR *out, const WCHAR *format, const uint32_t *args)
{
    int n = 0;
    for (; *format; format++) {
        char number[16];
        const char *ascii = NULL;
        const WCHAR *wide = NULL;
        if (*format != '%' || !format[1]) {
            if (out) out[n] = *format;
            n++;
            continue;
        }
        switch (*++format) {
        case 'd': snprintf(number, sizeof number, "%d", (int32_t)*args++); ascii = number; break;
        case 'u': snprintf(number, sizeof number, "%u", *args++); ascii = number; break;
        case 's': wide = (const WCHAR *)(uintptr_t)*args++; if (!wide) ascii = "(null)"; break;
        default: number[0] = (char)*format; number[1] = 0; ascii = number; break;
        }
        for (; ascii && *ascii; ascii++, n++) if (out) out[n] = (unsigned char)*ascii;
        for (; wide && *wide; wide++, n++) if (out) out[n] = *wide;
    }
    if (out) out[n] = 0;
    return n;
}

int _vscwprintf(const WCHAR *format, const uint32_t *args) { return format16(NULL, format, args); }
int vswprintf(WCHAR *buffer, const WCHAR *format, const uint32_t *args) { return format16(buffer, format, args); }

/* ---- resources: the module's compiled string table, Releaser.res beside this library ---- */

static unsigned char *resourceFile;
static uint32_t resourceSize;

static void loadModule(void)
{
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)loadModule, &info)) return;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "Releaser.res");
    FILE *file = fopen(path, "rb");
    if (!file) return;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    unsigned char *data = lowAlloc(size);
    rewind(file);
    if (data && fread(data, 1, size, file) == (size_t)size) {
        resourceFile = data;
        resourceSize = size;
    }
    fclose(file);
}

/* This host loads one module: index 0 is its instance, and there is no other. */
void *GetHInstanceAt(void *module, int index)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, loadModule);
    return index == 0 ? resourceFile : NULL;
}

/* A .res entry: DataSize, HeaderSize, type and name (0xFFFF then the number), DataVersion,
   MemoryFlags, LanguageId, Version, Characteristics, then the data; entries are DWORD-aligned.
   The handle of a found resource is the address of its entry. Language 0 matches any. */
void *FindResourceExW(unsigned char *instance, uintptr_t type, uintptr_t name, uint16_t language)
{
    if (instance != resourceFile || !instance) return NULL;
    for (uint32_t at = 0; at + 32 <= resourceSize;) {
        unsigned char *entry = instance + at;
        uint32_t dataSize = *(uint32_t *)entry, headerSize = *(uint32_t *)(entry + 4);
        uint16_t *id = (uint16_t *)(entry + 8);
        if (id[0] == 0xFFFF && id[1] == type && id[2] == 0xFFFF && id[3] == name &&
            (language == 0 || *(uint16_t *)(entry + 22) == language))
            return entry;
        at += (headerSize + dataSize + 3) & ~3u;
    }
    return NULL;
}

void *FindResourceW(unsigned char *instance, uintptr_t name, uintptr_t type)
{
    return FindResourceExW(instance, type, name, 0);
}

void *LoadResource(void *instance, unsigned char *resource)
{
    return resource ? resource + *(uint32_t *)(resource + 4) : NULL;
}

void *LockResource(void *data) { return data; }
unsigned SizeofResource(void *instance, unsigned char *resource) { return resource ? *(uint32_t *)resource : 0; }

/* ---- raising an RPC status into the managed caller ---- */

void RpcRaiseException(int status)
{
    void *(*getCorlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*fromName)(void *, const char *, const char *, const char *) =
        dlsym(RTLD_DEFAULT, "mono_exception_from_name_msg");
    void *(*objectClass)(void *) = dlsym(RTLD_DEFAULT, "mono_object_get_class");
    void *(*parentClass)(void *) = dlsym(RTLD_DEFAULT, "mono_class_get_parent");
    void *(*fieldByName)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_get_field_from_name");
    void (*setField)(void *, void *, void *) = dlsym(RTLD_DEFAULT, "mono_field_set_value");
    void (*raise)(void *) = dlsym(RTLD_DEFAULT, "mono_raise_exception");
    if (!getCorlib || !fromName || !objectClass || !parentClass || !fieldByName || !setField || !raise) {
        fprintf(stderr, "win32: RPC status %d raised outside Mono\n", status);
        abort();
    }
    void *exception = fromName(getCorlib(), "System.Runtime.InteropServices", "SEHException",
                               "External component has thrown an exception.");
    for (void *klass = objectClass(exception); klass; klass = parentClass(klass)) {
        void *field = fieldByName(klass, "_HResult");
        if (field) {
            setField(exception, field, &status);
            break;
        }
    }
    raise(exception);
}

/* ---- the RPC runtime ---- */

typedef struct {
    void *Handle;
    unsigned char *Buffer;
    unsigned BufferLength;
    unsigned ProcNum;
    int Connection;
} RPC_MESSAGE;

typedef struct {
    unsigned char *pFormatTypes;
} MIDL_STUB_DESC;

typedef struct {
    RPC_MESSAGE *RpcMsg;
    unsigned char *Buffer;
    unsigned char *BufferStart;
    unsigned char *BufferEnd;
    unsigned BufferLength;
    MIDL_STUB_DESC *StubDesc;
} MIDL_STUB_MESSAGE;

/* A binding handle: the network address and the endpoint, in UTF-8. */
typedef struct {
    char address[256];
    char endpoint[64];
} Binding;

/* "protocol:address[endpoint]" */
int RpcStringBindingComposeW(const WCHAR *objectUuid, const WCHAR *protocol, const WCHAR *address,
                             const WCHAR *endpoint, const WCHAR *options, uint32_t *stringBinding)
{
    const WCHAR *parts[] = { protocol, address, endpoint };
    const char separators[] = { ':', '[', ']' };
    unsigned n = 0;
    for (int i = 0; i < 3; i++) n += (parts[i] ? length16(parts[i]) : 0) + 1;
    WCHAR *text = lowAlloc((n + 1) * 2), *at = text;
    for (int i = 0; i < 3; i++) {
        for (const WCHAR *c = parts[i]; c && *c; c++) *at++ = *c;
        *at++ = separators[i];
    }
    *at = 0;
    *stringBinding = (uint32_t)(uintptr_t)text;
    return 0;
}

int RpcBindingFromStringBindingW(const WCHAR *stringBinding, uint32_t *binding)
{
    char text[512];
    if (!stringBinding || !WideCharToMultiByte(0, 0, stringBinding, -1, text, sizeof text, NULL, NULL))
        return 1700; /* RPC_S_INVALID_STRING_BINDING */
    char *address = strchr(text, ':');
    char *endpoint = address ? strchr(address, '[') : NULL;
    char *end = endpoint ? strchr(endpoint, ']') : NULL;
    if (!end || end[1] || endpoint - address > 256 || end - endpoint > 64)
        return 1700;
    Binding *handle = lowAlloc(sizeof(Binding));
    snprintf(handle->address, sizeof handle->address, "%.*s", (int)(endpoint - address - 1), address + 1);
    snprintf(handle->endpoint, sizeof handle->endpoint, "%.*s", (int)(end - endpoint - 1), endpoint + 1);
    *binding = (uint32_t)(uintptr_t)handle;
    return 0;
}

int RpcStringFreeW(uint32_t *text)
{
    lowFree((void *)(uintptr_t)*text);
    *text = 0;
    return 0;
}

int RpcBindingFree(uint32_t *binding)
{
    if (!*binding) return 1702; /* RPC_S_INVALID_BINDING */
    lowFree((void *)(uintptr_t)*binding);
    *binding = 0;
    return 0;
}

void NdrClientInitializeNew(RPC_MESSAGE *rpcMessage, MIDL_STUB_MESSAGE *stubMessage,
                            MIDL_STUB_DESC *stubDesc, unsigned procNum)
{
    memset(rpcMessage, 0, sizeof *rpcMessage);
    memset(stubMessage, 0, sizeof *stubMessage);
    rpcMessage->ProcNum = procNum;
    rpcMessage->Connection = -1;
    stubMessage->RpcMsg = rpcMessage;
    stubMessage->StubDesc = stubDesc;
}

/* A conformant varying string: maximum count, offset, actual count, then the characters with their
   terminator; FC_C_WSTRING (0x25) has 2-byte characters, FC_C_CSTRING 1-byte ones. */
static unsigned stringCount(const unsigned char *memory, const unsigned char *format)
{
    unsigned n = 0;
    if (*format == 0x25) n = length16((const WCHAR *)memory);
    else n = strlen((const char *)memory);
    return n + 1;
}

void NdrConformantStringBufferSize(MIDL_STUB_MESSAGE *stubMessage, unsigned char *memory,
                                   const unsigned char *format)
{
    unsigned size = *format == 0x25 ? 2 : 1;
    stubMessage->BufferLength = ((stubMessage->BufferLength + 3) & ~3u) + 12 + stringCount(memory, format) * size;
}

unsigned char *NdrConformantStringMarshall(MIDL_STUB_MESSAGE *stubMessage, unsigned char *memory,
                                           const unsigned char *format)
{
    unsigned count = stringCount(memory, format), size = *format == 0x25 ? 2 : 1;
    while ((stubMessage->Buffer - stubMessage->BufferStart) & 3) *stubMessage->Buffer++ = 0;
    uint32_t header[3] = { count, 0, count };
    memcpy(stubMessage->Buffer, header, 12);
    memcpy(stubMessage->Buffer + 12, memory, count * size);
    stubMessage->Buffer += 12 + count * size;
    return NULL;
}

static void setBuffer(MIDL_STUB_MESSAGE *stubMessage, unsigned char *buffer, unsigned length)
{
    lowFree(stubMessage->RpcMsg->Buffer);
    stubMessage->RpcMsg->Buffer = buffer;
    stubMessage->RpcMsg->BufferLength = length;
    stubMessage->Buffer = stubMessage->BufferStart = buffer;
    stubMessage->BufferEnd = buffer + length;
}

/* Connects to the binding's address and endpoint, and gives the call its request buffer. There is
   no endpoint mapper here: an empty endpoint is EPT_S_NOT_REGISTERED. */
unsigned char *NdrGetBuffer(MIDL_STUB_MESSAGE *stubMessage, unsigned length, Binding *binding)
{
    RPC_MESSAGE *rpcMessage = stubMessage->RpcMsg;
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *found;
    rpcMessage->Handle = binding;
    if (!binding) RpcRaiseException(1702);
    if (!binding->endpoint[0]) RpcRaiseException(1753);
    if (getaddrinfo(binding->address[0] ? binding->address : NULL, binding->endpoint, &hints, &found))
        RpcRaiseException(1722); /* RPC_S_SERVER_UNAVAILABLE */
    for (struct addrinfo *a = found; a && rpcMessage->Connection < 0; a = a->ai_next) {
        int s = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (s >= 0 && connect(s, a->ai_addr, a->ai_addrlen) == 0) rpcMessage->Connection = s;
        else if (s >= 0) close(s);
    }
    freeaddrinfo(found);
    if (rpcMessage->Connection < 0) RpcRaiseException(1722);
    setBuffer(stubMessage, lowAlloc(length), length);
    return stubMessage->Buffer;
}

/* Sends the request up to bufferEnd and takes the reply in its place. A lost connection is
   RPC_S_CALL_FAILED; a fault from the server is raised as its status. */
unsigned char *NdrSendReceive(MIDL_STUB_MESSAGE *stubMessage, unsigned char *bufferEnd)
{
    RPC_MESSAGE *rpcMessage = stubMessage->RpcMsg;
    uint32_t header[2] = { rpcMessage->ProcNum, bufferEnd - rpcMessage->Buffer };
    if (!transfer(rpcMessage->Connection, header, 8, 1) ||
        !transfer(rpcMessage->Connection, rpcMessage->Buffer, header[1], 1) ||
        !transfer(rpcMessage->Connection, header, 8, 0))
        RpcRaiseException(1726);
    if (header[0]) RpcRaiseException(header[0]);
    unsigned char *reply = lowAlloc(header[1] ? header[1] : 1);
    setBuffer(stubMessage, reply, header[1]);
    if (!transfer(rpcMessage->Connection, reply, header[1], 0)) RpcRaiseException(1726);
    return stubMessage->Buffer;
}

void NdrFreeBuffer(MIDL_STUB_MESSAGE *stubMessage)
{
    RPC_MESSAGE *rpcMessage = stubMessage->RpcMsg;
    if (!rpcMessage) return;
    lowFree(rpcMessage->Buffer);
    rpcMessage->Buffer = NULL;
    if (rpcMessage->Connection >= 0) close(rpcMessage->Connection);
    rpcMessage->Connection = -1;
}
