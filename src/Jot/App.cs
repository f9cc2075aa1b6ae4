using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Threading;
using Jot.Core;
using Jot.Ui;
using WinApp = System.Windows.Application;

namespace Jot;

/// <summary>
/// The running program: the data, the settings and the windows, and what the windows hand up to one
/// place because it belongs to none of them: shortcuts, reminder cards, sticky notes, backups, the
/// licence and quitting.
/// </summary>
public static class App
{
    public static Db Data = null!;
    public static Settings S = new();
    public static Hotkeys Keys = null!;

    /// <summary>A development copy takes test shortcuts of its own, so it never takes keys from the desktop.</summary>
    public static bool DevHotkeys => Paths.Scratch;

    static MainWindow _main = null!;
    static CaptureWindow _capture = null!;
    static Toasts _toasts = null!;
    static NotifyIcon _tray = null!;
    static readonly Dictionary<long, StickyWindow> _stickies = [];
    static long _chores = Clock.Now + 60;   // the first backup is made within a minute of the start

    public static void Start(string[] args)
    {
        Directory.CreateDirectory(Paths.DataDir);
        Data = new Db(Path.Combine(Paths.DataDir, "jot.db"));
        S = Load();
        Kit.ApplyTheme(S.Theme);   // before any window: they look up its styles
        _main = new MainWindow();
        _capture = new CaptureWindow { Allowed = Licensing.Full };
        _capture.Prime();
        _toasts = new Toasts();
        Keys = new Hotkeys();
        Keys.Pressed += Pressed;
        TakeHotkeys();
        ShowStickies();

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Jot", null, (_, _) => OpenMain());
        menu.Items.Add("Quit Jot", null, (_, _) => Quit());
        _tray = new() { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!), Text = "Jot",
            ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => OpenMain();

        Licensing.Changed += LicenceChanged;
        Data.Changed += _ => _main.Dispatcher.BeginInvoke(() => { if (!_main.Quitting) ShowStickies(); });   // a sticky note back from the bin
        new DispatcherTimer(TimeSpan.FromSeconds(5), DispatcherPriority.Normal, (_, _) => Tick(), _main.Dispatcher);
        Autostart.FirstRun();
        if (!args.Contains("--tray")) OpenMain();
        Tick();
    }

    static Settings Load() =>
        Data.GetState("settings") is { } json ? JsonSerializer.Deserialize<Settings>(json, Db.Json) ?? new() : new();

    /// <summary>Kept in the database, so that a backup holds the settings with the notes.</summary>
    public static void SaveSettings(bool look = false)
    {
        Data.SetState("settings", JsonSerializer.Serialize(S, Db.Json));
        if (look) Look();
    }

    static void Look()
    {
        Kit.ApplyTheme(S.Theme);
        _main.ApplyLook();
        _capture.ApplyLook();
        foreach (var w in _stickies.Values) w.Editor.SetLook(S.Font, Math.Max(11, S.FontSize - 1.5));
    }

    // ------------------------------------------------------------------ shortcuts

    public static string Combo(string action) => action switch
    {
        "new" => S.HotNew, "last" => S.HotLast, "scratch" => S.HotScratch,
        "capture" => S.HotCapture, "search" => S.HotSearch, "stickies" => S.HotStickies, _ => "",
    };

    public static void SetCombo(string action, string combo)
    {
        switch (action)
        {
            case "new": S.HotNew = combo; break;
            case "last": S.HotLast = combo; break;
            case "scratch": S.HotScratch = combo; break;
            case "capture": S.HotCapture = combo; break;
            case "search": S.HotSearch = combo; break;
            case "stickies": S.HotStickies = combo; break;
        }
        SaveSettings();
    }

    /// <summary>Held only while the licence is full; a development copy holds Ctrl+Alt+Shift+F1 to F6 instead.</summary>
    public static void TakeHotkeys()
    {
        if (!Licensing.Full) { Keys.Release(); return; }
        Keys.Take(Hotkeys.Actions.Select((a, i) => (a.Action, DevHotkeys ? $"Ctrl+Alt+Shift+F{i + 1}" : Combo(a.Action))).ToDictionary());
    }

    static void Pressed(string action, long at)
    {
        switch (action)
        {
            case "new" or "last" or "scratch": _capture.Toggle(action, at); break;
            case "capture": CaptureSelection(); break;
            case "search": OpenMain(); _main.OpenSearch(); break;
            case "stickies": S.StickiesHidden = !S.StickiesHidden; SaveSettings(); ShowStickies(); break;
        }
    }

    /// <summary>Reading the selection waits on the other program, so it runs off the window thread.</summary>
    static async void CaptureSelection()
    {
        var window = Native.GetForegroundWindow();
        var r = await Task.Run(() => Capture.Selection(window));
        if (r.Text.Length == 0) { _toasts.Say("Nothing saved", char.ToUpper(r.Outcome[0]) + r.Outcome[1..] + "."); return; }
        var id = Data.Create(Capture.NoteText(r), srcApp: r.App, srcTitle: r.Title, srcUrl: r.Url);
        _toasts.Say("Saved as a note", "From " + (r.App.Length > 0 ? r.App : "another program"), "Open", () => OpenMain(id));
    }

