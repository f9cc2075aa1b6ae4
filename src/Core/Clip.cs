using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Jot.Core;

/// <summary>A copy of the clipboard: every format held, not just text.</summary>
internal sealed class ClipSnapshot
{
    /// <summary>
    /// Kept in clipboard enumeration order, which Restore replays as is.
    /// </summary>
    public readonly List<(uint Format, byte[] Data)> Items = new();
}

internal static class Clip
{
    public const uint CF_TEXT = 1, CF_OEMTEXT = 7, CF_UNICODETEXT = 13, CF_LOCALE = 16;

    /// <summary>Formats whose data is a handle rather than global memory — bitmaps, metafiles, palettes,
    /// the display formats and the private and GDI-object ranges.</summary>
    static bool Skip(uint f) => f is >= 512 and <= 1023 or >= 128 and <= 142 or 2 or 3 or 9 or 14;

    /// <summary>
    /// 48 MiB (50,331,648 bytes). This also keeps each item small enough for the int cast when the
    /// byte array is made.
    /// </summary>
    const long MaxBytes = 48L << 20;

    /// <summary>
    /// Another process may hold the clipboard for a moment, so this makes up to 20 tries 10 ms
    /// apart (about 200 ms) before giving up.
    /// </summary>
    static bool Open()
    {
        for (int i = 0; i < 20; i++)
        {
            if (Native.OpenClipboard(0)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    public static ClipSnapshot? Save()
    {
        if (!Open()) return null;
        try
        {
            var snap = new ClipSnapshot();
            var formats = new List<uint>();
            // Enumeration starts from 0 and ends when 0 comes back. The list is built in full
            // before any data is read.
            for (uint f = Native.EnumClipboardFormats(0); f != 0; f = Native.EnumClipboardFormats(f)) formats.Add(f);
            bool hasText = formats.Contains(CF_UNICODETEXT);
            long total = 0;
            var t = Stopwatch.GetTimestamp();
            foreach (uint f in formats)
            {
                // When CF_UNICODETEXT is present, Windows synthesizes the other three text formats
                // from it, so only the unicode copy is stored.
                if (Skip(f) || (hasText && f is CF_TEXT or CF_OEMTEXT or CF_LOCALE)) continue;
                nint h = Native.GetClipboardData(f);
                if (h == 0) continue;
                nuint size = Native.GlobalSize(h);
                if (size == 0) continue;                            // a rendered format the owner handed back empty
                total += (long)size;
                // Too big or too slow: the clipboard is not restored at all.
                if (total > MaxBytes || Stopwatch.GetElapsedTime(t).TotalMilliseconds > 700) return null;
                nint p = Native.GlobalLock(h);
                if (p == 0) continue;
                try
                {
                    var bytes = new byte[(int)size];
                    Marshal.Copy(p, bytes, 0, bytes.Length);
                    snap.Items.Add((f, bytes));
                }
                finally { Native.GlobalUnlock(h); }
            }
            return snap;
        }
        finally { Native.CloseClipboard(); }
    }

    public static bool Restore(ClipSnapshot snap)
    {
        if (!Open()) return false;
        try
        {
            // Clears whatever is there, so only the saved formats remain afterwards.
            Native.EmptyClipboard();
            foreach ((uint f, byte[] data) in snap.Items)
            {
                // At least one byte is allocated, so an empty item still gets a block that can be
                // locked.
                nint h = Native.GlobalAlloc(Native.GMEM_MOVEABLE, (nuint)Math.Max(1, data.Length));
                if (h == 0) continue;
                nint p = Native.GlobalLock(h);
                if (p == 0) { Native.GlobalFree(h); continue; }
                Marshal.Copy(data, 0, p, data.Length);
                Native.GlobalUnlock(h);
                if (Native.SetClipboardData(f, h) == 0) Native.GlobalFree(h);   // on success the clipboard owns it
            }
            return true;
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>The unicode text, or "" — used right before a paste, where the change has just happened.</summary>
    public static unsafe string GetText()
    {
        if (!Open()) return "";
        try
        {
            nint h = Native.GetClipboardData(CF_UNICODETEXT);
            if (h == 0) return "";
            nint p = Native.GlobalLock(h);
            if (p == 0) return "";
            try
            {
                // GlobalSize counts bytes and can run past the text. It is halved to chars, capped
                // at 2,000,000, and cut at the first NUL. A 16-byte block holding "abc" and its
                // terminator gives 8 chars, read back as "abc".
                int chars = (int)Math.Min((long)Native.GlobalSize(h) / 2, 2_000_000);
                var span = new ReadOnlySpan<char>((void*)p, chars);
                int nul = span.IndexOf('\0');
                return new string(nul < 0 ? span : span[..nul]);
            }
            finally { Native.GlobalUnlock(h); }
        }
        finally { Native.CloseClipboard(); }
    }
}
