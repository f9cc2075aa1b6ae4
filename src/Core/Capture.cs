using System.Diagnostics;
using System.IO;
using System.Windows.Automation;

namespace Jot.Core;

/// <summary>
/// Copies the active selection out of whatever window is in the foreground.
///
/// Windows has no global "selected text" accessor - each application decides what to say
/// about a selection, and most say nothing at all (a PDF, a game, a custom canvas, a
/// remote desktop). The only universal read is the copy itself: ctrl+C the selection, read
/// what arrived on the clipboard, then put the clipboard back the way it was. That is the
/// same trick every clipboard note taker uses, and the same one that silently breaks:
///
///   - The window might be elevated (run as administrator), which blocks a non-elevated
///     process from sending it input at all. The result then says why, rather than saving
///     an empty note.
///
/// The copy is given a second and a half to arrive rather than being raced: apps render their
/// clipboard on their own schedule, and "no text this time" when the text was a hundred
/// milliseconds late would be a maddening way to lose a capture.
/// </summary>
public static class Capture
{
    // Apps that expose their address bar to UI Automation, so the page can be filed
    // alongside the text. Keyed on the executable name, which is what the URL belongs to.
    private static readonly string[] Browsers =
        { "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "chromium", "librewolf", "waterfox" };

    public sealed record Result(string Text, string App, string Title, string Url, string Outcome);

    public static Result Selection(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return new Result("", "", "", "", "no window had the keyboard");

        Native.GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == Environment.ProcessId) return new Result("", "", "", "", "own window"); // never copy from ourselves

        var path = Native.ProcessPath(pid);
        // Lower-cased to match the lower-case entries in Browsers.
        var exe = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
        var app = AppName(path);
        var title = Native.WindowTitle(hwnd);

        // Give the person a moment to let go of the hotkey.
        for (int i = 0; i < 2000 && Native.ModifiersDown(); i += 10) Thread.Sleep(10);
        Thread.Sleep(40); // let the foreground window settle
        // If focus moved during the waits, ctrl+C would land in some other window.
        if (Native.GetForegroundWindow() != hwnd)
            return new Result("", app, title, "", "the window changed before the text could be read");

        string text = "";
        string outcome;
        var saved = Clip.Save();
        // When the clipboard cannot be saved, no copy is sent at all, so its contents are never
        // replaced without a way back.
        if (saved == null) return new Result("", app, title, "", "the clipboard could not be saved, so it was left alone");
        try
        {
            // Read before the keys go out, so any later change counts as arrival even when the
            // copied text matches what was already there.
            uint before = Native.GetClipboardSequenceNumber();
            // SendInput adds this whole block atomically.
            var sent = Native.Send(new[]
            {
                Native.Key(Native.VK_CONTROL, true),
                Native.Key(Native.VK_C, true),
                Native.Key(Native.VK_C, false),
                Native.Key(Native.VK_CONTROL, false),
            });
            bool arrived = false;
            for (int i = 0; i < 1500 && Native.GetClipboardSequenceNumber() == before; i += 20)
                 Thread.Sleep(20);
            // Checked again because the loop also ends on its 1.5 second limit, not only on a
            // change.
            arrived = Native.GetClipboardSequenceNumber() != before;

            if (arrived)
            {
                Thread.Sleep(40); // some apps post the clipboard a beat after the number changes
                text = Clip.GetText();
            }
            // A rejected send is reported first, even if the clipboard changed for some other
            // reason meanwhile.
            outcome =
                sent == 0 ? "Windows did not accept the copy keys (a window running as administrator, or a locked screen)"
                : !arrived ? "nothing was selected, or that window does not allow copying"
                : $"copied {text.Length} characters";
        }
        finally
        {
            // Restoring in finally puts the person's clipboard back even when sending the keys or
            // reading the text throws.
            Clip.Restore(saved);
        }
        // The address is only looked up for a known browser with copied text, so other captures
        // never pay the 2.5 second automation deadline.
        var url = text.Length > 0 && Browsers.Contains(exe) ? BrowserUrl(hwnd, exe) : "";
        // Trim('\n') strips only leading and trailing newlines, not spaces.
        return new Result(Markdown.Normalise(text).Trim('\n'), app, title, url, outcome);
    }

    private static string AppName(string path)
    {
        if (path.Length == 0) return "";
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            // Descriptions longer than 60 characters fall back to the file name.
            if (!string.IsNullOrWhiteSpace(info.FileDescription) && info.FileDescription.Length <= 60)
                return info.FileDescription.Trim();
        }
        catch { /* no version resource, keep the filename */ }
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Reads the page's address out of the browser's own address bar via UI Automation.
    /// Best effort and deliberately given a deadline: a browser that is busy or blocks
    /// (a busy page, an extension doing a round trip) is not worth hanging a hotkey for.
    /// </summary>
    private static string BrowserUrl(IntPtr hwnd, string exe)
    {
        // UI Automation runs on a thread of its own, in the multithreaded apartment,
        // so a slow answer cannot hold up the caller past the deadline.
        string found = "";
        var t = new Thread(() =>
        {
            try
            {
                var window = AutomationElement.FromHandle(hwnd);
                var edit = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit);

                // Firefox names its address bar by id, which is exact rather than guessed.
                var bar = exe is "firefox" or "librewolf" or "waterfox"
                    ? window.FindFirst(TreeScope.Descendants,
                        new AndCondition(edit, new PropertyCondition(AutomationElement.AutomationIdProperty, "urlbar-input")))
                    : null;

                // Other browsers are matched by the address bar's accessible name, and the first
                // edit box that matches wins.
                if (bar == null)
                    foreach (AutomationElement e in window.FindAll(TreeScope.Descendants, edit))
                    {
                        var name = e.Current.Name ?? "";
                        if (name.Contains("address", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("search or enter", StringComparison.OrdinalIgnoreCase)) { bar = e; break; }
                    }

                if (bar != null && bar.TryGetCurrentPattern(ValuePattern.Pattern, out var p))
                    found = ((ValuePattern)p).Current.Value ?? "";
            }
            catch { }
        })
        { IsBackground = true };
        t.SetApartmentState(ApartmentState.MTA);
        t.Start();
        // On timeout the background thread is left running and its late answer is ignored; being a
        // background thread, it cannot keep the process alive.
        if (!t.Join(2500)) return "";

        found = found.Trim();
        // Bare words are not URLs. Searches, calculator answers, autocomplete suggestions.
        if (found.Length == 0 || found.Contains(' ')) return "";
        if (!found.Contains("://") && !found.StartsWith("about:"))
            found = "https://" + found; // the bar drops the scheme when it confirms it
        return found;
    }

    /// <summary>
    /// The body a captured selection is filed under: the text, then a rule and a line saying
    /// where it came from, with the page's address below it when there is one.
    ///
    /// The provenance is written into the body because a note is a document - someone should
    /// be able to open it in any editor and read where the passage was taken from without
    /// needing this app to tell them.
    /// </summary>
    public static string NoteText(Result r)
    {
        var sb = new System.Text.StringBuilder(r.Text);
        sb.Append("\n\n---\n");
        sb.Append("From ").Append(r.App.Length > 0 ? r.App : "another program");
        // Keeps the provenance on one line, e.g. "From Notepad: notes.txt".
        if (r.Title.Length > 0) sb.Append(": ").Append(r.Title.Replace('\n', ' '));
        sb.Append('\n');
        if (r.Url.Length > 0) sb.Append(r.Url).Append('\n');
        return sb.ToString();
    }
}
