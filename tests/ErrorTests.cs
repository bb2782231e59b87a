/*
 * Checks the text that a native RPCError builds for an RPC status. Each case builds the error,
 * reads its ANSI copy back as a managed string and deletes it. Statuses 1722, 1753 and 1745 get
 * the module's own sentence. Any other status gets the general format with the system's text, or
 * "(null)" when the system has none.
 */
using System.Runtime.InteropServices;
using Xunit;

public unsafe class ErrorTests
{
    static string Describe(int status)
    {
        RPCError* e = Module.ConstructRpcError((RPCError*)Module.@new(24), status);
        string message = Marshal.PtrToStringAnsi(((Error*)e)->psMessage);
        Error.Delete((Error*)e);
        return message;
    }

    [Theory]
    [InlineData(1722, "The print server cannot be reached at this address and port.")]
    [InlineData(1753, "The print server has no endpoint at this port.")]
    [InlineData(1745, "The print server does not support this request.")]
    [InlineData(1726, "The print server call failed with error 1726: The remote procedure call failed.")]
    [InlineData(5, "The print server call failed with error 5: (null)")]
    public void AnRpcStatusGetsTheModulesTextOrTheSystemsTextInTheGeneralFormat(int status, string text)
    {
        Assert.Equal(text, Describe(status));
    }
}
