namespace Nordanix.PrintSpy
{
    public partial class Releaser
    {
        // Releases a releaser that nobody released with __dtor.
        ~Releaser()
        {
            ReleaseNative();
        }

        public unsafe void Close()
        {
            if (bConnected)
            {
                Module.DisconnectPrintSpyServer(pServer);
                bConnected = false;
            }
        }

        protected unsafe void ReleaseNative()
        {
            Close();
            if (pServer != null)
            {
                Module.DeletePrintSpyServer(pServer, 1);
                pServer = null;
            }
            if (pKeyData != null)
            {
                Module.DeleteArray(pKeyData);
                pKeyData = null;
            }
        }

        // Connects to the address and port that Open stored, unless already connected. A failure
        // is raised as its RPC status.
        unsafe void Connect()
        {
            if (bConnected)
                return;
            ushort* address = GetUnmanagedString(sServer);
            ushort* port = GetUnmanagedString(sPort);
            int status;
            fixed (char* protocol = "ncacn_ip_tcp")
                status = Module.ConnectPrintSpyServer(pServer, (ushort*)protocol, address, port);
            FreeString(address);
            FreeString(port);
            if (status != 0)
                Module.RpcRaiseException(status);
            bConnected = true;
        }
    }
}
