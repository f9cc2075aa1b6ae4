using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using Jot.Core;

namespace Jot.Ui;

/// <summary>Windows hotkeys for Jot, registered and unregistered as the person changes them.
/// They fire wherever focus is.</summary>
public sealed class Hotkeys : IDisposable
{
    /// <summary>What the app does in answer to a hotkey. The timestamp is when the key arrived,
    /// so the app can time itself from the keypress rather than from when it got around to
    /// asking Windows what it was.</summary>
    public event Action<string, long>? Pressed;

    readonly HwndSource _window;

    public Hotkeys()
    {
        _window = new HwndSource(new HwndSourceParameters("Jot.Hotkeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(WndProc);
    }

    public IntPtr Handle => _window.Handle;

    /// <summary>Distinct ids so each Win32 registration can be undone on its own when the person
    /// takes or clears that one shortcut.</summary>
    readonly Dictionary<int, string> _held = new();

    /// <summary>Which ones could not be taken, and why, so the Shortcuts page can say so instead
    /// of letting Jot start pretending the shortcut is live.</summary>
    public Dictionary<string, string> Problems { get; } = new();

    /// <summary>Is this currently registered with Windows, as opposed to free or taken by another
    /// program?</summary>
    public bool Holds(string id) => _held.ContainsValue(id);

    /// <summary>How many shortcuts are held right now.</summary>
    public int HeldCount => _held.Count;

    public static readonly (string Action, string Name, string Note)[] Actions =
    {
        ("new", "New note", "Opens the small note window with the cursor ready."),
        ("last", "Reopen the last note", "Carries on with the note that was written last."),
        ("scratch", "Scratchpad", "Opens the one note that is always there."),
        ("capture", "Save the selected text as a note", "Takes what is selected in the program in front, with where it came from."),
        ("search", "Search", "Opens Jot with the cursor in the search box."),
        ("stickies", "Show or hide sticky notes", "All of them at once."),
    };

    /// <summary>The id Windows knows a shortcut by, so a change back can undo what a change to it
    /// registered.</summary>
    public static int IdOf(string action) => Array.FindIndex(Actions, a => a.Action == action) + 1;

    /// <summary>A shortcut as Windows hotkeys: modifier bits, and the key. Null when the text is
    /// not one - which is how the Shortcuts window checks a change without registering it.</summary>
    public static (uint Modifiers, uint Key)? Parse(string combo)
    {
        uint modifiers = 0, key = 0;
        foreach (var part in combo.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "alt": modifiers |= 0x0001; continue; // MOD_ALT
                case "ctrl" or "control": modifiers |= 0x0002; continue; // MOD_CONTROL
                case "shift": modifiers |= 0x0004; continue; // MOD_SHIFT
                case "win" or "windows": modifiers |= 0x0008; continue; // MOD_WIN
            }
            if (!Enum.TryParse<Key>(part, true, out var pressed) || pressed == Key.None) return null;
            key = (uint)KeyInterop.VirtualKeyFromKey(pressed);
        }
        return key != 0 && modifiers != 0 ? (modifiers, key) : null;
    }

    /// <summary>A keypress as a shortcut, for the page that changes them - or null when the key
    /// does not make one (a bare modifier, or a key without Ctrl, Alt or Win).</summary>
    public static string? Describe(Key key, ModifierKeys mods)
    {
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System) return null;
        if (mods == ModifierKeys.None || mods == ModifierKeys.Shift) return null; // not a shortcut on its own
        var parts = new List<string>();
        if (mods.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (mods.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (mods.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (mods.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }

    /// <summary>Do two shortcut texts mean the same key, whatever the order the parts are in?</summary>
    public static bool Same(string a, string b)
    {
        var one = Parse(a);
        var two = Parse(b);
        return one is not null && two is not null && one.Value.Modifiers == two.Value.Modifiers && one.Value.Key == two.Value.Key;
    }

    /// <summary>Is this shortcut free to take - no other program has it - without keeping it? It
    /// registers the combination under a throwaway id that no shortcut uses, and releases it
    /// straight away.</summary>
    public static bool Free(string combo)
    {
        var parsed = Parse(combo);
        if (parsed == null) return false;
        const int Probe = 18951;
        if (!Native.RegisterHotKey(IntPtr.Zero, Probe, parsed.Value.Modifiers, parsed.Value.Key)) return false;
        Native.UnregisterHotKey(IntPtr.Zero, Probe);
        return true;
    }

    /// <summary>Registers the given shortcuts, skipping each that another program has taken - with
    /// no throw, because the window has to open. What could not be taken is recorded rather than
    /// pretended away, so the Shortcuts page can say so.</summary>
    public void Take(IReadOnlyDictionary<string, string> combos)
    {
        Release();
        var seen = new Dictionary<(uint, uint), string>(); // the shortcut already held, by its meaning
        foreach (var (action, name, _) in Actions)
        {
            if (!combos.TryGetValue(action, out var combo) || combo.Trim().Length == 0) continue;
            if (Parse(combo) is not { } shortcut) { Problems[action] = "“" + combo + "” is not a usable shortcut."; continue; }
            // parsed before it is asked for, so two spellings of the same key are recognised as the
            // same one however Windows would have seen them
            if (seen.TryGetValue((shortcut.Modifiers, shortcut.Key), out var other))
            { Problems[action] = combo + " is already used for “" + other + "”."; continue; }
            var id = IdOf(action);
            if (Native.RegisterHotKey(_window.Handle, id, shortcut.Modifiers | 0x4000 /* MOD_NOREPEAT */, shortcut.Key))
            { _held[id] = action; seen[(shortcut.Modifiers, shortcut.Key)] = name; }
            else Problems[action] = Marshal.GetLastWin32Error() == 1409 /* ERROR_HOTKEY_ALREADY_REGISTERED */
                ? combo + " is already taken by another program."
                : "Windows would not register " + combo + ".";
        }
    }

    /// <summary>Undoes every registration, as when the trial ends.</summary>
    public void Release()
    {
        foreach (var id in _held.Keys) Native.UnregisterHotKey(_window.Handle, id);
        _held.Clear();
        Problems.Clear();
    }

    IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0312 /* WM_HOTKEY */ && _held.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            Pressed?.Invoke(action, Stopwatch.GetTimestamp());
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        Release();
        _window.Dispose();
    }
}
