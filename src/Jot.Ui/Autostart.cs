using System;
using Jot.Core;
using Microsoft.Win32;

namespace Jot.Ui;

/// <summary>Start Jot with Windows, in the Run key for this user.</summary>
public static class Autostart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static bool On()
    {
        using var k = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as on; a missing key or another value kind reads as off.
        return k?.GetValue("Jot") is string;
    }

    public static void Set(bool on)
    {
        // --tray: start quietly in the notification area rather than opening the notes at sign-in.
        using var k = Registry.CurrentUser.CreateSubKey(RunKey)!;
        // Quoting keeps a path with spaces as one program name, and ProcessPath is read anew, so
        // Set(true) rewrites the entry to the current location.
        if (on) k.SetValue("Jot", "\"" + Environment.ProcessPath + "\" --tray");
        else k.DeleteValue("Jot", throwOnMissingValue: false);
    }

    /// <summary>The first time Jot starts: register it with Windows, once (an installer would do this itself;
    /// the flag is written before the attempt so a failure is not retried on every start).</summary>
    public static void FirstRun()
    {
        // Registry failures are logged, never thrown, so startup continues.
        try
        {
            if (Paths.Scratch) return; // a development copy must not switch itself on in the Run key
            using var app = Registry.CurrentUser.CreateSubKey(@"Software\Jot")!;
            if (app.GetValue("AutostartSet") is not null)
            {
                if (On()) Set(true); // keep a registration that points at a copy which has since moved
                return;
            }
            app.SetValue("AutostartSet", 1, RegistryValueKind.DWord);
            Set(true);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }
}
