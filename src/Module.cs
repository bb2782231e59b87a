/*
 * Holds the native entry points and small helpers that managed code uses to drive ATL-style
 * strings, variants, handles, registry keys, atom arrays, crypto keys and RPC clients through raw
 * pointers. Each helper reads or writes an object's fields as 32-bit ints at fixed byte offsets,
 * so the offsets below must match the native layout exactly. String helpers share one convention:
 * the string object holds a pointer to its character buffer, and a CStringData header with length,
 * allocated length and reference count sits 16 bytes before it. Construct helpers fill fields and
 * return self, Destroy helpers release owned native resources, and the Delete helpers run the
 * matching Destroy and then free the object itself when bit 0 of the flags is set.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using ATL;

internal partial class Module {
/// <summary>
/// InterlockedExchangePointer below uses this routine by reinterpreting pointer slots and values as
/// 32-bit ints.
/// </summary>
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int InterlockedExchange(int* target, int value);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern uint GetACP();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int GetLocaleInfoA(uint locale, uint lcType, sbyte* lcData, int dataLength);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern uint GetThreadLocale();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int GetVersionExW(_OSVERSIONINFOW* versionInfo);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void RaiseException(uint dwExceptionCode, uint dwExceptionFlags, uint nNumberOfArguments, uint* lpArguments);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void _CxxThrowException(void* pExceptionObject, _s__ThrowInfo* pThrowInfo);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void InitializeCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void DeleteCriticalSection(_RTL_CRITICAL_SECTION* lpCriticalSection);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe uint SysStringByteLen(ushort* bstr);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe ushort* SysAllocStringByteLen(sbyte* psz, uint len);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int VariantCopy(tagVARIANT* pvargDest, tagVARIANT* pvargSrc);
/// <summary>
/// Releases blocks freed by the atom-array helpers and by MIDL_user_free; those blocks must come
/// from the matching malloc.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void free(void* memory);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int UnregisterClassW(ushort* lpClassName, HINSTANCE__* hInstance);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookAlpha();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern int CryptReleaseContext(uint hProv, uint dwFlags);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* @new(uint size);
/// <summary>
/// DestroyCryptKey releases the key's exported data buffer at offset 4 through this call, so that
/// buffer must come from the array allocator.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void DeleteArray(void* memory);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* NewArray(uint size);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptEncrypt(uint hKey, uint hHash, int Final, uint dwFlags, byte* pbData, uint* pdwDataLen, uint dwBufLen);
/// <summary>
/// Each Delete helper calls this on the object itself, and only when bit 0 of its flags is set,
/// after the object's Destroy helper has run.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void delete(void* memory);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptDecrypt(uint hKey, uint hHash, int Final, uint dwFlags, byte* pbData, uint* pdwDataLen);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern int CryptDestroyHash(uint hHash);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptSetKeyParam(uint hKey, uint dwParam, byte* pbData, uint dwFlags);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptDeriveKey(uint hProv, uint Algid, uint hBaseData, uint dwFlags, uint* phKey);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptHashData(uint hHash, byte* pbData, uint dwDataLen, uint dwFlags);
/// <summary>
/// Every null-tolerant length calculation in this file calls this only after checking for null,
/// because a null pointer is mapped to length 0 first.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe uint wcslen(ushort* text);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptCreateHash(uint hProv, uint Algid, uint hKey, uint dwFlags, uint* phHash);
/// <summary>
/// CopyChars calls this with a byte count, so overlapping source and destination ranges are
/// handled.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* memmove(void* dst, void* src, uint len);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe uint SizeofResource(HINSTANCE__* hModule, HRSRC__* hResInfo);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* LockResource(void* hResData);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* LoadResource(HINSTANCE__* hModule, HRSRC__* hResInfo);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe HRSRC__* FindResourceW(HINSTANCE__* hModule, ushort* lpName, ushort* lpType);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe HRSRC__* FindResourceExW(HINSTANCE__* hModule, ushort* lpType, ushort* lpName, ushort wLanguage);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe HINSTANCE__* GetHInstanceAt(CAtlBaseModule* module, int index);
/// <summary>
/// AddRefStringData applies this to the reference count at offset 12 of a CStringData header.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int InterlockedIncrement(int* addend);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int InterlockedDecrement(int* addend);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptAcquireContextW(uint* phProv, ushort* pszContainer, ushort* pszProvider, uint dwProvType, uint dwFlags);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern int CryptDestroyKey(uint hKey);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptGetHashParam(uint hHash, uint dwParam, byte* pbData, uint* pdwDataLen, uint dwFlags);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptGenKey(uint hProv, uint Algid, uint dwFlags, uint* phKey);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptImportKey(uint hProv, byte* pbData, uint dwDataLen, uint hPubKey, uint dwFlags, uint* phKey);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void __CxxUnregisterExceptionObject(void* pExceptionObj, int fInPlace);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int __CxxRegisterExceptionObject(void* pExceptionObj, void* pExcRegistration);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern int __CxxQueryExceptionSize();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int __CxxDetectRethrow(void* pExcepInfo);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int __CxxExceptionFilter(void* excPointers, void* pType, int attrs, void* per);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookBeta();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int CryptExportKey(uint hKey, uint hExpKey, uint dwBlobType, uint dwFlags, byte* pbData, uint* pdwDataLen);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookGamma();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void VariantInit(tagVARIANT* pvarg);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* CoTaskMemAlloc(uint cb);
/// <summary>
/// MIDL_user_allocate forwards here; blocks from it are released through free in MIDL_user_free.
/// </summary>
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* malloc(uint size);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern uint GetLastError();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int GetErrorInfo(uint dwReserved, IErrorInfo** pperrinfo);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void* LocalFree(void* hMem);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe uint FormatMessageW(uint dwFlags, void* lpSource, uint dwMessageId, uint dwLanguageId, ushort* lpBuffer, uint nSize, sbyte** Arguments);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void SysFreeString(ushort* bstr);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern uint GetSystemDefaultLCID();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookDelta();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookEpsilon();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int MultiByteToWideChar(uint CodePage, uint dwFlags, sbyte* lpMultiByteStr, int cchMultiByte, ushort* lpWideCharStr, int cchWideChar);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int WideCharToMultiByte(uint CodePage, uint dwFlags, ushort* lpWideCharStr, int cchWideChar, sbyte* lpMultiByteStr, int cchMultiByte, sbyte* lpDefaultChar, int* lpUsedDefaultChar);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int _vscwprintf(ushort* pszFormat, sbyte* args);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int vswprintf(ushort* pszBuffer, ushort* pszFormat, sbyte* args);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int lstrlenW(ushort* text);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int GetComputerNameW(ushort* buffer, uint* size);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int lstrlenA(sbyte* text);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookZeta();
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int RpcBindingFree(void** binding);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int RpcBindingSetAuthInfoW(void* binding, ushort* serverPrincipalName, uint authnLevel, uint authnService, void* authIdentity, uint authzService);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int RpcStringFreeW(ushort** text);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void Sleep(uint milliseconds);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int RpcBindingFromStringBindingW(ushort* stringBinding, void** binding);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int RpcStringBindingComposeW(ushort* objectUuid, ushort* protocolSequence, ushort* networkAddress, ushort* endPoint, ushort* options, ushort** stringBinding);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookEta();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookTheta();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookIota();
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrFreeBuffer(_MIDL_STUB_MESSAGE* stubMessage);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrPointerUnmarshall(_MIDL_STUB_MESSAGE* stubMessage, byte** memory, byte* format, byte mustAlloc);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrConvert(_MIDL_STUB_MESSAGE* stubMessage, byte* format);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrSendReceive(_MIDL_STUB_MESSAGE* stubMessage, byte* bufferEnd);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrConformantStringMarshall(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrGetBuffer(_MIDL_STUB_MESSAGE* stubMessage, uint bufferLength, void* handle);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrConformantStringBufferSize(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrClientInitializeNew(_RPC_MESSAGE* rpcMessage, _MIDL_STUB_MESSAGE* stubMessage, _MIDL_STUB_DESC* stubDescriptor, uint procNum);
[DllImport("win32")]
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void RpcRaiseException(int exception);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrConformantArrayMarshall(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrConformantArrayBufferSize(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe byte* NdrPointerMarshall(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe void NdrPointerBufferSize(_MIDL_STUB_MESSAGE* stubMessage, byte* memory, byte* format);
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern void NativeHookKappa();
[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
[SuppressUnmanagedCodeSecurity]
public static extern unsafe int NativeHookLambda(void* first, uint count, void* second);

/// <summary>
/// Swaps the pointer stored at pp for pNew atomically and returns the previous pointer. Both
/// pointers are passed as 32-bit ints, so this is only correct where a pointer fits in an int,
/// matching the rest of the file's layout assumptions.
/// </summary>
public static unsafe void *InterlockedExchangePointer(void **pp, void *pNew) {
    return (void *) Module.InterlockedExchange((int *) pp, (int) pNew);
}

/// <summary>
/// Returns the fixed code page value 3 without asking the system; callers that convert text get
/// this constant regardless of the active code page.
/// </summary>
public static uint GetConversionACP() {
    return 3;
}

/// <summary>
/// Raises a structured exception with no extra arguments, so the argument count is 0 and the
/// argument pointer is null.
/// </summary>
public static unsafe void AtlRaiseException(uint dwExceptionCode, uint dwExceptionFlags) {
    Module.RaiseException(dwExceptionCode, dwExceptionFlags, 0, null);
}

/// <summary>
/// Stores the HRESULT as the object's only field at offset 0 and returns the same pointer, so the
/// caller can throw or inspect it immediately.
/// </summary>
[SpecialName]
public static unsafe CAtlException* ConstructAtlException(CAtlException *self, int hr) {
    *(int *) self = hr;
    return self;
}

/// <summary>
/// Returns 0 when the critical section initializes. If initialization throws, the exception code
/// picks the result: the out-of-memory status becomes E_OUTOFMEMORY and every other code becomes
/// E_FAIL, so callers only see these three values.
/// </summary>
public static unsafe int InitCriticalSection(CComCriticalSection *self) {
    int result = 0;
    try {
        Module.InitializeCriticalSection((_RTL_CRITICAL_SECTION *) self);
    } catch {
        // The exception code is read inside the handler, because it is only available while the
        // exception is being handled.
        if (Marshal.GetExceptionCode() != unchecked((int)0xC0000017)) // STATUS_NO_MEMORY
            result = unchecked((int)0x80004005); // E_FAIL
        else
            result = unchecked((int)0x8007000E); // E_OUTOFMEMORY
    }
    return result;
}

/// <summary>
/// Deletes the critical section that InitCriticalSection set up and always reports 0; calling it on
/// a section that was never initialized is not guarded here.
/// </summary>
public static unsafe int TermCriticalSection(CComCriticalSection *self) {
    Module.DeleteCriticalSection((_RTL_CRITICAL_SECTION *) self);
    return 0;
}

/// <summary>
/// The module instance handle is the 32-bit field at offset 4 of the base module.
/// </summary>
public static unsafe HINSTANCE__* GetModuleInstance(CAtlBaseModule *self) {
    return (HINSTANCE__ *) *(int *) ((byte *) self + 4);
}

/// <summary>
/// Copy-constructs a BSTR wrapper by allocating a new string with the same byte length as the
/// source, so embedded nulls are kept. A null source yields a null copy without error.
/// </summary>
[SpecialName]
public static unsafe CComBSTR* CopyConstructBstr(CComBSTR *self, CComBSTR *src) {
    // Holds the new BSTR as an int so it can be stored directly into the wrapper's single field.
    int copy;
    // The wrapper's only field, at offset 0, is the BSTR pointer.
    uint source = (uint) (*(int *) src);
    if (source == 0)
        copy = 0;
    else
        copy = (int) Module.SysAllocStringByteLen(
                (sbyte *) (*(int *) src), 
                Module.SysStringByteLen((ushort *) source)
            );
    *(int *) self = copy;
    // The destination field is written before this check, so on failure self holds null when
    // AtlThrow raises E_OUTOFMEMORY; a null source never throws because it is excluded here.
    if (*(int *) src != 0 && copy == 0)
        Module.AtlThrow(unchecked((int)0x8007000E) // E_OUTOFMEMORY
            );
    return self;
}

/// <summary>
/// Returns a freshly allocated copy of the wrapped BSTR, or null when the wrapper is empty; the
/// caller owns the returned string and must free it with SysFreeString.
/// </summary>
public static unsafe ushort* CopyBstr(CComBSTR *self) {
    uint bstr = (uint) (*(int *) self);
    if (bstr == 0)
        return null;
    return Module.SysAllocStringByteLen(
            (sbyte *) (*(int *) self), 
            Module.SysStringByteLen((ushort *) bstr)
        );
}

/// <summary>
/// Reports whether the BSTR pointer at offset 0 is null; an empty but allocated BSTR counts as not
/// null.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool IsBstrNull(CComBSTR *self) {
    return *(int *) self == 0;
}

/// <summary>
/// The type tag at offset 0 is cleared first so VariantCopy treats the destination as empty and
/// does not try to release leftover contents.
/// </summary>
[SpecialName]
public static unsafe CComVariant* CopyConstructVariant(CComVariant *self, CComVariant *varSrc) {
    *(short *) self = 0;
    int hr = Module.VariantCopy(
            (tagVARIANT *) self, 
            (tagVARIANT *) varSrc
        );
    // On a failed copy the destination is turned into an error value: type tag 10 at offset 0 and
    // the failing HRESULT at offset 8. The constructor therefore never throws; callers must check
    // the tag to detect a failed copy.
    if (hr < 0) {
        *(short *) self = 10;
        *(int *) ((byte *) self + 8) = hr;
    }
    return self;
}

/// <summary>
/// Unlike the copy constructor, this returns VariantCopy's HRESULT unchanged and leaves the
/// destination as VariantCopy left it on failure.
/// </summary>
public static unsafe int CopyVariant(CComVariant *self, tagVARIANT *pSrc) {
    return Module.VariantCopy((tagVARIANT *) self, pSrc);
}

/// <summary>
/// Copies like CopyVariant but records a failure inside the variant instead of returning it, using
/// the same tag 10 and HRESULT-at-offset-8 form as the copy constructor.
/// </summary>
public static unsafe void InternalCopyVariant(CComVariant *self, tagVARIANT *pSrc) {
    int hr = Module.VariantCopy((tagVARIANT *) self, pSrc);
    if (hr < 0) {
        *(short *) self = 10;
        *(int *) ((byte *) self + 8) = hr;
    }
}

/// <summary>
/// Moves, not duplicates, the handle: the source's field is read, then zeroed, then stored in self,
/// so exactly one wrapper owns the handle afterward. If self and other are the same object the
/// handle survives, because it is saved before the source is cleared.
/// </summary>
[SpecialName]
public static unsafe CHandle* CopyConstructHandle(CHandle *self, CHandle *other) {
    *(int *) self = 0;
    void * handle = (void *) *(int *) other;
    *(int *) other = 0;
    *(int *) self = (int) handle;
    return self;
}

/// <summary>
/// Overwrites the handle field without closing any handle it already held, so the caller must
/// detach or close the old one first.
/// </summary>
public static unsafe void AttachHandle(CHandle *self, void *handle) {
    *(int *) self = (int) handle;
}

/// <summary>
/// Returns the held handle and zeroes the field, handing ownership to the caller; on an empty
/// wrapper it returns null.
/// </summary>
public static unsafe void* DetachHandle(CHandle *self) {
    int handle = *(int *) self;
    *(int *) self = 0;
    return (void *) handle;
}

/// <summary>
/// The window-class atom array lives at offset 32 of the window module and uses the same
/// three-field layout as AtomArray: data pointer, count at +4, capacity at +8.
/// </summary>
public static unsafe void ClearWindowClassAtoms(_ATL_WIN_MODULE70 *self) {
    byte *atoms = (byte *) self + 32;
    uint data = (uint) (*(int *) atoms);
    // The buffer is freed only when present, but count and capacity are reset in every case, so
    // calling this twice is harmless.
    if (data != 0) {
        Module.free((void *) data);
        *(int *) atoms = 0;
    }
    *(int *) (atoms + 4) = 0;
    *(int *) (atoms + 8) = 0;
}

[SpecialName]
public static unsafe CRegKey* CopyConstructRegKey(CRegKey *self, CRegKey *key) {
    *(int *) self = 0;
    HKEY__ * handle = (HKEY__ *) *(int *) key;
    *(int *) key = 0;
    *(int *) self = (int) handle;
    return self;
}

public static unsafe HKEY__* DetachRegKey(CRegKey *self) {
    int handle = *(int *) self;
    *(int *) self = 0;
    return (HKEY__ *) handle;
}

public static unsafe void AttachRegKey(CRegKey *self, HKEY__ *hKey) {
    *(int *) self = (int) hKey;
}

/// <summary>
/// Validates the module before touching it: a null pointer or a first field other than 44 returns
/// E_INVALIDARG and leaves the structure unchanged.
/// </summary>
public static unsafe int AtlWinModuleInit(_ATL_WIN_MODULE70 *pWinModule) {
    if (pWinModule == null)
        return unchecked((int)0x80070057); // E_INVALIDARG
    if (*(int *) pWinModule != 44)
        return unchecked((int)0x80070057); // E_INVALIDARG
    *(int *) ((byte *) pWinModule + 28) = 0;
    return Module.InitCriticalSection((CComCriticalSection *) 
                ((byte *) pWinModule + 4));
}

/// <summary>
/// An atom array is three ints: buffer pointer at offset 0, element count at +4 and capacity at +8,
/// all zero when empty.
/// </summary>
[SpecialName]
public static unsafe AtomArray* ConstructAtomArray(AtomArray *self) {
    *(int *) self = 0;
    *(int *) ((byte *) self + 4) = 0;
    *(int *) ((byte *) self + 8) = 0;
    return self;
}

/// <summary>
/// Frees the buffer if present and resets count and capacity; the array is empty and reusable
/// afterward.
/// </summary>
public static unsafe void DestroyAtomArray(AtomArray *self) {
    uint data = (uint) (*(int *) self);
    if (data != 0) {
        Module.free((void *) data);
        *(int *) self = 0;
    }
    *(int *) ((byte *) self + 4) = 0;
    *(int *) ((byte *) self + 8) = 0;
}

/// <summary>
/// Returns the element count at offset 4, not the capacity at offset 8.
/// </summary>
public static unsafe int GetAtomArraySize(AtomArray *self) {
    return *(int *) ((byte *) self + 4);
}

/// <summary>
/// Same steps as DestroyAtomArray: free the buffer when set, then zero all three fields, so a
/// cleared array can be refilled.
/// </summary>
public static unsafe void RemoveAllAtoms(AtomArray *self) {
    uint data = (uint) (*(int *) self);
    if (data != 0) {
        Module.free((void *) data);
        *(int *) self = 0;
    }
    *(int *) ((byte *) self + 4) = 0;
    *(int *) ((byte *) self + 8) = 0;
}

/// <summary>
/// Returns the address of element nIndex, each element being two bytes. For example, index 3 with a
/// buffer at 0x1000 yields 3*2 + 0x1000 = 0x1006. Valid indexes run from 0 to count minus 1.
/// </summary>
public static unsafe ushort* GetAtomAt(AtomArray *self, int nIndex) {
    if (nIndex >= 0 && nIndex < *(int *) ((byte *) self + 4))
        return (ushort *) (nIndex * 2 + *(int *) self);
    // Out-of-range indexes, including negatives, raise the bounds exception with flag 1 instead of
    // returning garbage; null is returned only if that exception is ever continued past.
    Module.RaiseException(0xC000008C, 1, 0, null); // EXCEPTION_ARRAY_BOUNDS_EXCEEDED
    return null;
}

/// <summary>
/// String resources are grouped sixteen per block, so the block name is id shifted right by 4 plus
/// 1; id 35 gives 35 &gt;&gt; 4 + 1 = 3. A missing block returns null before the three-argument
/// overload is called.
/// </summary>
public static unsafe ATLSTRINGRESOURCEIMAGE* AtlGetStringResourceImage(HINSTANCE__ *hInstance, uint id) {
    HRSRC__ * resource = Module.FindResourceW(hInstance, 
                    (ushort *) (ushort) ((id >> 4) + 1), (ushort *) 6);
    if (resource == null)
        return null;
    return Module.AtlGetStringResourceImage(hInstance, resource, id);
}

/// <summary>
/// Same block calculation as the overload above, but FindResourceExW takes type before name and
/// restricts the search to wLanguage; a missing block returns null.
/// </summary>
public static unsafe ATLSTRINGRESOURCEIMAGE* AtlGetStringResourceImage(HINSTANCE__ *hInstance, uint id, ushort wLanguage) {
    HRSRC__ * resource = Module.FindResourceExW(hInstance, (ushort *) 6, 
                    (ushort *) (ushort) ((id >> 4) + 1), 
                    wLanguage);
    if (resource == null)
        return null;
    return Module.AtlGetStringResourceImage(hInstance, resource, id);
}

/// <summary>
/// The character buffer starts immediately after the 16-byte CStringData header.
/// </summary>
public static unsafe void* GetStringDataBuffer(CStringData *self) {
    return (byte *) self + 16;
}

/// <summary>
/// The reference count at offset 12 is incremented atomically so threads sharing one string buffer
/// keep an exact count.
/// </summary>
public static unsafe void AddRefStringData(CStringData *self) {
    Module.InterlockedIncrement((int *) ((byte *) self + 12));
}

/// <summary>
/// A negative reference count marks the buffer as locked.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool IsStringDataLocked(CStringData *self) {
    return *(int *) ((byte *) self + 12) < 0;
}

/// <summary>
/// A count above 1 means more than one string points at this buffer, so writers must fork before
/// modifying it.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool IsStringDataShared(CStringData *self) {
    return *(int *) ((byte *) self + 12) > 1;
}

/// <summary>
/// Returns nLength unchanged and ignores pszSrc; the source text is never read.
/// </summary>
public static unsafe int GetBaseTypeLength(ushort *pszSrc, int nLength) {
    return nLength;
}

/// <summary>
/// The CryptoAPI key handle is the field at offset 0 of CryptKey.
/// </summary>
public static unsafe uint GetKeyHandle(CryptKey *self) {
    return (uint) (*(int *) self);
}

/// <summary>
/// Lays out CCrypt as password pointer at offset 0, provider handle at +4 (zero until acquired),
/// algorithm id at +8 and provider name string at +12. The password pointer is stored as given, so
/// its memory must outlive the object.
/// </summary>
[SpecialName]
public static unsafe CCrypt* ConstructCrypt(CCrypt *self, ushort* asPassword, 
                uint aAlgorithm, ushort* asProvider) {
    *(int *) self = (int) asPassword;
    *(int *) ((byte *) self + 4) = 0;
    *(int *) ((byte *) self + 8) = (int) aAlgorithm;
    Module.ConstructString((CStringW *) ((byte *) self + 12), asProvider);
    return self;
}

/// <summary>
/// Releases the provider context only when the handle at offset 4 is non-zero, then clears it; it
/// always returns true, even when no context was held, so a second call is harmless.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool CloseCrypt(CCrypt *self) {
    uint provider = (uint) (*(int *) ((byte *) self + 4));
    if (provider != 0)
        Module.CryptReleaseContext(provider, 0);
    *(int *) ((byte *) self + 4) = 0;
    return true;
}

/// <summary>
/// Moves from the source's buffer pointer back 16 bytes to its header, passes that header to
/// CloneData, and points self at the buffer following the returned header.
/// </summary>
[SpecialName]
public static unsafe CStringW* ConstructString(CStringW *self, CStringW *strSrc) {
    CStringData * data = Module.CloneData((CStringData *) (*(int *) strSrc - 16));
    *(int *) self = (int) ((byte *) data + 16);
    return self;
}

public static unsafe CStringW* AddAssign(CStringW *self, ushort ch) {
    Module.AppendChar((CSimpleStringW *) self, ch);
    return self;
}

public static unsafe ushort* ToStringPointer(CSimpleStringW *self) {
    return (ushort *) *(int *) self;
}

/// <summary>
/// The single test is negative when the reference count exceeds 1 or the allocated length at +8 is
/// below nLength. With 1 reference and 10 allocated, asking for 12 gives 0 | -2, which is negative,
/// so PrepareWrite2 runs; asking for 8 gives 0 | 2 and does nothing. A negative (locked) count
/// makes 1 minus it positive, so locking alone does not trigger the call.
/// </summary>
public static unsafe void Preallocate(CSimpleStringW *self, int nLength) {
    CStringData * data = (CStringData *) (*(int *) self - 16);
    if (((1 - *(int *) ((byte *) data + 12)) | 
                    (*(int *) ((byte *) data + 8) - nLength)) < 0)
        Module.PrepareWrite2(self, nLength);
}

/// <summary>
/// Delegates to ConstructSimpleString with the same arguments and returns self so it can be used as
/// a constructor result.
/// </summary>
[SpecialName]
public static unsafe CStringW* ConstructString(CStringW *self, ushort* pch, int nLength, 
                        IAtlStringMgr *pStringMgr) {
    Module.ConstructSimpleString((CSimpleStringW *) self, pch, nLength, pStringMgr);
    return self;
}

/// <summary>
/// A null source is treated as an empty string: length 0 is passed to SetString instead of calling
/// wcslen on null.
/// </summary>
public static unsafe CStringW* Assign(CStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.SetString((CSimpleStringW *) self, pszSrc, length);
    return self;
}

/// <summary>
/// Treats a non-null pointer below 65536 as a string resource id packed into a pointer; the low 16
/// bits become the id. It returns true for every such value even when no module holds the resource
/// and nothing was loaded, and false for real string pointers and null.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool CheckImplicitLoad(CStringW *self, void *pv) {
    HINSTANCE__ * instance;
    uint id;
    bool loaded = false;
    if (pv != null && (ulong) pv < 65536) {
        id = ((ushort) pv);
        instance = Module.AtlFindStringResourceInstance(id, 0);
        if (instance != null)
            Module.LoadString(self, instance, id);
        loaded = true;
    }
    return loaded;
}

[SpecialName]
public static unsafe CSimpleStringW* ConstructSimpleString(CSimpleStringW *self, CSimpleStringW *strSrc) {
    CStringData * data = (CStringData *) (*(int *) strSrc - 16);
    *(int *) self = (int) ((byte *) Module.CloneData(data) + 16);
    return self;
}

public static unsafe CSimpleStringW* AddAssign(CSimpleStringW *self, ushort ch) {
    Module.AppendChar(self, ch);
    return self;
}

public static unsafe ushort* GetString(CSimpleStringW *self) {
    return (ushort *) *(int *) self;
}

/// <summary>
/// Points self at the buffer following the header; the header's reference count is not changed
/// here.
/// </summary>
public static unsafe void AttachStringData(CSimpleStringW *self, CStringData *pData) {
    *(int *) self = (int) ((byte *) pData + 16);
}

/// <summary>
/// Inverse of AttachStringData: subtracting 16 from the buffer pointer recovers the header.
/// </summary>
public static unsafe CStringData* GetStringData(CSimpleStringW *self) {
    return (CStringData *) (*(int *) self - 16);
}

/// <summary>
/// Ensures a private buffer with room for nLength characters using the same combined test as
/// Preallocate, then returns the possibly moved buffer pointer, so any earlier buffer pointer must
/// not be reused.
/// </summary>
public static unsafe ushort* PrepareWrite(CSimpleStringW *self, int nLength) {
    CStringData * data = (CStringData *) (*(int *) self - 16);
    if (((1 - *(int *) ((byte *) data + 12)) | 
                    (*(int *) ((byte *) data + 8) - nLength)) < 0)
        Module.PrepareWrite2(self, nLength);
    return (ushort *) *(int *) self;
}

/// <summary>
/// Returns 0 without touching the string when no module holds resource nID; otherwise the result of
/// the three-argument LoadString is returned.
/// </summary>
public static unsafe int LoadString(CStringW *self, uint nID) {
    HINSTANCE__ * instance = Module.AtlFindStringResourceInstance(nID, 0);
    if (instance == null)
        return 0;
    return Module.LoadString(self, instance, nID);
}

public static unsafe CSimpleStringW* Assign(CSimpleStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.SetString(self, pszSrc, length);
    return self;
}

/// <summary>
/// Grows or unshares the buffer so it can hold at least nLength characters and never less than the
/// current length at offset 4. A shared buffer (count above 1) is forked at that size; otherwise a
/// too-small buffer is reallocated with headroom.
/// </summary>
public static unsafe void PrepareWrite2(CSimpleStringW *self, int nLength) {
    int newLength;
    CStringData * data = (CStringData *) (*(int *) self - 16);
    int allocLength;
    int currentLength = *(int *) ((byte *) data + 4);
    // Raising nLength to the current length keeps the existing text intact when a caller asks for
    // fewer characters than are stored.
    if (currentLength > nLength)
        nLength = currentLength;
    if (*(int *) ((byte *) data + 12) > 1)
        Module.Fork(self, nLength);
    else {
        // Growth doubles small buffers and adds 1024 to large ones, then never goes below the
        // request. With 10 allocated and 12 requested: 10 is at most 1024, so 20, which covers 12,
        // giving 20. With 2000 allocated and 2100 requested: 2000 + 1024 = 3024.
        allocLength = *(int *) ((byte *) data + 8);
        if (allocLength < nLength) {
            newLength = allocLength;
            if (newLength > 1024)
                newLength = newLength + 1024;
            else
                newLength = newLength << 1;
            if (newLength < nLength)
                newLength = nLength;
            Module.Reallocate(self, newLength);
        }
    }
}

/// <summary>
/// Same as PrepareWrite with nMinBufferLength as the target; the returned buffer pointer replaces
/// any previous one.
/// </summary>
public static unsafe ushort* GetBuffer(CSimpleStringW *self, int nMinBufferLength) {
    CStringData * data = (CStringData *) (*(int *) self - 16);
    if (((1 - *(int *) ((byte *) data + 12)) | 
                    (*(int *) ((byte *) data + 8) - nMinBufferLength)) < 0)
        Module.PrepareWrite2(self, nMinBufferLength);
    return (ushort *) *(int *) self;
}

/// <summary>
/// Null becomes length 0 before delegating to the length-taking SetString overload.
/// </summary>
public static unsafe void SetString(CSimpleStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.SetString(self, pszSrc, length);
}

/// <summary>
/// Always throws E_OUTOFMEMORY through AtlThrow; it does not return normally.
/// </summary>
public static void ThrowMemoryException() {
    Module.AtlThrow(unchecked((int)0x8007000E)); // E_OUTOFMEMORY
}

public static unsafe HINSTANCE__* FindStringResourceInstance(uint nID) {
    return Module.AtlFindStringResourceInstance(nID, 0);
}

/// <summary>
/// Null returns 0 instead of being passed to wcslen.
/// </summary>
public static unsafe int StringLength(ushort *psz) {
    if (psz == null)
        return 0;
    return (int) Module.wcslen(psz);
}

/// <summary>
/// The count is in characters and is doubled to bytes, so 5 characters move 10 bytes; memmove keeps
/// overlapping copies correct.
/// </summary>
public static unsafe void CopyChars(ushort *pchDest, ushort *pchSrc, int nChars) {
    Module.memmove(pchDest, pchSrc, ((uint) (nChars << 1)));
}

/// <summary>
/// CryptKey holds the key handle at offset 0, an exported-data buffer at +4 and that buffer's
/// length at +8; the buffer and length start at zero.
/// </summary>
[SpecialName]
public static unsafe CryptKey* ConstructCryptKey(CryptKey *self, uint keyHandle) {
    *(int *) self = (int) keyHandle;
    *(int *) ((byte *) self + 4) = 0;
    *(int *) ((byte *) self + 8) = 0;
    return self;
}

/// <summary>
/// Destroys the key only when its handle is non-zero and frees the exported-data buffer only when
/// present; the fields are not reset afterward, so a second call would act on the same values.
/// </summary>
public static unsafe void DestroyCryptKey(CryptKey *self) {
    uint keyData;
    uint keyHandle = (uint) (*(int *) self);
    if (keyHandle != 0)
        Module.CryptDestroyKey(keyHandle);
    keyData = (uint) (*(int *) ((byte *) self + 4));
    if (keyData != 0)
        Module.DeleteArray((void*) keyData);
}

[SpecialName]
public static unsafe CDBPropSet* CopyConstructPropSet(CDBPropSet *self, CDBPropSet *propset) {
    Module.CopyPropSet(self, propset);
    return self;
}

[SpecialName]
public static unsafe CDBPropIDSet* CopyConstructPropIdSet(CDBPropIDSet *self, CDBPropIDSet *propidset) {
    Module.CopyPropIdSet(self, propidset);
    return self;
}

[SpecialName]
public static unsafe CSession* ConstructSession(CSession *self) {
    *(int *) self = 0;
    return self;
}

[SpecialName]
public static unsafe CDataSource* ConstructDataSource(CDataSource *self) {
    *(int *) self = 0;
    return self;
}

/// <summary>
/// The Error object keeps the thread's last error code at offset 16; DescribeRpcError later reads
/// the same slot.
/// </summary>
public static unsafe void CaptureLastError(Error *self) {
    *(int *) ((byte *) self + 16) = ((int) Module.GetLastError());
}

/// <summary>
/// Forwards to the CSimpleStringW overload, which shares or copies the source according to that
/// overload.
/// </summary>
public static unsafe CStringW* Assign(CStringW *self, CStringW *strSrc) {
    Module.Assign((CSimpleStringW *) self, (CSimpleStringW *) strSrc);
    return self;
}

/// <summary>
/// Null appends nothing: length 0 is passed to Append instead of calling wcslen.
/// </summary>
public static unsafe CStringW* AddAssign(CStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.Append((CSimpleStringW *) self, pszSrc, length);
    return self;
}

public static unsafe CSimpleStringW* AddAssign(CSimpleStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.Append(self, pszSrc, length);
    return self;
}

[SpecialName]
public static unsafe ComPtrBase* ConstructComPtrBase(ComPtrBase *self) {
    *(int *) self = 0;
    return self;
}

/// <summary>
/// Returns the address of the interface slot itself, which must be empty when passed to a routine
/// that fills it.
/// </summary>
public static unsafe IErrorInfo** ErrorInfoAddress(ErrorInfoPtr *self) {
    return (IErrorInfo **) self;
}

/// <summary>
/// Returns the stored interface pointer cast to a type whose reference counting differs from the
/// plain interface, without changing its reference count.
/// </summary>
public static unsafe NoAddRefErrorInfo* ErrorInfoArrow(ErrorInfoPtr *self) {
    return (NoAddRefErrorInfo *) *(int *) self;
}

[SpecialName]
public static unsafe ErrorObjectPtr* ConstructErrorObjectPtr(ErrorObjectPtr *self) {
    *(int *) self = 0;
    return self;
}

/// <summary>
/// Each pointer wrapper holds its interface pointer as the only field at offset 0; these getters
/// return it without adding a reference.
/// </summary>
public static unsafe IErrorRecords* GetErrorRecords(ErrorRecordsPtr *self) {
    return (IErrorRecords *) *(int *) self;
}

public static unsafe IErrorRecords** ErrorRecordsAddress(ErrorRecordsPtr *self) {
    return (IErrorRecords **) self;
}

public static unsafe NoAddRefErrorRecords* ErrorRecordsArrow(ErrorRecordsPtr *self) {
    return (NoAddRefErrorRecords *) *(int *) self;
}

[SpecialName]
public static unsafe CommandPtr* ConstructCommandPtr(CommandPtr *self) {
    *(int *) self = 0;
    return self;
}

public static unsafe IDBInitialize* GetDBInitialize(DBInitializePtr *self) {
    return (IDBInitialize *) *(int *) self;
}

[SpecialName]
public static unsafe RowsetPtr* ConstructRowsetPtr(RowsetPtr *self) {
    *(int *) self = 0;
    return self;
}

public static unsafe IOpenRowset* GetOpenRowset(OpenRowsetPtr *self) {
    return (IOpenRowset *) *(int *) self;
}

public static unsafe void Append(CSimpleStringW *self, ushort *pszSrc) {
    int length;
    if (pszSrc == null)
        length = 0;
    else
        length = ((int) Module.wcslen(pszSrc));
    Module.Append(self, pszSrc, length);
}

[SpecialName]
public static unsafe ErrorInfoPtr* ConstructErrorInfoPtr(ErrorInfoPtr *self) {
    *(int *) self = 0;
    return self;
}

[SpecialName]
public static unsafe ErrorRecordsPtr* ConstructErrorRecordsPtr(ErrorRecordsPtr *self) {
    *(int *) self = 0;
    return self;
}

[SpecialName]
public static unsafe DBInitializePtr* ConstructDBInitializePtr(DBInitializePtr *self) {
    *(int *) self = 0;
    return self;
}

[SpecialName]
public static unsafe OpenRowsetPtr* ConstructOpenRowsetPtr(OpenRowsetPtr *self) {
    *(int *) self = 0;
    return self;
}

public static unsafe IErrorInfo* GetErrorInfoPointer(ErrorInfoPtr *self) {
    return (IErrorInfo *) *(int *) self;
}

/// <summary>
/// The binding handle is the first field of RPCClient, so the object's address doubles as the
/// handle's address.
/// </summary>
public static unsafe void** GetBindingHandle(RPCClient *self) {
    return (void **) self;
}

/// <summary>
/// A print-spy server is an RPC client at offset 0, so destroying it is destroying that client.
/// </summary>
public static unsafe void DestroyPrintSpyServer(PrintSpyServer *self) {
    Module.DestroyRpcClient((RPCClient *) self);
}

/// <summary>
/// Forwards protocol, address and endpoint to the RPC client connect routine and returns its status
/// code unchanged.
/// </summary>
public static unsafe int ConnectPrintSpyServer(PrintSpyServer *self, ushort *sProtocol, 
                                ushort *sAddress, ushort *sEndPoint) {
    return Module.ConnectRpcClient((RPCClient *) self, sProtocol, sAddress, sEndPoint);
}

/// <summary>
/// Returns the number of wide characters the formatted text needs, excluding the terminator, so the
/// caller can size the buffer before FormatString.
/// </summary>
public static unsafe int GetFormattedLength(ushort *pszFormat, sbyte *args) {
    return Module._vscwprintf(pszFormat, args);
}

/// <summary>
/// The buffer must already be large enough, typically sized with GetFormattedLength plus one for
/// the terminator.
/// </summary>
public static unsafe int FormatString(ushort *pszBuffer, ushort *pszFormat, sbyte *args) {
    return Module.vswprintf(pszBuffer, pszFormat, args);
}

public static unsafe uint GetKeyDataLength(CryptKey *self) {
    return (uint) (*(int *) ((byte *) self + 8));
}

public static unsafe byte *GetKeyData(CryptKey *self) {
    return (byte *) *(int *) ((byte *) self + 4);
}

/// <summary>
/// Exports this key using the handle read from offset 0 of apPublicKey and the constant 1 as the
/// third argument to ExportKey.
/// </summary>
public static unsafe void ExportKeyWith(CryptKey *self, CryptKey *apPublicKey) {
    Module.ExportKey(self, (uint) (*(int *) apPublicKey), 1);
}

/// <summary>
/// The byte at offset 4 is the connected flag; non-zero means a binding handle is held.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool IsRpcClientConnected(RPCClient *self) {
    return *(sbyte *) ((byte *) self + 4) != 0;
}

/// <summary>
/// Disconnects only when the connected flag is set, so calling it on an unconnected server does
/// nothing.
/// </summary>
public static unsafe void DisconnectPrintSpyServer(PrintSpyServer* self) {
    if (*(sbyte *) ((byte *) self + 4) != 0)
        Module.DisconnectRpcClient((RPCClient *) self);
}

/// <summary>
/// Destroys the object's contents, then frees its memory only when bit 0 of flags is set; other
/// bits are ignored. The original pointer is returned in both cases, so after deletion it must not
/// be dereferenced.
/// </summary>
public static unsafe void* DeleteError(Error *self, uint flags) {
    Module.DestroyError(self);
    if ((flags & 1) != 0)
        Module.delete(self);
    return self;
}

/// <summary>
/// Same two-step pattern as DeleteError for an RPC error.
/// </summary>
public static unsafe void* DeleteRpcError(RPCError *self, uint flags) {
    Module.DestroyRpcError(self);
    if ((flags & 1) != 0)
        Module.delete(self);
    return self;
}

/// <summary>
/// Same pattern; the RPC binding is released by DestroyPrintSpyServer before the memory may be
/// freed.
/// </summary>
public static unsafe void* DeletePrintSpyServer(PrintSpyServer *self, uint flags) {
    Module.DestroyPrintSpyServer(self);
    if ((flags & 1) != 0)
        Module.delete(self);
    return self;
}

/// <summary>
/// Same pattern; the key handle and its exported buffer are released by DestroyCryptKey before the
/// memory may be freed.
/// </summary>
public static unsafe void* DeleteCryptKey(CryptKey *self, uint flags) {
    Module.DestroyCryptKey(self);
    if ((flags & 1) != 0)
        Module.delete(self);
    return self;
}

/// <summary>
/// An RPC error is destroyed as its Error base, so any extra state must already be held in Error's
/// fields.
/// </summary>
public static unsafe void DestroyRpcError(RPCError *self) {
    Module.DestroyError((Error *) self);
}

/// <summary>
/// Only the connected flag is initialized; the binding handle at offset 0 is left as is and is only
/// meaningful once the flag is set.
/// </summary>
[SpecialName]
public static unsafe RPCClient* ConstructRpcClient(RPCClient *self) {
    *(sbyte *) ((byte *) self + 4) = 0;
    return self;
}

/// <summary>
/// Frees the binding only when connected and then clears the flag, so repeated destruction is
/// harmless.
/// </summary>
public static unsafe void DestroyRpcClient(RPCClient *self) {
    if (*(sbyte *) ((byte *) self + 4) != 0) {
        Module.RpcBindingFree((void**) self);
        *(sbyte *) ((byte *) self + 4) = 0;
    }
}

/// <summary>
/// Unlike DestroyRpcClient, this frees the binding without checking the flag, so callers must check
/// connection first, as DisconnectPrintSpyServer does. It always returns true.
/// </summary>
[return: MarshalAs(UnmanagedType.U1)]
public static unsafe bool DisconnectRpcClient(RPCClient *self) {
    Module.RpcBindingFree((void**) self);
    *(sbyte *) ((byte *) self + 4) = 0;
    return true;
}

/// <summary>
/// Maps the stored error code at offset 16 to a message in the string at offset 20. Three specific
/// codes load string resources 104, 105 and 106; if the resource is not found, the message stays
/// unchanged.
/// </summary>
public static unsafe void DescribeRpcError(RPCError *self) {
    uint errorCode = (uint) (*(int *) ((byte *) self + 16));
    HINSTANCE__ * procedureInstance, endpointInstance;
    if (errorCode == 1722u) {
        HINSTANCE__ * serverInstance = Module.AtlFindStringResourceInstance(104, 0);
        if (serverInstance != null)
            Module.LoadString((CStringW *) ((byte *) self + 20), serverInstance, 104);
    } else
        if (errorCode == 1753u) {
            endpointInstance = Module.AtlFindStringResourceInstance(105, 0);
            if (endpointInstance != null)
                Module.LoadString((CStringW *) ((byte *) self + 20), 
                    endpointInstance, 105);
        } else
            if (errorCode == 1745u) {
                procedureInstance = Module.AtlFindStringResourceInstance(106, 0);
                if (procedureInstance != null)
                    Module.LoadString((CStringW *) ((byte *) self + 20), procedureInstance, 106);
            } else {
                *(int *) ((byte *) self + 4) = 102;
                Module.LoadSystemErrorMessage((Error *) self);
            }
}

/// <summary>
/// Allocation hook for generated RPC stubs; memory it returns must be released with MIDL_user_free.
/// </summary>
public static unsafe void* MIDL_user_allocate(uint len) {
    return Module.malloc(len);
}

/// <summary>
/// Null pointers are ignored, so stubs may free unset buffers without checking.
/// </summary>
public static unsafe void MIDL_user_free(void *ptr) {
    if (ptr != null)
        Module.free(ptr);
}
}
