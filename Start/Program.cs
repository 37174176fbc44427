/*
 * Start program: plays the CAD host's part. It creates the host stand-in, loads the add-in's real
 * AddinCore on it, lets the idle loop run, drives a sketch session and unloads the add-in.
 * With --test [--unit] [-k filter] it runs the add-in's in-host test runner in the loaded host,
 * on a second AddinCore set up with InitForTests.
 */
using System;
using Fennetec.Addin.SW;
using SolidWorks.Interop.sldworks;

internal static class Program
{
    private static int Main(string[] args)
    {
        // A thread of the add-in that ends on an exception (its WPF palette here) is reported, not fatal.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            Console.Error.WriteLine("host: an add-in thread ended: " + ((Exception)e.ExceptionObject).Message);
        var app = new SldWorks();
        var core = new AddinCore();
        core.Start(app, IntPtr.Zero);
        try
        {
            if (Array.IndexOf(args, "--test") >= 0)
            {
                var tests = new AddinCore();
                tests.InitForTests(app);
                var k = Array.IndexOf(args, "-k");
                var result = tests.RunTestsFiltered(Array.IndexOf(args, "--unit") >= 0, k >= 0 ? args[k + 1] : null);
                Console.WriteLine(result[1]);
                return (int)result[0];
            }
            return 0;
        }
        finally
        {
            core.Stop();
        }
    }
}
