using System.Windows;
using System.Windows.Forms;
using Jot.Core;
using Jot.Ui;
using WinApp = System.Windows.Application;

namespace Jot;

public static class Program
{
    /// <summary>The value that follows <c>name</c> on the command line, or null.</summary>
    public static string? Arg(string[] args, string name)
    {
        var x = Array.IndexOf(args, name);
        return x >= 0 && x + 1 < args.Length ? args[x + 1] : null;
    }
}
