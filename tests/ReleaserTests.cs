/*
 * Drives Releaser against the stubs' print server, started on a free loopback port. The tests
 * check a full unregister, the messages raised when the call fails, and that Close and __dtor can
 * be repeated. They also check that unmanaged strings round-trip. TestReleaser exposes the
 * protected connection flag, the server pointer and the string helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Nordanix.PrintSpy;
using Xunit;

/// <summary>
/// Reaches Releaser's protected members, as a class derived from it does.
/// </summary>
public unsafe class TestReleaser : Releaser
{
    public bool Connected => bConnected;
    public bool HasServer => pServer != null;
    public string RoundTrip(string s)
    {
        ushort* p = GetUnmanagedString(s);
        string back = new string((char*)p);
        FreeString(p);
        return back;
    }
}

public class ReleaserTests
{
    static readonly string Stubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs");

    static string FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port.ToString();
    }

    // Starts the print server stand-in with this station registered, and waits until it listens.
    static Process StartServer(string port)
    {
        var server = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "printserver"), port + " " + Environment.MachineName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        Assert.StartsWith("listening", server.StandardOutput.ReadLine());
        return server;
    }

    [Fact]
    public void UnRegisterRemovesThisStationAtTheServer()
    {
        string port = FreePort();
        using (Process server = StartServer(port))
        {
            var releaser = new TestReleaser();
            try
            {
                releaser.Open("127.0.0.1", port);
                releaser.UnRegister();
                Assert.Equal("unregister " + Environment.MachineName + ": done", server.StandardOutput.ReadLine());
                Assert.True(releaser.Connected);

                releaser.Close();
                // The second Close finds bConnected already false and does nothing.
                releaser.Close();
                Assert.False(releaser.Connected);
            }
            finally
            {
                releaser.__dtor();
                server.Kill();
            }
        }
    }

    [Fact]
    public void UnRegisterWhereNothingListensThrowsTheModulesTextAndLeavesItClosed()
    {
        var releaser = new TestReleaser();
        releaser.Open("127.0.0.1", FreePort());
        // Connect sets bConnected only after a zero RPC status, so a failed connection leaves the
        // releaser closed.
        var x = Assert.Throws<Exception>(() => releaser.UnRegister());
        Assert.Equal("The print server cannot be reached at this address and port.", x.Message);
        Assert.False(releaser.Connected);

        releaser.Open("127.0.0.1", "");
        x = Assert.Throws<Exception>(() => releaser.UnRegister());
        Assert.Equal("The print server has no endpoint at this port.", x.Message);
        releaser.__dtor();
    }

    [Fact]
    public void UnmanagedStringsCarryNonAsciiTextIntact()
    {
        var releaser = new TestReleaser();
        // Accented and CJK characters must come back unchanged from the unmanaged copy.
        Assert.Equal("Skrivare-Ålesund-印刷", releaser.RoundTrip("Skrivare-Ålesund-印刷"));
        releaser.__dtor();
    }

    [Fact]
    public void DtorReleasesTheServerClientOnce()
    {
        var releaser = new TestReleaser();
        releaser.__dtor();
        // ReleaseNative sets pServer to null after deleting the client, so it is deleted only
        // once.
        Assert.False(releaser.HasServer);
        releaser.__dtor();
        // After release, UnRegister is expected to return without throwing.
        releaser.UnRegister();
    }
}
