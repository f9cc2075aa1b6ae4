/*
 * Entry point: an optional "--data <dir>" sets the data directory and marks it scratch before
 * App.Start, then runs an app that ends only on explicit shutdown.
 */
using System.Windows;
using System.Windows.Forms;
using Jot.Core;
using Jot.Ui;
using WinApp = System.Windows.Application;

namespace Jot;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        if (Arg(args, "--data") is { } data) { Paths.DataDir = data; Paths.Scratch = true; }
        var app = new WinApp { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        App.Start(args);
        app.Run();
    }

    /// <summary>The value that follows <c>name</c> on the command line, or null.</summary>
    public static string? Arg(string[] args, string name)
    {
        // For args {"--data", "x"}, x is 0 and "x" is returned; a trailing name returns null.
        var x = Array.IndexOf(args, name);
        return x >= 0 && x + 1 < args.Length ? args[x + 1] : null;
    }
}
