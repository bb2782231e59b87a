using System;
using System.Runtime.InteropServices;

// The Windows, COM, RPC and module types that Module's code works on, at the sizes its byte offsets
// imply (x86 layout, pointers in 4-byte fields). The RPC and NDR messages are the exception: only new
// code and the Windows stand-in (stubs/win32.c) share them, with natural pointer fields on both sides.

[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HRSRC__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HKEY__ { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _RTL_CRITICAL_SECTION { }
[StructLayout(LayoutKind.Sequential, Size = 276)] internal struct _OSVERSIONINFOW { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _s__ThrowInfo { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct tagVARIANT { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IErrorInfo { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IErrorRecords { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IDBInitialize { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IOpenRowset { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct NoAddRefErrorInfo { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct NoAddRefErrorRecords { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ComPtrBase { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ErrorInfoPtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ErrorRecordsPtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ErrorObjectPtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CommandPtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct DBInitializePtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct RowsetPtr { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct OpenRowsetPtr { }

// +0 key handle, +4 exported key data, +8 its length.
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct CryptKey { }
// +0 password, +4 provider handle, +8 algorithm, +12 provider name (CStringW).
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CCrypt { }
// +0 data, +4 count, +8 capacity.
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct AtomArray { }
// +0 binding handle, +4 connected byte.
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct RPCClient { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct RPCError { }

/// <summary>
/// A native error: +4 message id, +8 psMessage (the text in ANSI), +16 code, +20 text (CStringW).
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
public struct Error {
    [FieldOffset(8)] public IntPtr psMessage;

    public static unsafe void Delete(Error *e) {
        Module.DeleteError(e, 1);
    }
}

internal unsafe struct _RPC_MESSAGE {
    public void *Handle;
    public byte *Buffer;
    public uint BufferLength;
    public uint ProcNum;
    public int Connection;
}

internal unsafe struct _MIDL_STUB_DESC {
    public byte *pFormatTypes;
}

internal unsafe struct _MIDL_STUB_MESSAGE {
    public _RPC_MESSAGE *RpcMsg;
    public byte *Buffer;
    public byte *BufferStart;
    public byte *BufferEnd;
    public uint BufferLength;
    public _MIDL_STUB_DESC *StubDesc;
}
