using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jot.Core;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Jot.Ui;

/// <summary>
/// A note on paper: printed, or written as a PDF. Both draw the Markdown plainly, the way the
/// plain-text export reads it, with headings larger, code in a fixed-width face, rules as lines
/// and the pictures in place, because paper has no use for the marks themselves.
/// </summary>
public static class Printing
{
    // Sizes in points, the unit of paper; WPF takes them as device-independent pixels.
    const double Edge = 56, BodySize = 11, CodeSize = 9.5, Dip = 96.0 / 72;
    const string BodyFont = "Segoe UI", CodeFont = "Consolas", SymbolFont = "Segoe UI Symbol";

    static Printing() => GlobalFontSettings.FontResolver = new WindowsFonts();

    enum Kind { Text, Code, Rule, Picture }

    /// <summary>One line of a note as paper shows it: a heading has its level, a picture its bytes.</summary>
    readonly record struct Part(Kind Kind, string Text = "", int Heading = 0, byte[]? Picture = null);

    /// <summary>The note's lines as print and PDF both lay them out. A picture the callback cannot
    /// give stays in the text as its caption in brackets, or [picture], as the plain text has it.</summary>
    static IEnumerable<Part> Parts(string markdown, Func<string, byte[]?> picture)
    {
        foreach (var (line, code) in Markdown.Lines(markdown))
        {
            if (code) { if (!Markdown.FenceLine().IsMatch(line)) yield return new(Kind.Code, line.Replace("\t", "    ")); continue; }
            if (Markdown.RuleLine().IsMatch(line)) { yield return new(Kind.Rule); continue; }

            var found = new List<byte[]>();
            var text = Markdown.Image().Replace(line, m =>
            {
                if (picture(m.Groups[2].Value) is not { } bytes) return m.Value;
                found.Add(bytes);
                return "";
            });
            if (found.Count == 0 || text.Trim().Length > 0)
                yield return new(Kind.Text, Markdown.PlainLine(text), Markdown.HeadingLine().Match(text).Groups[1].Length);
            foreach (var bytes in found) yield return new(Kind.Picture, Picture: bytes);
        }
    }

    static double Points(Part p) => p.Kind == Kind.Code ? CodeSize : p.Heading switch { 1 => 20, 2 => 16, 3 => 13, _ => BodySize };

