// Stand-in for the PawnIO driver installer that RuntimeBundle.EnsureDriver runs with
// "-install -silent". The real driver is not to be had, so this build installs nothing: it says so
// on standard error and exits 1, which RuntimeBundle reports as a failed install.
using System;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.Error.WriteLine("This build of PawnIO_setup carries no driver; nothing was installed.");
        return 1;
    }
}
