using System;
using System.Runtime.CompilerServices;
using ATL;

internal partial class Module {
/// <summary>
/// The module's instances are tried in turn, until GetHInstanceAt runs out. The first one whose
/// string table holds the id is returned. The Windows stand-in serves this module's one instance.
/// </summary>
public static unsafe HINSTANCE__* AtlFindStringResourceInstance(uint nID, ushort wLanguage) {
    HINSTANCE__ * instance;
    for (int i = 0; (instance = Module.GetHInstanceAt(null, i)) != null; i++) {
        if (Module.AtlGetStringResourceImage(instance, nID, wLanguage) != null)
            return instance;
    }
    return null;
}

/// <summary>
/// A string table block holds 16 strings, each a 2-byte length and then its characters. An entry
/// that is empty or past the resource's end gives null.
/// </summary>
public static unsafe ATLSTRINGRESOURCEIMAGE* AtlGetStringResourceImage(HINSTANCE__ *hInstance, 
                        HRSRC__ *hResource, uint id) {
    void * global = Module.LoadResource(hInstance, hResource);
    if (global == null)
        return null;
    byte * image = (byte *) Module.LockResource(global);
    if (image == null)
        return null;
    byte * end = image + Module.SizeofResource(hInstance, hResource);
    for (uint index = id & 15; index > 0 && image < end; index--)
        image += 2 + *(ushort *) image * 2;
    if (image >= end || *(ushort *) image == 0)
        return null;
    return (ATLSTRINGRESOURCEIMAGE *) image;
}

/// <summary>
/// A missing string gives 0 and leaves the string as it was.
/// </summary>
public static unsafe int LoadString(CStringW *self, HINSTANCE__ *hInstance, uint nID) {
    ATLSTRINGRESOURCEIMAGE * image = Module.AtlGetStringResourceImage(hInstance, nID);
    if (image == null)
        return 0;
    ushort * text = (ushort *) ((byte *) image + 2);
    int length = Module.GetBaseTypeLength(text, *(ushort *) image);
    Module.SetString((CSimpleStringW *) self, text, length);
    return 1;
}

/// <summary>
/// The string whose id is at +4 is the format. It takes the code at +16 and the system's text for
/// that code, and the result goes into the text at +20. A code the system has no text for gives a
/// null text, which the format prints as "(null)".
/// </summary>
public static unsafe void LoadSystemErrorMessage(Error *self) {
    int code = *(int *) ((byte *) self + 16);
    CStringW format;
    Module.ConstructString(&format, (ushort *) *(int *) ((byte *) self + 4));
    int systemText = 0;
    // FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_IGNORE_INSERTS | FORMAT_MESSAGE_FROM_SYSTEM
    Module.FormatMessageW(0x1300, null, (uint) code, 0, (ushort *) &systemText, 0, null);
    // The arguments are an x86 va_list: one 4-byte slot each.
    int * args = stackalloc int[2];
    args[0] = code;
    args[1] = systemText;
    CSimpleStringW * text = (CSimpleStringW *) ((byte *) self + 20);
    ushort * pszFormat = Module.GetString((CSimpleStringW *) &format);
    int length = Module.GetFormattedLength(pszFormat, (sbyte *) args);
    Module.FormatString(Module.GetBuffer(text, length), pszFormat, (sbyte *) args);
    Module.SetLength(text, length);
    Module.LocalFree((void *) systemText);
    Module.ReleaseStringData(Module.GetStringData((CSimpleStringW *) &format));
}

/// <summary>
/// An RPCError for an RPC status: the text at +20 describes the status, and psMessage holds it in
/// ANSI for the managed side to read.
/// </summary>
[SpecialName]
public static unsafe RPCError* ConstructRpcError(RPCError *self, int status) {
    Error * error = (Error *) self;
    *(int *) self = 0;
    *(int *) ((byte *) self + 4) = 0;
    error->psMessage = IntPtr.Zero;
    *(int *) ((byte *) self + 16) = status;
    Module.ConstructString((CStringW *) ((byte *) self + 20), (ushort *) null);
    Module.DescribeRpcError(self);
    ushort * text = Module.GetString((CSimpleStringW *) ((byte *) self + 20));
    int size = Module.WideCharToMultiByte(0, 0, text, -1, null, 0, null, null);
    error->psMessage = (IntPtr) Module.NewArray((uint) size);
    Module.WideCharToMultiByte(0, 0, text, -1, (sbyte *) error->psMessage, size, null, null);
    return self;
}

/// <summary>
/// This releases the text at +20 and the ANSI copy of it that psMessage holds.
/// </summary>
public static unsafe void DestroyError(Error *self) {
    Module.ReleaseStringData(Module.GetStringData((CSimpleStringW *) ((byte *) self + 20)));
    Module.DeleteArray((void *) self->psMessage);
}
}