    /// <summary>
    /// Asks for a printer and prints the note. The title names the print job, which the print
    /// queue shows to anyone who looks, so a locked note's is empty; on the paper the note's own
    /// first line is its title.
    /// </summary>
    public static void Print(string title, string body, Func<string, byte[]?> picture)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true) return;

        var doc = new FlowDocument
        {
            PageWidth = dialog.PrintableAreaWidth, PageHeight = dialog.PrintableAreaHeight,
            PagePadding = new(Edge * Dip), ColumnWidth = double.PositiveInfinity,   // one column, the width of the page
            FontFamily = new(BodyFont), FontSize = BodySize * Dip,
        };
        foreach (var p in Parts(body, picture))
            doc.Blocks.Add(p.Kind switch
            {
                Kind.Rule => new Paragraph { BorderBrush = Brushes.Gray, BorderThickness = new(0, 0, 0, 1), Margin = new(0, 0, 0, BodySize * Dip / 2) },
                Kind.Picture => new BlockUIContainer(new System.Windows.Controls.Image
                {
                    Source = Bitmap(p.Picture!), Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    MaxWidth = doc.PageWidth - 2 * Edge * Dip, MaxHeight = doc.PageHeight - 2 * Edge * Dip,
                }),
                _ => new Paragraph(new Run(p.Text))
                {
                    Margin = new(0), FontSize = Points(p) * Dip,
                    FontFamily = p.Kind == Kind.Code ? new(CodeFont) : doc.FontFamily,
                    FontWeight = p.Heading > 0 ? FontWeights.Bold : FontWeights.Normal,
                },
            });
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, title.Length > 0 ? title : "Jot note");
    }

    /// <summary>Writes the note to an A4 PDF and says how many pages it took.</summary>
    public static int Pdf(string path, string markdown, Func<string, byte[]?> picture)
    {
        using var pdf = new PdfDocument();
        PdfPage page = null!;
        XGraphics gfx = null!;
        void NewPage()
        {
            page = pdf.AddPage();
            page.Size = PageSize.A4;
            gfx = XGraphics.FromPdfPage(page);
        }
        NewPage();
        double width = page.Width.Point - 2 * Edge, bottom = page.Height.Point - Edge, y = Edge;

        // Starts a new page when the next thing does not fit on this one, unless this one is still empty.
        void Room(double height)
        {
            if (y + height <= bottom || y == Edge) return;
            gfx.Dispose();
            NewPage();
            y = Edge;
        }

        var symbol = new XFont(SymbolFont, BodySize);
        foreach (var p in Parts(markdown, picture))
        {
            if (p.Kind == Kind.Rule)
            {
                Room(BodySize);
                gfx.DrawLine(XPens.Gray, Edge, y + BodySize / 2, Edge + width, y + BodySize / 2);
                y += BodySize * 1.5;
                continue;
            }
            if (p.Kind == Kind.Picture)
            {
                using var image = XImage.FromStream(new MemoryStream(Readable(p.Picture!)));
                double scale = Math.Min(1, Math.Min(width / image.PointWidth, (bottom - Edge) / image.PointHeight));
                Room(image.PointHeight * scale);
                gfx.DrawImage(image, Edge, y, image.PointWidth * scale, image.PointHeight * scale);
                y += image.PointHeight * scale;
                continue;
            }

            var font = new XFont(p.Kind == Kind.Code ? CodeFont : BodyFont, Points(p), p.Heading > 0 ? XFontStyleEx.Bold : XFontStyleEx.Regular);
            double line = font.GetHeight(), x = Edge;
            string text = p.Text;
            // A task's box is not in Segoe UI, so it is drawn in the symbol face and the words follow it.
            int indent = text.Length - text.TrimStart().Length;
            if (p.Kind == Kind.Text && text.Length > indent && text[indent] is '☐' or '☑')
            {
                Room(line);
                gfx.DrawString(text[..(indent + 2)], symbol, XBrushes.Black, x, y, XStringFormats.TopLeft);
                x += gfx.MeasureString(text[..(indent + 2)], symbol).Width;
                text = text[(indent + 2)..];
            }
            foreach (var part in Wrap(gfx, text, font, width - (x - Edge)))
            {
                Room(line);
                gfx.DrawString(part, font, XBrushes.Black, x, y, XStringFormats.TopLeft);
                y += line;
            }
        }
        gfx.Dispose();
        int pages = pdf.PageCount;
        pdf.Save(path);
        return pages;
    }

    /// <summary>Breaks a line into lines that fit the width, between words where it can and inside
    /// a word too long for a line of its own (an address, a long path in code).</summary>
    static IEnumerable<string> Wrap(XGraphics gfx, string text, XFont font, double width)
    {
        bool Fits(string s) => gfx.MeasureString(s.TrimEnd(), font).Width <= width;
        var line = "";
        foreach (var word in System.Text.RegularExpressions.Regex.Split(text, @"(?<=\s)(?=\S)"))   // each word keeps its trailing spaces, the first its indent
        {
            if (Fits(line + word)) { line += word; continue; }
            if (line.Length > 0) yield return line.TrimEnd();
            line = word;
            while (!Fits(line))
            {
                int n = 1;
                while (n < line.Length - 1 && Fits(line[..(n + 1)])) n++;
                yield return line[..n];
                line = line[n..];
            }
        }
        yield return line.TrimEnd();
    }

    static BitmapFrame Bitmap(byte[] bytes) =>
        BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    /// <summary>PDFsharp reads PNG, JPEG and BMP; a GIF or WebP picture, which the editor shows,
    /// is turned into a PNG by the same decoders WPF shows it with.</summary>
    static byte[] Readable(byte[] bytes)
    {
        if (bytes is [0x89, 0x50, ..] or [0xFF, 0xD8, ..] or [0x42, 0x4D, ..]) return bytes;
        var png = new PngBitmapEncoder();
        png.Frames.Add(Bitmap(bytes));
        using var stream = new MemoryStream();
        png.Save(stream);
        return stream.ToArray();
    }

    /// <summary>Jot's own faces for the PDF, read from the Windows fonts folder: the faces PDFsharp
    /// finds by itself on Windows do not include Segoe UI or Consolas, which the printed copy uses.</summary>
    sealed class WindowsFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new(familyName switch
        {
            CodeFont => "consola",
            SymbolFont => "seguisym",
            _ => isBold ? "segoeuib" : "segoeui",
        });

        public byte[] GetFont(string faceName) =>
            File.ReadAllBytes(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), faceName + ".ttf"));
    }
}
