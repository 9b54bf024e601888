// Replacement of the QuestPDF members this project calls: pagination in two passes ("n / N", section pages) and PDF output through PDFsharp.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>State of one layout pass: the page being filled, the totals known from the pass before, fonts and measuring.</summary>
internal sealed class Layout(int totalPages, Dictionary<string, int> knownSections)
{
    private const string DefaultFamily = "DejaVu Sans";

    private readonly XGraphics _measure = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    private readonly Dictionary<(string, float, XFontStyleEx), XFont> _fonts = new();

    public int Page { get; set; }
    public int TotalPages { get; } = totalPages;
    public Dictionary<string, int> KnownSections { get; } = knownSections;
    public Dictionary<string, int> Sections { get; } = new();
    public TextStyle Style { get; set; } = TextStyle.Default;

    public XFont Font(TextStyle style)
    {
        var key = (style.Family ?? DefaultFamily, style.Size ?? 12f,
            (style.IsBold == true ? XFontStyleEx.Bold : 0) | (style.IsItalic == true ? XFontStyleEx.Italic : 0));
        if (!_fonts.TryGetValue(key, out var font))
        {
            font = new XFont(key.Item1, key.Item2, key.Item3, XPdfFontOptions.UnicodeDefault);
            _fonts[key] = font;
        }

        return font;
    }

    public float Measure(string text, XFont font) => text.Length == 0 ? 0 : (float)_measure.MeasureString(text, font).Width;
}

/// <summary>One PDF page being drawn, and the link areas found on it.</summary>
internal sealed class Canvas(XGraphics graphics)
{
    public XGraphics Graphics { get; } = graphics;
    public List<(XRect Area, string Target, bool Internal)> Links { get; } = new();

    /// <summary>
    /// This stub reads only the six-digit #RRGGBB form, taking the three pairs after the # as red,
    /// green and blue, while QuestPDF colour strings also accept the #RGB, #ARGB and #AARRGGBB
    /// forms.
    /// </summary>
    public static XColor ToColor(string hex) => XColor.FromArgb(
        int.Parse(hex.AsSpan(1, 2), NumberStyles.HexNumber),
        int.Parse(hex.AsSpan(3, 2), NumberStyles.HexNumber),
        int.Parse(hex.AsSpan(5, 2), NumberStyles.HexNumber));

    public void Fill(string color, float x, float y, float width, float height) =>
        Graphics.DrawRectangle(new XSolidBrush(ToColor(color)), x, y, width, height);

    public void Line(string color, float thickness, float x1, float y1, float x2, float y2)
    {
        if (thickness > 0)
        {
            Graphics.DrawLine(new XPen(ToColor(color), thickness), x1, y1, x2, y2);
        }
    }
}

/// <summary>Maps every family to the DejaVu fonts: "Consolas" and mono families to DejaVu Sans Mono, the rest to DejaVu Sans.</summary>
internal sealed class DejaVuFonts : IFontResolver
{
    private const string Folder = "/usr/share/fonts/truetype/dejavu/";

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        bool mono = familyName.Equals("Consolas", StringComparison.OrdinalIgnoreCase) ||
                    familyName.Contains("Mono", StringComparison.OrdinalIgnoreCase);
        string face = (mono ? "DejaVuSansMono" : "DejaVuSans") +
                      (bold && italic ? "-BoldOblique" : bold ? "-Bold" : italic ? "-Oblique" : "");
        return new FontResolverInfo(face);
    }

    public byte[]? GetFont(string faceName) => File.ReadAllBytes(Folder + faceName + ".ttf");
}

internal static class PdfWriter
{
    private sealed record PagePlan(PageDescriptor Page, Slice Header, Slice Content, Slice Footer);

    private static readonly object FontSetup = new();

    public static void Write(List<PageDescriptor> pages, string path)
    {
        lock (FontSetup)
        {
            GlobalFontSettings.FontResolver ??= new DejaVuFonts();
        }

        // The first pass learns the page count and where each section begins; the second lays out with them.
        var first = new Layout(0, new Dictionary<string, int>());
        var firstPlan = Paginate(pages, first);
        var layout = new Layout(firstPlan.Count, first.Sections);
        var plan = Paginate(pages, layout);

        using var document = new PdfDocument();
        foreach (var item in plan)
        {
            float margin = item.Page.MarginPoints, width = item.Page.PageSize.Width, height = item.Page.PageSize.Height;
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);

            var canvas = new Canvas(XGraphics.FromPdfPage(page));
            float inner = width - 2 * margin;
            item.Header.Paint(canvas, margin, margin, inner, item.Header.Height);
            item.Content.Paint(canvas, margin, margin + item.Header.Height, inner, item.Content.Height);
            item.Footer.Paint(canvas, margin, height - margin - item.Footer.Height, inner, item.Footer.Height);
            canvas.Graphics.Dispose();

            foreach (var (area, target, isInternal) in canvas.Links)
            {
                // Link areas are given in PDF page coordinates, whose origin is the bottom left.
                var rect = new PdfRectangle(new XRect(area.X, height - area.Bottom, area.Width, area.Height));
                if (!isInternal)
                {
                    page.AddWebLink(rect, target);
                }
                else if (layout.Sections.TryGetValue(target, out var destination))
                {
                    page.AddDocumentLink(rect, destination);
                }
            }
        }

        document.Save(path);
    }

    private static List<PagePlan> Paginate(List<PageDescriptor> pages, Layout layout)
    {
        var plan = new List<PagePlan>();
        foreach (var page in pages)
        {
            layout.Style = page.TextStyle;
            float width = page.PageSize.Width - 2 * page.MarginPoints;
            float height = page.PageSize.Height - 2 * page.MarginPoints;
            Element? rest = page.ContentSlot;
            while (rest is not null)
            {
                layout.Page = plan.Count + 1;
                var header = page.HeaderSlot.Place(width, height, layout, true)!;
                var footer = page.FooterSlot.Place(width, height, layout, true)!;
                var content = rest.Place(width, height - header.Height - footer.Height, layout, true)!;
                plan.Add(new PagePlan(page, header, content, footer));
                rest = content.Rest;
                if (plan.Count > 10000)
                {
                    throw new InvalidOperationException("Sayfa düzeni ilerlemiyor.");
                }
            }
        }

        return plan;
    }
}