    // ------------------------------------------------------------------ windows

    public static void OpenMain(long? id = null)
    {
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        Native.ForceForeground(new WindowInteropHelper(_main).Handle);
        _main.Activate();
        if (id is { } note) _main.Open(note);
    }

    public static void Stick(long id, bool on)
    {
        Data.SetFlag(id, "sticky", on);
        if (!on) { CloseSticky(id); return; }
        if (S.StickiesHidden) { S.StickiesHidden = false; SaveSettings(); }   // a note just stuck is meant to be seen
        ShowStickies();
    }

    public static void CloseSticky(long id)
    {
        if (_stickies.TryGetValue(id, out var w)) w.Close();
    }

    /// <summary>Opens every sticky note not open yet, or closes them all while they are hidden or the
    /// licence is not full (their flags stay).</summary>
    static void ShowStickies()
    {
        if (S.StickiesHidden || !Licensing.Full) { foreach (var id in _stickies.Keys.ToList()) CloseSticky(id); return; }
        foreach (var id in Data.StickyIds().Where(id => !_stickies.ContainsKey(id)))
        {
            var w = new StickyWindow(id, _stickies.Count);
            w.Closed += (_, _) => _stickies.Remove(id);
            _stickies[id] = w;
            w.Show();
        }
    }

    // ------------------------------------------------------------------ reminders, backups, the bin

    static void Tick()
    {
        _main.Tick();
        if (Licensing.Full)
        {
            var due = Data.DueReminders(Clock.Now);
            foreach (var id in _toasts.Showing.Except(due).ToList()) _toasts.Drop(id);
            foreach (var id in due.Except(_toasts.Showing).ToList()) if (Data.Get(id) is { } n) _toasts.Remind(n);
        }
        if (Clock.Now < _chores) return;
        _chores = Clock.Now + 3600;
        // The trial runs out while Jot is open too.
        var full = Licensing.Full;
        Licensing.Reload();
        if (Licensing.Full != full) Licensing.Set(Licensing.Status);
        if (S.Backup && Backup.Due(Data))
            try { Backup.Run(Data, Backup.Dir(S)); }
            catch (Exception ex) { Log.Write("Backup: " + ex.Message); }
        // The bin promises 30 days.
        if (Data.BinnedBefore(Clock.Now - 30 * 86400) is { Count: > 0 } old) Data.Purge(old);
    }

    /// <summary>What a reminder card's buttons do: done moves a repeating one on and takes a one-off one off.</summary>
    public static void Reminder(long id, string action)
    {
        if (Data.Get(id) is not { } n) return;
        switch (action)
        {
            case "done": Data.SetReminder(id, Reminders.Next(n.Remind, n.Rule, Clock.Now), n.Rule); break;
            case "10m": Data.Snooze(id, Clock.Now + 600); break;
            case "1h": Data.Snooze(id, Clock.Now + 3600); break;
            case "tomorrow": Data.Snooze(id, Fmt.Unix(Clock.Local.Date.AddDays(1).AddHours(9))); break;
        }
    }

    /// <summary>Without a full licence Jot keeps nothing on the desktop and holds no keys; MainWindow
    /// shows its lock screen itself. With one again, it all comes back, with reminders that came due meanwhile.</summary>
    static void LicenceChanged()
    {
        _capture.Allowed = Licensing.Full;
        if (!Licensing.Full) { _capture.HideNow(); _toasts.DropAll(); }
        TakeHotkeys();
        ShowStickies();
        Tick();
    }

    // ------------------------------------------------------------------ restore and quitting

    /// <summary>The sticky notes and the open note let go first, so nothing of the notes being replaced is
    /// written into the restored ones; then the settings, the look, the shortcuts and the stickies follow
    /// the data as it now is, whether the restore worked or not.</summary>
    public static string RestoreBackup(string file)
    {
        foreach (var id in _stickies.Keys.ToList()) CloseSticky(id);
        _main.Pane.ShowNone();
        try { return Backup.Restore(Data, file); }
        finally
        {
            S = Load();
            Look();
            TakeHotkeys();
            ShowStickies();
        }
    }

    public static void QuitForUpdate() => Quit();

    /// <summary>Every note in an editor is settled and every shortcut given back before the program ends.</summary>
    static void Quit()
    {
        _main.Quitting = _capture.Quitting = _toasts.Quitting = true;
        _capture.HideNow();
        foreach (var w in _stickies.Values.ToList()) { w.Quitting = true; w.Close(); }
        _main.Close(); _capture.Close(); _toasts.Close();
        Keys.Dispose();
        _tray.Dispose();
        WinApp.Current.Shutdown();
    }
}
