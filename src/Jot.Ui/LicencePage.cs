/*
 * Shows the licence state and lets the person enter a key, re-check or deactivate the licence,
 * open the store and management pages, and check for and install updates. Render rebuilds the top
 * card and chooses between the key-entry and owner buttons from Licensing.Status, on construction,
 * whenever Licensing.Changed is raised and each time the page is shown. Every button action runs
 * through Busy, so only one can run at a time and unexpected errors end up in the note line
 * instead of escaping the click handler. An update check leaves its result in
 * Licensing.PendingUpdate, which ShowPendingUpdate and Install both read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Mint.Client;

namespace Jot.Ui;

/// <summary>The licence page: trial, key entry, deactivate and buy links, and the updates check.</summary>
public sealed class LicencePage : PageBase
{
    readonly TextBlock _state = Kit.T("", 24, bold: true);
    readonly TextBlock _message = Kit.T("", 13.5, wrap: true);
    readonly TextBlock _detail = Kit.T("", 12.5, Kit.Dim, wrap: true);
    readonly TextBlock _note = Kit.T("", 12.5, Kit.Dim, wrap: true);
    /// <summary>
    /// Typed letters are upper-cased as they are entered, so the key reaches Activate in upper
    /// case.
    /// </summary>
    readonly TextBox _key = new() { Width = 330, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper };
    readonly Button _activate = Btn("Activate"), _buy = Btn("Buy a licence"), _check = Btn("Check licence now"),
        _deactivate = Btn("Deactivate this PC"), _manage = Btn("Manage licence online");
    readonly StackPanel _keyPanel, _ownerPanel;
    readonly TextBlock _updateText = Kit.T("", 13, wrap: true);
    readonly Button _updateCheck = Btn("Check for updates"), _install = Btn("Download and install");
    /// <summary>
    /// Set only inside Busy, and checked there to drop a second action started before the first one
    /// finishes.
    /// </summary>
    bool _busy;
    public override string Title => "Licence";

    static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    public LicencePage()
    {
        _key.Margin = new Thickness(0, 0, 10, 0);
        _keyPanel = Kit.Stack(12,
            Kit.T("Enter the licence key from your purchase email to unlock everything on this PC.", 13, Kit.Dim, wrap: true),
            Line(_key, _activate, _buy));
        _ownerPanel = Kit.Stack(0, Line(_check, _deactivate, _manage));

        _activate.Click += async (_, _) => await Activate();
        // Enter in the key box does the same as the Activate button; pressing both at once is
        // harmless because Busy drops the second call.
        _key.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _manage.Click += (_, _) => Open(Licensing.ManageUrl);
        _check.Click += async (_, _) => await Check();
        _deactivate.Click += async (_, _) => await Deactivate();
        _updateCheck.Click += async (_, _) => await CheckUpdate();
        _install.Click += async (_, _) => await Install();

        Content = Kit.Stack(14,
            Kit.Card(Kit.Stack(8, _state, _message, _detail)),
            Kit.Card(Kit.Stack(12, _keyPanel, _ownerPanel, _note)),
            Kit.Titled("What a licence includes", Kit.Stack(12,
                new Table(("", 1, false)).Rows(
                    ["Jot keeps running after the 14-day trial: quick capture, the editor, search, sticky notes, reminders and backups"],
                    ["One PC, one payment, no subscription"],
                    ["Every version released in the following 12 months; the version you have keeps working after that"],
                    ["Every note you wrote during the trial, carried straight on"]),
                Kit.T("Jot is free to try for 14 days with every feature. After that it needs a licence: without one it gives its shortcuts back to Windows, takes sticky notes off the desktop, stops reminders, and shows only a trial-ended screen, from which all your notes can still be exported. Notes are never deleted; they stay on this PC and everything works again once a key is entered.", 12, Kit.Faint, wrap: true))),
            Kit.Titled("Updates", Kit.Stack(12,
                _updateText,
                Line(_updateCheck, _install))));

        _updateText.Text = $"You have version {Licensing.Version}.";
        // Hidden until ShowPendingUpdate finds an update to offer.
        _install.Visibility = Visibility.Collapsed;
        Licensing.Changed += Render;
        Render();
    }

    /// <summary>
    /// The note is cleared before Render, so Render's last line hides it and an old result is not
    /// shown on a return visit.
    /// </summary>
    public override void Shown() { _note.Text = ""; Render(); ShowPendingUpdate(); }

    void Render()
    {
        var status = Licensing.Status;
        _state.Text = Licensing.ShortLabel(status);
        // Green only when licensed; any other state that can still run, such as the trial, gets
        // the accent colour, and any state where Jot has stopped gets the warning colour.
        _state.Foreground = status.State == LicenceState.Licensed ? Kit.Good : status.CanRun ? Kit.Accent : Kit.Watch;
        _message.Text = status.State switch
        {
            LicenceState.Trial => "Everything works during the trial. When it ends, Jot stops until a licence key is entered.",
            LicenceState.TrialEnded => "The trial has ended, so Jot has stopped. Enter a licence key to start it again. Your notes are kept.",
            LicenceState.Licensed => status.Message,
            _ => status.Message + " Jot has stopped until this is sorted out; your notes are kept.",
        };

        var lines = new List<string>();
        if (status.Licence is { } licence)
        {
            lines.Add($"Covers versions released until {licence.UpdatesUntil:d MMM yyyy}.");
            lines.Add(licence.OfflineUntil is { } offline
                ? $"Works without reaching the licence server until {offline.LocalDateTime:d MMM yyyy}; it re-checks by itself when it can."
                : "Works without reaching the licence server indefinitely.");
        }
        if (status.LicenceFileRejected) lines.Add("A licence file on this PC was not genuine and was ignored.");
        _detail.Text = string.Join(" ", lines);
        // With no licence and no rejected file the list is empty, and the detail line is hidden
        // rather than left as a blank gap.
        _detail.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Ownership follows whether a licence is present, not its state, so a licence with a
        // problem still shows Check, Deactivate and Manage instead of the key box.
        var owner = status.Licence != null;
        _keyPanel.Visibility = owner ? Visibility.Collapsed : Visibility.Visible;
        _ownerPanel.Visibility = owner ? Visibility.Visible : Visibility.Collapsed;
        // Render never changes the note's text; it only keeps the note hidden while that text is
        // empty.
        _note.Visibility = _note.Text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    void Say(string text, bool problem = false)
    {
        _note.Text = text;
        _note.Foreground = problem ? Kit.Bad : Kit.Good;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    static void Open(string url)
    {
        // UseShellExecute makes Windows open the URL with the default browser; if it cannot, the
        // failure is only logged and the click does nothing visible.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) { Jot.Core.Log.Write("Open link: " + error.Message); }
    }

    async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        // Any exception thrown by the action is caught here, so the caller's click handler never
        // sees it, and _busy is reset even after a failure.
        try { await action(); }
        catch (Exception error) { Jot.Core.Log.Write("Licence action: " + error); Say("Something went wrong: " + error.Message, true); }
        finally { _busy = false; }
    }

    Task Activate() => Busy(async () =>
    {
        var key = _key.Text.Trim();
        if (key == "") { Say("Enter your licence key first.", true); return; }
        // An earlier result is cleared before the server call, so it is not left on screen while
        // the request is in flight.
        Say("");
        var result = await Licensing.Client.ActivateAsync(key);
        // The key is cleared only on success, so a mistyped key stays in the box to be corrected.
        if (result.Success) _key.Clear();
        Licensing.Set(result.Status);
        Say(result.Success ? "Activated. Thank you." : result.Message, !result.Success);
    });

    Task Check() => Busy(async () =>
    {
        var result = await Licensing.Client.RefreshAsync(ignoreBackoff: true);
        Licensing.Set(result.Status);
        // Any outcome not listed here leaves the note as it was, although the status has already
        // been applied.
        switch (result.Outcome)
        {
            case CheckOutcome.Refreshed: Say("Confirmed with the licence server just now."); break;
            case CheckOutcome.Unreachable: Say("The licence server could not be reached, so nothing changed.", true); break;
            case CheckOutcome.Problem: Say(result.Status.Message, true); break;
        }
    });

    Task Deactivate() => Busy(async () =>
    {
        // Cancelling returns from inside Busy, which still resets _busy.
        if (MessageBox.Show(Window.GetWindow(this), "Deactivate this PC so the licence can be used on another one?",
            "Jot", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        var done = await Licensing.Client.DeactivateAsync();
        // Status is read again after the reload, so the page shows whatever the deactivation left
        // on this PC.
        Licensing.Reload();
        Licensing.Set(Licensing.Status);
        Say(done ? "This PC is deactivated. The licence can now be used on another PC."
                 : "The licence server could not be reached, so this PC is still activated.", !done);
    });

    void ShowPendingUpdate()
    {
        if (Licensing.PendingUpdate is not { } update) return;
        // Size is in bytes and is shown in MB with one decimal: 5,242,880 bytes gives "5.0 MB".
        // TrimEnd binds only to the second string, so it removes the trailing line break when
        // Notes is empty.
        _updateText.Text = $"Version {update.Version} is available ({update.Size / 1048576.0:0.0} MB). " +
                           $"You have {Licensing.Version}.\n{update.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    Task CheckUpdate() => Busy(async () =>
    {
        // Any previous offer is withdrawn first, so a failed or empty check leaves no stale
        // install button behind.
        _install.Visibility = Visibility.Collapsed;
        Licensing.PendingUpdate = null;
        try
        {
            var check = await Licensing.Client.CheckForUpdateAsync();
            Licensing.PendingUpdate = check.Update;
            if (check.Update is not null) { ShowPendingUpdate(); return; }
            // Not entitled means a newer version exists but falls outside the licence's update
            // period, so the version is named but nothing is offered.
            _updateText.Text = !check.Entitled
                ? $"Version {check.LatestVersion} is out, but your licence's update period has ended. " +
                  $"Renew at {check.RenewUrl} to get it. Version {Licensing.Version} keeps working."
                : "You have the latest version (" + Licensing.Version + ").";
        }
        catch (UpdateVerificationException error) { _updateText.Text = error.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update server could not be reached."; }
    });

    Task Install() => Busy(async () =>
    {
        if (Licensing.PendingUpdate is not { } update) return;
        try
        {
            // The download reports a fraction, so 0.42 is shown as "42%"; Progress posts each
            // report back to the UI thread that created it.
            var progress = new Progress<double>(p => _updateText.Text = $"Downloading version {update.Version}… {p * 100:0}%");
            var path = await Licensing.Client.DownloadUpdateAsync(update, progress);
            _updateText.Text = "Verified. Installing…";
            Licensing.Client.LaunchInstaller(path, update, "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // The app quits right after the installer starts, so the installer can replace its
            // files.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException error) { _updateText.Text = error.Message; }
        catch (MintUnreachableException) { _updateText.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _updateText.Text = "The installer was not allowed to start. Nothing was installed."; }
    });

    /// <summary>
    /// Lays the controls out in a row and centres each vertically, so buttons and the key box line
    /// up.
    /// </summary>
    static StackPanel Line(params UIElement[] kids)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var kid in kids)
        {
            if (kid is FrameworkElement element) element.VerticalAlignment = VerticalAlignment.Center;
            panel.Children.Add(kid);
        }
        return panel;
    }
}
