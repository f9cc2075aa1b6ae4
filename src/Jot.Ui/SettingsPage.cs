/*
 * The settings page is rebuilt from nothing by Build each time it is shown or a shortcut changes,
 * and every control writes straight into App.S through Save. Changing a global shortcut happens in
 * two steps. Change… sets _capturing, gives Jot's hotkeys back with App.Keys.Release and focuses
 * the page. The PreviewKeyDown handler then takes the next key combination and checks it against
 * Jot's other actions and against other programs. Finish then takes the hotkeys again, stores any
 * message in _said for the next Build, and rebuilds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jot.Core;

namespace Jot.Ui;

/// <summary>Appearance, writing, shortcuts and start-up. Every change is kept at once.</summary>
public sealed class SettingsPage : PageBase
{
    readonly StackPanel _body = new();

    /// <summary>The shortcut being changed right now (an action id), or null. While it is set, the next
    /// key combination pressed is the new one.</summary>
    string? _capturing;
    /// <summary>
    /// The message shown under the shortcuts. Finish sets it; Shown and Change… clear it.
    /// </summary>
    string _said = "";

    public override string Title => "Settings";

    public SettingsPage()
    {
        Content = _body;
        // The page itself must be able to take keyboard focus so PreviewKeyDown sees keys during
        // capture; the null style hides the focus rectangle.
        Focusable = true;
        FocusVisualStyle = null;

        PreviewKeyDown += (_, e) =>
        {
            // Outside capture, keys pass through to the page's controls untouched.
            if (_capturing is null) return;
            // Marked handled before any check, so Escape and lone modifiers do not reach other
            // controls while a shortcut is being captured.
            e.Handled = true;
            // Alt+digit, and Alt+F1 in particular, arrive with SystemKey set rather than Key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // The action id is copied because Finish clears _capturing.
            var action = _capturing;
            if (key == Key.Escape) { Finish(null); return; } // nothing changed: the combo being changed is still the last one
            var combo = Hotkeys.Describe(key, Keyboard.Modifiers);
            if (combo is null) return; // a lone modifier: keep waiting for the rest

            // Jot itself: one action cannot have two jobs.
            var other = Hotkeys.Actions.FirstOrDefault(b => b.Action != action && Hotkeys.Same(App.Combo(b.Action), combo));
            // FirstOrDefault on a tuple gives a default value with a null Action when no other
            // action uses the combination. For example, pressing Ctrl+Alt+N while changing one
            // action, when another action already holds it, names that other action and changes
            // nothing.
            if (other.Action is not null)
            {
                Finish(combo + " is already used for “" + other.Name + "”. Nothing was changed.");
                return;
            }
            // Checked only after Jot's own actions, so a clash inside Jot is reported as such
            // rather than as another program's.
            if (!Hotkeys.Free(combo))
            {
                Finish(combo + " is already taken by another program. Nothing was changed.");
                return;
            }
            // Reached only when both checks pass.
            App.SetCombo(action, combo);
            Finish(null);
        };
    }

    void Finish(string? problem)
    {
        // _capturing is cleared before Build, so the row shows its combination again instead of
        // the prompt.
        _capturing = null;
        _said = problem ?? "";
        // The shortcuts were given back while one was being changed: take them again now.
        App.TakeHotkeys();
        Build();
    }

    public override void Shown()
    {
        _said = "";
        Build();
    }

    /// <summary>
    /// Applies the change to the live settings and saves them; appearance controls pass look: true
    /// through to SaveSettings.
    /// </summary>
    void Save(Action<Settings> change, bool look = false) { change(App.S); App.SaveSettings(look); }

    void Build()
    {
        var s = App.S;
        // Every control is recreated on each call, and the old ones go with their event handlers.
        _body.Children.Clear();

        // The fonts offered, and the text sizes, with words for the smallest, normal and largest.
        var fonts = new[] { "Segoe UI", "Calibri", "Georgia", "Cambria", "Verdana", "Consolas", "Cascadia Mono", "Nirmala UI" };
        // Option values are indices into fonts. A saved font that is not in the list gives IndexOf
        // -1, so the first font is shown selected without the setting changing until one is
        // picked.
        var fontPick = new Picker(220);
        fontPick.SetOptions(fonts.Select((f, i) => (f, (long)i)), Math.Max(0, Array.IndexOf(fonts, s.Font)));
        fontPick.Picked += v => Save(x => x.Font = fonts[v], look: true);

        var sizes = new[] { 12.5, 13.5, 14.5, 16.0, 18.0, 20.0 };
        // Indices 0, 2 and 5 get words and the rest show the number, so 13.5 shows as "13.5" and
        // 16.0 as "16".
        static string SizeLabel(double z, int i) => i switch { 0 => "Small", 2 => "Normal", 5 => "Largest", _ => z.ToString("0.#") };

        void Titled(string title, UIElement[] kids)
        {
            var card = Kit.Titled(title, Kit.Stack(14, kids));
            card.Margin = new Thickness(0, 0, 0, 14);
            _body.Children.Add(card);
        }

        // Pills 0, 1 and 2 map to "system", "light" and "dark"; any other stored theme shows as
        // Follow Windows.
        Titled("Appearance", new UIElement[]
        {
            Kit.Field("Theme", Kit.Pills(new[] { ("Follow Windows", 0), ("Light", 1), ("Dark", 2) },
                s.Theme == "light" ? 1 : s.Theme == "dark" ? 2 : 0,
                v => Save(x => x.Theme = v == 1 ? "light" : v == 2 ? "dark" : "system", look: true))),
            Kit.Field("Font for notes", fontPick),
            Kit.Field("Text size", Kit.Pills(sizes.Select((z, i) => (SizeLabel(z, i), i)).ToArray(),
                Math.Max(0, Array.IndexOf(sizes, s.FontSize)),
                v => Save(x => x.FontSize = sizes[v], look: true))),
            CheckRow("Compact capture window: smaller, with nothing around the text", s.Compact,
                on => Save(x => x.Compact = on, look: true)),
        });

        Titled("Writing", new UIElement[]
        {
            CheckRow("Pasting keeps formatting (bold, links and lists from web pages), as Markdown", s.PasteFormatted,
                on => Save(x => x.PasteFormatted = on)),
            Kit.T("Off, pasting gives plain text. Either way, Ctrl+Shift+V pastes the other way once, and a pasted picture or screenshot is stored inside the note.", 12, Kit.Faint, italic: true),
            CheckRow("A ticked checklist item sinks to the bottom of its list", s.SinkTicked, on => Save(x => x.SinkTicked = on)),
            Kit.T("Formatting keys: Ctrl+B bold, Ctrl+I italic, Ctrl+E code, Ctrl+K link, Ctrl+1/2/3 headings, Ctrl+Shift+8 bullets, Ctrl+Shift+7 numbers, Ctrl+Shift+9 checklist, Ctrl+Enter tick, Ctrl+Shift+K code block, Ctrl+Shift+H line. There is no Save button: every keystroke is saved.", 12, Kit.Faint, italic: true),
        });

        var keys = new StackPanel();
        // One row per action. The row being captured shows the prompt in the accent colour, and an
        // empty combination shows "None" in faint text.
        foreach (var (id, name, hint) in Hotkeys.Actions)
        {
            var combo = App.Combo(id);
            var changing = _capturing == id;
            var words = Kit.Stack(2, Kit.T(name, 13.5, italic: false), Kit.T(hint, 11.5, Kit.Faint, italic: true));
            var keyLabel = Kit.T(
                changing ? "Press the new shortcut…  (Esc to cancel)" : combo.Length > 0 ? combo : "None",
                13.5,
                changing ? Kit.Accent : combo.Length > 0 ? Kit.Fg : Kit.Faint,
                mono: true, italic: false);
            keyLabel.VerticalAlignment = VerticalAlignment.Center;
            keyLabel.MinWidth = 170;
            var change = Kit.Btn("Change…", () =>
            {
                // The hotkeys are released and the page is focused after the rebuild, so the next
                // combination pressed reaches PreviewKeyDown.
                _capturing = id;
                _said = "";
                // Given back while a new one is taken, so the combination pressed reaches this page.
                App.Keys.Release();
                Build();
                Focus();
                Keyboard.Focus(this);
            }, ghost: true);
            // Stores an empty combination and goes through Finish, so the hotkeys are taken again
            // and the page is rebuilt.
            var none = Kit.Btn("None", () => { App.SetCombo(id, ""); Finish(null); }, ghost: true);

            var row = Kit.Bar(words, null, keyLabel, change, none);
            // Only the first row has no top margin.
            row.Margin = new Thickness(0, keys.Children.Count == 0 ? 0 : 12, 0, 0);
            keys.Children.Add(row);

            // A problem recorded for this action's hotkey is shown under its row, except while
            // that row is being captured.
            if (!changing && App.Keys.Problems.TryGetValue(id, out var problem))
            {
                var warn = Kit.T(problem + " Choose another one.", 12, Kit.Watch, italic: true);
                warn.Margin = new Thickness(0, 3, 0, 0);
                keys.Children.Add(warn);
            }
        }
        var warning = Kit.T(_said, 12.5, Kit.Watch, italic: true);
        // Collapsed when there is nothing to say, so it takes no space.
        warning.Visibility = _said.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        Titled("Shortcuts that work from anywhere", new UIElement[]
        {
            keys, warning,
            Kit.T(App.DevHotkeys
                ? "This is a development copy: it holds its own test shortcuts (Ctrl+Alt+Shift+F1 to F6) instead of these, so it never takes keys from the desktop."
                : "A shortcut that another program already holds cannot be taken; Jot says so here and keeps the old one. All of them are given back to Windows when Jot exits.", 12, Kit.Faint, italic: true),
        });

        // Autostart.On reads the registry on every build. A failure from Set is only logged, and
        // the checkbox keeps the state it was clicked to.
        Titled("Start-up", new UIElement[]
        {
            CheckRow("Start Jot when I sign in to Windows (in the notification area)", Autostart.On(),
                on => { try { Autostart.Set(on); } catch (Exception ex) { Log.Write("Autostart: " + ex.Message); } }),
            Kit.T("Jot " + Licensing.Version + ". Notes are kept in " + Paths.DataDir, 12, Kit.Faint, italic: true),
            Kit.Link("Open the data folder", () => Kit.Open(Paths.DataDir), 12.5),
        });
    }

    /// <summary>
    /// Uses Click rather than Checked, so setting IsChecked here does not call set.
    /// </summary>
    internal static CheckBox CheckRow(string text, bool on, Action<bool> set)
    {
        var cb = Kit.Check(text);
        cb.IsChecked = on;
        cb.Click += (_, _) => set(cb.IsChecked == true);
        return cb;
    }
}
