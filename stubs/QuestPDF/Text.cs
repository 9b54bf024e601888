// Replacement of the QuestPDF members this project calls: text layout with word wrap, mixed styles, links and page-number spans.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>A piece of one line in one style.</summary>
internal sealed record TextRun(string Text, XFont Font, TextStyle Style, TextSpanDescriptor Span, float X, float Width);

/// <summary>A laid-out line: runs, the width used, its height and the baseline's distance from its top.</summary>
internal sealed record TextLine(List<TextRun> Runs, float Width, float Height, float Baseline);

/// <summary>Text that wraps at word boundaries and splits between lines across pages.</summary>
internal sealed partial class TextElement(TextDescriptor text, List<TextLine>? lines = null) : Element
{
    [GeneratedRegex(@"\s*\S+\s*|\s+")]
    private static partial Regex Words();

    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var all = lines ?? Wrap(width, layout);
        int count = 0;
        float used = 0;
        while (count < all.Count && used + all[count].Height <= height + 0.01f)
        {
            used += all[count++].Height;
        }

        if (count == 0)
        {
            if (!top)
            {
                return null;
            }

            used = all[0].Height;
            count = 1;
        }

        var placed = all.Take(count).ToList();
        var rest = count < all.Count ? new TextElement(text, all.Skip(count).ToList()) : null;
        return new Slice(used, placed.Max(l => l.Width), (c, x, y, _, _) =>
        {
            foreach (var line in placed)
            {
                Draw(c, line, x, y);
                y += line.Height;
            }
        }, rest);
    }

    private List<TextLine> Wrap(float width, Layout layout)
    {
        var result = new List<TextLine>();
        var current = new List<TextRun>();
        float x = 0;
        var style = layout.Style.Over(text.Style);
        var font = layout.Font(style);

        void EndLine()
        {
            result.Add(Measure(current, font, style));
            current = new List<TextRun>();
            x = 0;
        }

        void Add(string piece, TextSpanDescriptor span)
        {
            float w = layout.Measure(piece, font);
            current.Add(new TextRun(piece, font, style, span, x, w));
            x += w;
        }

        foreach (var span in text.Spans)
        {
            style = layout.Style.Over(text.Style).Over(span.Style);
            font = layout.Font(style);
            var paragraphs = span.Content(layout).Replace("\r", "").Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0)
                {
                    EndLine();
                }

                foreach (Match match in Words().Matches(paragraphs[p]))
                {
                    string word = match.Value;
                    while (x + layout.Measure(word.TrimEnd(), font) > width && word.TrimEnd().Length > 0)
                    {
                        if (current.Count > 0)
                        {
                            // A word glued to the previous runs (no space between, e.g. "**bold**,") moves down with them.
                            int keep = current.Count;
                            if (!char.IsWhiteSpace(word[0]))
                            {
                                while (keep > 0 && !char.IsWhiteSpace(current[keep - 1].Text[^1])) keep--;
                            }

                            var moved = keep > 0 ? current.Skip(keep).ToList() : new List<TextRun>();
                            current.RemoveRange(current.Count - moved.Count, moved.Count);
                            EndLine();
                            foreach (var run in moved)
                            {
                                current.Add(run with { X = x });
                                x += run.Width;
                            }

                            if (moved.Count == 0)
                            {
                                word = word.TrimStart();
                            }

                            continue;
                        }

                        // A word wider than the whole line is cut where the line ends.
                        int n = 1;
                        while (n < word.Length - 1 && layout.Measure(word[..(n + 1)], font) <= width) n++;
                        Add(word[..n], span);
                        EndLine();
                        word = word[n..];
                    }

                    if (word.Length > 0)
                    {
                        Add(word, span);
                    }
                }
            }
        }

        if (current.Count > 0 || result.Count == 0)
        {
            EndLine();
        }

        return result;
    }

    private static TextLine Measure(List<TextRun> runs, XFont emptyFont, TextStyle emptyStyle)
    {
        float ascent = 0, descent = 0, natural = 0, height = 0;
        foreach (var (font, style) in runs.Count == 0 ? new[] { (emptyFont, emptyStyle) } : runs.Select(r => (r.Font, r.Style)))
        {
            float scale = (float)font.Size / font.Metrics.UnitsPerEm;
            ascent = Math.Max(ascent, font.Metrics.Ascent * scale);
            descent = Math.Max(descent, Math.Abs(font.Metrics.Descent) * scale);
            natural = Math.Max(natural, (float)font.GetHeight());
            height = Math.Max(height, (float)font.GetHeight() * (style.LineHeightFactor ?? 1f));
        }

        float width = runs.Count == 0 ? 0 : runs[^1].X + (float)(runs[^1].Width - TrailingSpace(runs[^1]));
        // Extra line height goes below the text, so a line's first baseline does not depend on it.
        return new TextLine(runs, width, height, (natural - ascent - descent) / 2 + ascent);
    }

    private static double TrailingSpace(TextRun run)
    {
        int spaces = run.Text.Length - run.Text.TrimEnd().Length;
        return spaces == 0 ? 0 : run.Width * spaces / run.Text.Length;
    }

    private static void Draw(Canvas canvas, TextLine line, float x, float y)
    {
        foreach (var run in line.Runs)
        {
            float left = x + run.X, baseline = y + line.Baseline, size = (float)run.Font.Size;
            string color = run.Style.Color ?? "#000000";
            if (run.Style.Background is { } background)
            {
                canvas.Fill(background, left, y, run.Width, line.Height);
            }

            canvas.Graphics.DrawString(run.Text, run.Font, new XSolidBrush(Canvas.ToColor(color)), left, baseline, XStringFormats.BaseLineLeft);
            float inked = run.Width - (float)TrailingSpace(run);
            if (run.Style.IsUnderline == true)
            {
                canvas.Line(color, size * 0.06f, left, baseline + size * 0.12f, left + inked, baseline + size * 0.12f);
            }

            if (run.Style.IsStrike == true)
            {
                canvas.Line(color, size * 0.06f, left, baseline - size * 0.3f, left + inked, baseline - size * 0.3f);
            }

            if ((run.Span.Url ?? run.Span.Section) is { } target)
            {
                // Runs of one link on one line share one link area.
                var area = new XRect(left, y, run.Width, line.Height);
                if (canvas.Links.Count > 0 && canvas.Links[^1] is var last && last.Target == target && last.Area.Y == y && Math.Abs(last.Area.Right - left) < 0.5)
                {
                    canvas.Links.RemoveAt(canvas.Links.Count - 1);
                    area.Union(last.Area);
                }

                canvas.Links.Add((area, target, run.Span.Url is null));
            }
        }
    }
}
