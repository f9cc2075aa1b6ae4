/*
 * Full-window panel shown when the licence no longer allows use. The constructor builds a centred
 * card, wires the buttons and key box, then calls Render to fill the heading and explanation from
 * Licensing.Status. Activate sends the typed key to the licensing client and hands whatever status
 * comes back to Licensing.Set. Export passes every note id to Exporter. Both report through Say,
 * the only method that makes the message line _note visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jot.Ui;
using static Jot.Ui.Kit;

namespace Jot;

/// <summary>
/// What replaces the whole window when the licence is no longer valid: trial over, or refused for
/// another reason. A new key can be entered here, and all notes can be exported.
/// </summary>
public sealed class LockScreen : Grid
{
    private readonly TextBlock _head = T("", 26, null, true), _text = T("", 14, Dim, false, true), _note = T("", 12.5, Bad, false, true);
    private readonly TextBox _key = new() { Width = 340, TextAlignment = TextAlignment.Left, CharacterCasing = CharacterCasing.Upper, FontSize = 14 };
    private readonly Button _enter = new() { Content = "Enter licence key", Margin = new(10, 0, 0, 0) }, _buy = new() { Content = "Buy a licence" }, _export = new() { Content = "Export all my notes", Margin = new(10, 0, 0, 0) };
    /// <summary>
    /// Guards Activate against a second run while one is still awaiting the server.
    /// </summary>
    private bool _busy;

    public LockScreen()
    {
        Background = Bg;
        _enter.Click += async (_, _) => await Activate();
        // Enter in the key box and the button both go through Activate, so _busy covers both.
        _key.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await Activate(); };
        _buy.Click += (_, _) => Open(Licensing.StoreUrl);
        _export.Click += (_, _) => Export();

        _head.TextAlignment = _text.TextAlignment = _note.TextAlignment = TextAlignment.Center;
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        keyRow.Children.Add(_key);
        keyRow.Children.Add(_enter);
        _export.Style = (Style)Application.Current.FindResource("Ghost");
        var linkRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        linkRow.Children.Add(_buy);
        linkRow.Children.Add(_export);
        var logo = (FrameworkElement)MainWindow.Logo(64);
        logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var hint = T("Your notes are not deleted. They stay on this PC and everything works again as soon as a key is accepted; reminders that came due meanwhile are shown then. " +
              "“Export all my notes” saves them as Markdown files with their pictures. Locked notes are included only if you type their password.", 12.5, Faint, false, true);
        hint.TextAlignment = TextAlignment.Center;
        var version = T($"Jot {Licensing.Version}", 11.5, Faint);
        version.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var card = Card(Stack(18,
            logo,
            _head, _text,
            keyRow, _note,
            linkRow,
            hint,
            version), 36);
        card.MaxWidth = 700;
        card.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        card.Margin = new(24);
        Children.Add(card);
        Render();
    }

    /// <summary>Reads the current status and shows what it means.</summary>
    public void Render()
    {
        var st = Licensing.Status;
        // Only TrialExpired and Expired get the fixed trial text; any other state shows its own
        // label and message.
        var dead = st.State is Mint.Client.LicenceState.TrialExpired or Mint.Client.LicenceState.Expired;
        _head.Text = dead ? "The trial has ended" : Licensing.ShortLabel(st);
        _text.Text = dead
            ? "Jot was free to try for 14 days. It has now stopped: its shortcuts have been given back to Windows, sticky notes are off the desktop, " +
              "reminders are not firing, and capture, the editor, search and the settings are closed until a licence key is entered." +
              (st.Message.Contains("clock") ? "\n\n" + st.Message : "")
            : st.Message + " Jot has stopped, and its shortcuts have been given back to Windows, until this is sorted out.";
        // Render only collapses an empty note and never clears one, so a refusal shown by Say
        // stays visible after a re-render.
        if (_note.Text == "") _note.Visibility = Visibility.Collapsed;
    }

    private void Export()
    {
        try
        {
            var ids = App.Data.AllIds();
            var where = Exporter.Run(Window.GetWindow(this), ids, "md", null);
            // A null result from Exporter.Run ends without any message; otherwise the returned
            // text is shown in the Good colour.
            if (where == null) { return; }
            Say(where, Good);
            // The count logged is the number of ids requested, not the number of files written.
            Jot.Core.Log.Write($"Export from the trial-ended screen: {ids.Count} notes asked for.");
        }
        catch (Exception ex) { Say("Could not export: " + ex.Message); }
    }

    /// <summary>Submits the typed key and, if the server refuses it, says why.</summary>
    private async Task Activate()
    {
        if (_busy) { return; }
        var key = _key.Text.Trim();
        // This check runs before _busy is set, so an empty key never blocks a later attempt.
        if (key == "") { Say("Type or paste the licence key from your purchase email first."); return; }
        _busy = true;
        Say("Checking the key…", Dim);
        try
        {
            var r = await Licensing.Client.ActivateAsync(key);
            // The field is cleared only on success, so a refused key stays in the box to be
            // corrected.
            if (r.Success) { _key.Clear(); }
            // On success an empty text collapses the note line; on failure the server's message is
            // shown in Bad.
            Say(r.Success ? "" : r.Message);
            // The returned status is applied whether or not activation succeeded.
            Licensing.Set(r.Status);
        }
        catch (Exception ex) { Jot.Core.Log.Write("Licence action: " + ex); Say("Something went wrong: " + ex.Message); }
        finally { _busy = false; }
    }

    private void Say(string text, Brush? color = null)
    {
        _note.Text = text;
        // With no colour given, messages are shown as errors.
        _note.Foreground = color ?? Bad;
        _note.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }
}
