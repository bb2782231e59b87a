using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ATL;

internal partial class Module {
/// <summary>
/// The one default string manager: every CStringData comes from it, in Module's allocator. Its nil
/// string (+4) holds a reference of its own, so releasing the nil string never frees it.
/// </summary>
internal static readonly unsafe IAtlStringMgr *DefaultStringMgr = CreateStringMgr();

static unsafe IAtlStringMgr* CreateStringMgr() {
    IAtlStringMgr * manager = (IAtlStringMgr *) Module.malloc(24);
    *(int *) manager = 0;
    *(int *) ((byte *) manager + 4) = (int) manager;
    *(int *) ((byte *) manager + 8) = 0;
    *(int *) ((byte *) manager + 12) = 0;
    *(int *) ((byte *) manager + 16) = 2;
    *(int *) ((byte *) manager + 20) = 0;
    return manager;
}

public static unsafe CStringData* GetNilString(IAtlStringMgr *self) {
    CStringData * nil = (CStringData *) ((byte *) self + 4);
    Module.AddRefStringData(nil);
    return nil;
}

/// <summary>
/// The header is followed by room for nChars characters and the terminator. The new data has one
/// reference and no text.
/// </summary>
public static unsafe CStringData* AllocateStringData(IAtlStringMgr *self, int nChars) {
    CStringData * data = (CStringData *) Module.malloc((uint) (16 + (nChars + 1) * 2));
    if (data == null)
        return null;
    *(int *) data = (int) self;
    *(int *) ((byte *) data + 4) = 0;
    *(int *) ((byte *) data + 8) = nChars;
    *(int *) ((byte *) data + 12) = 1;
    return data;
}

public static unsafe CStringData* ReallocateStringData(CStringData *data, int nChars) {
    CStringData * newData = (CStringData *) Module.malloc((uint) (16 + (nChars + 1) * 2));
    if (newData == null)
        return null;
    // The header and the text up to its terminator move; only the capacity changes.
    Module.memmove(newData, data, (uint) (16 + (*(int *) ((byte *) data + 4) + 1) * 2));
    *(int *) ((byte *) newData + 8) = nChars;
    Module.free(data);
    return newData;
}

public static unsafe void ReleaseStringData(CStringData *self) {
    // The last holder frees the data. A locked buffer (count -1) has one holder, so it is freed too.
    if (Module.InterlockedDecrement((int *) ((byte *) self + 12)) <= 0)
        Module.free(self);
}

public static void AtlThrow(int hr) {
    throw Marshal.GetExceptionForHR(hr);
}

/// <summary>
/// A buffer that is not locked is shared by one more holder. A locked one belongs to its string
/// alone, so the clone gets a copy of its text.
/// </summary>
public static unsafe CStringData* CloneData(CStringData *pData) {
    if (!Module.IsStringDataLocked(pData)) {
        Module.AddRefStringData(pData);
        return pData;
    }
    int length = *(int *) ((byte *) pData + 4);
    CStringData * newData = Module.AllocateStringData((IAtlStringMgr *) *(int *) pData, length);
    if (newData == null)
        Module.ThrowMemoryException();
    *(int *) ((byte *) newData + 4) = length;
    Module.CopyChars((ushort *) Module.GetStringDataBuffer(newData), 
            (ushort *) Module.GetStringDataBuffer(pData), length + 1);
    return newData;
}

/// <summary>
/// The string leaves its shared buffer for a private copy of nLength characters. The other holders
/// keep the old buffer and its text.
/// </summary>
public static unsafe void Fork(CSimpleStringW *self, int nLength) {
    CStringData * oldData = Module.GetStringData(self);
    int oldLength = *(int *) ((byte *) oldData + 4);
    CStringData * newData = Module.AllocateStringData((IAtlStringMgr *) *(int *) oldData, nLength);
    if (newData == null)
        Module.ThrowMemoryException();
    // The terminator is copied with the text.
    Module.CopyChars((ushort *) Module.GetStringDataBuffer(newData), 
            (ushort *) Module.GetStringDataBuffer(oldData), 
            (oldLength < nLength ? oldLength : nLength) + 1);
    *(int *) ((byte *) newData + 4) = oldLength;
    Module.ReleaseStringData(oldData);
    Module.AttachStringData(self, newData);
}

public static unsafe void Reallocate(CSimpleStringW *self, int nLength) {
    CStringData * newData = Module.ReallocateStringData(Module.GetStringData(self), nLength);
    if (newData == null)
        Module.ThrowMemoryException();
    Module.AttachStringData(self, newData);
}

/// <summary>
/// This sets the length at +4 and writes the terminator after the last character.
/// </summary>
public static unsafe void SetLength(CSimpleStringW *self, int nLength) {
    *(int *) ((byte *) Module.GetStringData(self) + 4) = nLength;
    *(ushort *) (*(int *) self + nLength * 2) = 0;
}

/// <summary>
/// This writes nLength characters from pszSrc at position nAt and ends the string after them. A
/// source inside the string's own text is found again after GetBuffer, which may move it.
/// </summary>
static unsafe void WriteChars(CSimpleStringW *self, int nAt, ushort *pszSrc, int nLength) {
    int oldLength = *(int *) ((byte *) Module.GetStringData(self) + 4);
    long offset = pszSrc - Module.GetString(self);
    ushort * buffer = Module.GetBuffer(self, nAt + nLength);
    if (offset >= 0 && offset <= oldLength)
        pszSrc = buffer + offset;
    Module.CopyChars(buffer + nAt, pszSrc, nLength);
    Module.SetLength(self, nAt + nLength);
}

public static unsafe void SetString(CSimpleStringW *self, ushort *pszSrc, int nLength) {
    Module.WriteChars(self, 0, pszSrc, nLength);
}

public static unsafe void Append(CSimpleStringW *self, ushort *pszSrc, int nLength) {
    Module.WriteChars(self, *(int *) ((byte *) Module.GetStringData(self) + 4), pszSrc, nLength);
}

public static unsafe void AppendChar(CSimpleStringW *self, ushort ch) {
    Module.Append(self, &ch, 1);
}

[SpecialName]
public static unsafe CSimpleStringW* ConstructSimpleString(CSimpleStringW *self, ushort *pchSrc, 
                        int nLength, IAtlStringMgr *pStringMgr) {
    CStringData * data = Module.AllocateStringData(pStringMgr, nLength);
    if (data == null)
        Module.ThrowMemoryException();
    Module.AttachStringData(self, data);
    Module.SetLength(self, nLength);
    Module.CopyChars(Module.GetString(self), pchSrc, nLength);
    return self;
}

/// <summary>
/// The string starts empty, from the default manager. An id-like pointer then loads that string
/// resource; any other is copied as text.
/// </summary>
[SpecialName]
public static unsafe CStringW* ConstructString(CStringW *self, ushort *pszSrc) {
    Module.AttachStringData((CSimpleStringW *) self, Module.GetNilString(Module.DefaultStringMgr));
    if (!Module.CheckImplicitLoad(self, pszSrc))
        Module.Assign(self, pszSrc);
    return self;
}

public static unsafe CSimpleStringW* Assign(CSimpleStringW *self, CSimpleStringW *strSrc) {
    CStringData * srcData = Module.GetStringData(strSrc);
    CStringData * oldData = Module.GetStringData(self);
    if (srcData != oldData) {
        // A locked string keeps its own buffer and takes a copy of the text; any other shares the
        // source's buffer.
        if (Module.IsStringDataLocked(oldData))
            Module.SetString(self, Module.GetString(strSrc), *(int *) ((byte *) srcData + 4));
        else {
            CStringData * newData = Module.CloneData(srcData);
            Module.ReleaseStringData(oldData);
            Module.AttachStringData(self, newData);
        }
    }
    return self;
}
}
