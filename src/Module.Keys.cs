using ATL;

internal partial class Module {
/// <summary>
/// The size is asked first, then the key is exported into a new array, kept at +4 with its length
/// at +8. A failed export keeps the data the key had.
/// </summary>
public static unsafe void ExportKey(CryptKey *self, uint hExpKey, uint blobType) {
    uint length = 0;
    if (Module.CryptExportKey(Module.GetKeyHandle(self), hExpKey, blobType, 0, null, &length) == 0)
        return;
    byte * data = (byte *) Module.NewArray(length);
    if (Module.CryptExportKey(Module.GetKeyHandle(self), hExpKey, blobType, 0, data, &length) == 0) {
        Module.DeleteArray(data);
        return;
    }
    Module.DeleteArray((void *) *(int *) ((byte *) self + 4));
    *(int *) ((byte *) self + 4) = (int) data;
    *(int *) ((byte *) self + 8) = (int) length;
}

/// <summary>
/// DBPROPSET: the properties at +0, their count at +4, the set's GUID at +8. A DBPROP is 52 bytes
/// (x86, packed to 2) with its VARIANT value at +36; each value is copied with VariantCopy.
/// </summary>
public static unsafe void CopyPropSet(CDBPropSet *self, CDBPropSet *propset) {
    uint count = (uint) *(int *) ((byte *) propset + 4);
    byte * properties = (byte *) Module.CoTaskMemAlloc(count * 52);
    for (uint i = 0; i < count; i++) {
        byte * source = (byte *) *(int *) propset + i * 52;
        byte * target = properties + i * 52;
        Module.memmove(target, source, 36);
        Module.VariantInit((tagVARIANT *) (target + 36));
        Module.VariantCopy((tagVARIANT *) (target + 36), (tagVARIANT *) (source + 36));
    }
    *(int *) self = (int) properties;
    *(int *) ((byte *) self + 4) = (int) count;
    Module.memmove((byte *) self + 8, (byte *) propset + 8, 16);
}

/// <summary>
/// DBPROPIDSET: the 4-byte property ids at +0, their count at +4, the set's GUID at +8.
/// </summary>
public static unsafe void CopyPropIdSet(CDBPropIDSet *self, CDBPropIDSet *propidset) {
    uint count = (uint) *(int *) ((byte *) propidset + 4);
    void * ids = Module.CoTaskMemAlloc(count * 4);
    Module.memmove(ids, (void *) *(int *) propidset, count * 4);
    *(int *) self = (int) ids;
    *(int *) ((byte *) self + 4) = (int) count;
    Module.memmove((byte *) self + 8, (byte *) propidset + 8, 16);
}
}
