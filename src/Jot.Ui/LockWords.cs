/*
 * Holds two fixed warning texts as public constants: one says a forgotten password cannot be
 * recovered, the other says unlocked notes are readable by other programs.
 */
namespace Jot.Ui;

/// <summary>
/// The words that warn about locked notes.
/// </summary>
public static class LockWords
{
    public const string Forgotten = "A forgotten password cannot be recovered. Jot does not store it and there is no back door: without the password the note cannot be read by you, by Jot or by anyone else.";
    public const string Unlocked = "Notes that are not locked are ordinary data: any program running under your Windows account can read them. A locked note is readable only while you have it open.";
}
