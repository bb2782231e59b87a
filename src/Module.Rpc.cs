internal partial class Module {
/// <summary>
/// The string binding is composed, made into the binding handle at +0, and freed. The connected
/// flag at +4 is set only when that worked; the RPC status is returned either way.
/// </summary>
public static unsafe int ConnectRpcClient(RPCClient *self, ushort *sProtocol, ushort *sAddress, 
                                ushort *sEndPoint) {
    int stringBinding = 0;
    int status = Module.RpcStringBindingComposeW(null, sProtocol, sAddress, sEndPoint, null, 
                    (ushort **) &stringBinding);
    if (status != 0)
        return status;
    status = Module.RpcBindingFromStringBindingW((ushort *) stringBinding, (void **) self);
    Module.RpcStringFreeW((ushort **) &stringBinding);
    if (status == 0)
        *(sbyte *) ((byte *) self + 4) = 1;
    return status;
}
}
