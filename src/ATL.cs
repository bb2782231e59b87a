using System.Runtime.InteropServices;

// The ATL types that Module's code works on. Each has the size that Module's byte offsets imply; its
// fields are read and written through raw pointers, so a field is named only where code uses a name.
namespace ATL {

[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CSimpleStringW { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CStringW { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CStringData { }
// The default string manager: +0 unused, then the nil string's CStringData (+4) and its empty text (+20).
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct IAtlStringMgr { }
[StructLayout(LayoutKind.Sequential, Size = 2)] internal struct ATLSTRINGRESOURCEIMAGE { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CComBSTR { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CComVariant { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CHandle { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CRegKey { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CAtlException { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CComCriticalSection { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CAtlBaseModule { }
[StructLayout(LayoutKind.Sequential, Size = 44)] internal struct _ATL_WIN_MODULE70 { }
// DBPROPSET and DBPROPIDSET: the array at +0, its count at +4, the property set's GUID at +8.
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CDBPropSet { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CDBPropIDSet { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CSession { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CDataSource { }
}
