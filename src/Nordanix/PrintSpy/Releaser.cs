/*
 * Wraps a native print server object for releasing print jobs: the constructor creates that
 * object, Open stores the address and port, and calls such as UnRegister connect before using it.
 * A native failure surfaces as an SEHException, which is turned into a native error and then into
 * a managed Exception by Get, which also closes the connection. Strings bound for native calls are
 * copied to unmanaged Unicode memory and must be freed with FreeString.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Nordanix.PrintSpy
{
    public partial class Releaser
    {
        protected unsafe byte* pKeyData;
        protected uint nKeyDataSize;
        protected bool bConnected;
        /// <summary>
        /// Created once in the constructor; UnRegister does nothing while it is null.
        /// </summary>
        protected unsafe PrintSpyServer* pServer;
        protected string sServer;
        protected string sPort;
        public enum Result
        {
            Success = 0,
            Failed = 3,
            NoLicenses = 4,
            UserNotFound = 7,
            LogonFailure = 8,
            JobNotFound = 10
        };

        [Microsoft.VisualC.MiscellaneousBits(1)]
        public class Job
        {
            public UInt32 nIdJob;
            public string sDescription;
            public string sUser;
            public string sPrinter;
            public Int32 nPages;
            public Int16 nuCopies;
            public double vlCost;
            public DateTime dtStart;
            public Int16 stEnforceQuota;
        };

        public unsafe Releaser()
        {
            bConnected = false;
            pKeyData = null;
            pServer = PrintSpyServer.Create();
        }

        public unsafe void UnRegister()
        {
            if (pServer != null)
            {
                // Connects on first use; a failed connect or call comes back as its RPC status.
                try
                {
                    Connect();
                    pServer->UnRegister();
                }
                catch (SEHException x)
                {
                    // The native error built here is deleted inside Get once its message is
                    // copied, so nothing is left allocated when the exception is thrown.
                    throw Get((Error*)Module.ConstructRpcError((RPCError*)Module.@new(24), x.ErrorCode));
                }
            }
        }

        /// <summary>
        /// Finalization is suppressed first so the native resources are not released a second time
        /// by a finalizer.
        /// </summary>
        public void __dtor()
        {
            GC.SuppressFinalize(this);
            ReleaseNative();
        }

        /// <summary>
        /// Only records the target; no connection is made until a call such as UnRegister.
        /// </summary>
        public void Open(string asAddress, string asPort)
        {
            sServer = asAddress;
            sPort = asPort;
        }

        protected unsafe Exception Get(Error* e)
        {
            Close();
            // The message must be copied before Error.Delete, because the text belongs to the
            // native error.
            Exception x = new Exception(Marshal.PtrToStringAnsi(e->psMessage));

            Error.Delete(e);

            return x;
        }

        /// <summary>
        /// Returns null instead of throwing when the copy fails, so callers must check for null.
        /// </summary>
        unsafe protected ushort* GetUnmanagedString(string s)
        {
            ushort *sw;
            try
            {
                // Callers read the result as 16-bit chars, so it is always Unicode.
                IntPtr dest = Marshal.StringToHGlobalUni(s);
                sw = (ushort *)(void *)dest;
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (OutOfMemoryException)
            {
                return null;
            }

            return (sw);
        }

        /// <summary>
        /// Pairs with GetUnmanagedString, since FreeHGlobal releases what StringToHGlobalUni
        /// allocated.
        /// </summary>
        unsafe protected void FreeString(ushort *s)
        {
            IntPtr sw = new IntPtr(s);
            Marshal.FreeHGlobal(sw);
        }
    }


}
