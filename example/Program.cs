/*
 * Unregisters this station at the print server named by the address and port arguments. The exit
 * code is 2 for a wrong argument count, 1 for any exception (its message is printed) and 0 on
 * success.
 */
using System;
using Nordanix.PrintSpy;

// Unregisters this station at the print server: Example ADDRESS PORT
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Example ADDRESS PORT");
            return 2;
        }
        var releaser = new Releaser();
        try
        {
            releaser.Open(args[0], args[1]);
            releaser.UnRegister();
            Console.WriteLine("The print server at " + args[0] + ":" + args[1] + " took the unregister call.");
            return 0;
        }
        catch (Exception x)
        {
            Console.WriteLine(x.Message);
            return 1;
        }
        finally
        {
            // This runs after both success and failure, so the native client is released before
            // Main returns.
            releaser.__dtor();
        }
    }
}
