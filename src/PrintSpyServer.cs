using System.Runtime.InteropServices;
using Nordanix.PrintSpy;

/// <summary>
/// The native RPC client of the print server, laid out as RPCClient: +0 binding handle, +4 connected
/// byte.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
public struct PrintSpyServer {
    public static unsafe PrintSpyServer* Create() {
        return (PrintSpyServer *) Module.ConstructRpcClient((RPCClient *) Module.@new(8));
    }

    /// <summary>
    /// The client stub of the server's unregister call (operation 1), as MIDL writes one: this
    /// computer's name goes out as a conformant varying wide string, and the server's Result, a
    /// 4-byte enum, comes back. A failed call raises its RPC status.
    /// </summary>
    public unsafe Releaser.Result UnRegister() {
        // MAX_COMPUTERNAME_LENGTH + 1
        ushort * station = stackalloc ushort[16];
        uint size = 16;
        Module.GetComputerNameW(station, &size);
        // The type format string: a reference pointer to a conformant varying wide string.
        byte * format = stackalloc byte[] { 0x11, 0x08, 0x25, 0x5c };
        _MIDL_STUB_DESC stubDesc;
        stubDesc.pFormatTypes = format;
        _RPC_MESSAGE rpcMessage;
        _MIDL_STUB_MESSAGE stubMessage;
        Releaser.Result result;
        fixed (PrintSpyServer *self = &this) {
            try {
                Module.NdrClientInitializeNew(&rpcMessage, &stubMessage, &stubDesc, 1);
                stubMessage.BufferLength = 0;
                Module.NdrConformantStringBufferSize(&stubMessage, (byte *) station, format + 2);
                Module.NdrGetBuffer(&stubMessage, stubMessage.BufferLength, (void *) *(uint *) self);
                Module.NdrConformantStringMarshall(&stubMessage, (byte *) station, format + 2);
                Module.NdrSendReceive(&stubMessage, stubMessage.Buffer);
                result = (Releaser.Result) (*(int *) stubMessage.Buffer);
                stubMessage.Buffer += 4;
            } finally {
                Module.NdrFreeBuffer(&stubMessage);
            }
        }
        return result;
    }
}
