/*
 * Lists each stored version of a note with its time and length. Choosing one loads its body, read
 * with the given key, into a read-only editor. "Restore this version" closes the dialog with
 * Restored set to the body being previewed.
 */
using System.Windows;
using System.Windows.Controls;
using Jot.Core;

namespace Jot.Ui;
/// <summary>Earlier versions of a note, with a preview and a restore.</summary>
public sealed class HistoryDialog : Dialog
{
    /// <summary>
    /// Restored stays null unless the dialog closes through Restore.
    /// </summary>
    public string? Restored { get; private set; }

    public HistoryDialog(long note, byte[] key) : base("Version history", 860)
    {
        var all = App.Data.Versions(note);
        var list = new ListBox { Width = 230, Height = 420, Style = (Style)Application.Current.FindResource("List"), ItemContainerStyle = (Style)Application.Current.FindResource("NoteItem") };
        var preview = new NoteEditor { IsReadOnly = true, Height = 420, Padding = new Thickness(14, 10, 8, 10) };
        preview.SetLook(App.S.Font, 13.5);
        // Each row carries its NoteVersion in Tag, and the selection handler reads it back from
        // there.
        foreach (var v in all) list.Items.Add(new Border
        {
            Padding = new Thickness(10, 7, 10, 7),
            Child = Kit.Stack(2, Kit.T(Fmt.When(v.Ts), 13), Kit.T($"{v.Length:N0} characters", 11.5, Kit.Dim)),
            Tag = v,
        });
        string? shown = null;
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is not Border { Tag: NoteVersion v }) return;
            // VersionBody can return null. The preview then shows empty text, and shown stays
            // null, so Restore refuses.
            shown = App.Data.VersionBody(v.Id, key);
            preview.Load(shown ?? "");
        };
        var host = new DockPanel();
        DockPanel.SetDock(list, Dock.Left);
        host.Children.Add(new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = Kit.Panel, Child = list, Margin = new Thickness(0, 0, 12, 0) });
        host.Children.Add(new Border { BorderBrush = Kit.Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = Kit.Panel, Child = preview });
        Add(Kit.T(all.Count == 0
            ? "No versions have been kept for this note yet. Jot keeps one when a note is opened and changed, every few minutes while it is being written, and just before a large deletion."
            : "Jot keeps a version when a note is opened and changed, every few minutes while it is being written, and just before a large deletion. Restoring one keeps the present text as a version too, so nothing is lost either way.", 12.5, Kit.Dim, link: true), 12);
        // The list and preview appear only when at least one version exists.
        if (all.Count > 0) Add(host, 12);
        AddButton("Close", Close, true);
        // The first version is selected on load so the preview is filled. Restore rejects the
        // attempt while shown is null.
        if (all.Count > 0) { AddButton("Restore this version", () => { if (shown == null) { Say("Choose a version first.", true); return; } Restored = shown; DialogResult = true; }, false); Loaded += (_, _) => list.SelectedIndex = 0; }
    }
}
