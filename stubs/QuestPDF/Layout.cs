// Replacement of the QuestPDF members this project calls: the layout elements, which place themselves page by page and split across pages.
using PdfSharp.Drawing;

namespace QuestPDF.Infrastructure;

/// <summary>Draws a placed part into the given box (x, y from the page's top left, in points).</summary>
internal delegate void Paint(Canvas canvas, float x, float y, float width, float height);

/// <summary>What an element placed on one page: its height, the width its content used, how to draw it
/// and what is left for the next page (null when all of it was placed).</summary>
internal sealed record Slice(float Height, float Width, Paint Paint, Element? Rest)
{
    public static readonly Paint Nothing = (_, _, _, _, _) => { };
}

internal abstract class Element
{
    /// <summary>Places as much as fits in <paramref name="height"/>. Returns null when nothing fits; when
    /// <paramref name="top"/> is set nothing is on the page yet, so something must be placed.</summary>
    public abstract Slice? Place(float width, float height, Layout layout, bool top);
}

/// <summary>An IContainer: holds the one element put into it, or nothing.</summary>
internal sealed class Slot : Element, IContainer
{
    public Element? Child { get; set; }
    public Decorator? Owner { get; init; }

    public override Slice? Place(float width, float height, Layout layout, bool top) =>
        Child is null ? new Slice(0, 0, Slice.Nothing, null) : Child.Place(width, height, layout, top);
}

/// <summary>An element around one child; its remainder on the next page is a copy around the child's remainder.</summary>
internal abstract class Decorator : Element
{
    public Element Child { get; set; } = new Slot();

    protected Element? Continue(Element? rest)
    {
        if (rest is null)
        {
            return null;
        }

        var copy = (Decorator)MemberwiseClone();
        copy.Child = rest;
        return copy;
    }
}

internal sealed class PaddingElement(float left, float top, float right, float bottom) : Decorator
{
    public override Slice? Place(float width, float height, Layout layout, bool atTop)
    {
        if (height < top + bottom && !atTop)
        {
            return null;
        }

        var inner = Child.Place(width - left - right, height - top - bottom, layout, atTop);
        if (inner is null)
        {
            return null;
        }

        return new Slice(inner.Height + top + bottom, inner.Width + left + right,
            (c, x, y, w, h) => inner.Paint(c, x + left, y + top, w - left - right, h - top - bottom),
            Continue(inner.Rest));
    }
}

/// <summary>Lines drawn on the box's edges; all four sides, or the bottom only.</summary>
internal sealed class BorderElement(float sides, float bottom) : Decorator
{
    public string Color { get; set; } = "#000000";

    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var inner = Child.Place(width, height, layout, top);
        if (inner is null)
        {
            return null;
        }

        return new Slice(inner.Height, inner.Width, (c, x, y, w, h) =>
        {
            inner.Paint(c, x, y, w, h);
            if (sides > 0)
            {
                c.Line(Color, sides, x, y, x + w, y);
                c.Line(Color, sides, x, y, x, y + h);
                c.Line(Color, sides, x + w, y, x + w, y + h);
            }

            c.Line(Color, bottom, x, y + h, x + w, y + h);
        }, Continue(inner.Rest));
    }
}

internal sealed class BackgroundElement(string color) : Decorator
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var inner = Child.Place(width, height, layout, top);
        if (inner is null)
        {
            return null;
        }

        return new Slice(inner.Height, inner.Width, (c, x, y, w, h) =>
        {
            c.Fill(color, x, y, w, h);
            inner.Paint(c, x, y, w, h);
        }, Continue(inner.Rest));
    }
}

/// <summary>Moves the child's content horizontally: 0.5 centres it, 1 puts it on the right.</summary>
internal sealed class AlignElement(float factor) : Decorator
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var inner = Child.Place(width, height, layout, top);
        if (inner is null)
        {
            return null;
        }

        return new Slice(inner.Height, inner.Width,
            (c, x, y, w, h) => inner.Paint(c, x + (w - inner.Width) * factor, y, inner.Width, h),
            Continue(inner.Rest));
    }
}

/// <summary>Gives the child at most <paramref name="max"/> points; within that limit the child must fit (an image shrinks).</summary>
internal sealed class MaxHeightElement(float max) : Decorator
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var inner = height >= max ? Child.Place(width, max, layout, true) : Child.Place(width, height, layout, top);
        return inner is null ? null : inner with { Rest = Continue(inner.Rest) };
    }
}

/// <summary>Records the page on which the section's content begins.</summary>
internal sealed class SectionElement(string name) : Decorator
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var inner = Child.Place(width, height, layout, top);
        if (inner is null)
        {
            return null;
        }

        layout.Sections.TryAdd(name, layout.Page);
        return inner with { Rest = Continue(inner.Rest) };
    }
}

/// <summary>Sends what follows to a new page, unless the page is still empty.</summary>
internal sealed class PageBreakElement : Element
{
    public override Slice? Place(float width, float height, Layout layout, bool top) =>
        top ? new Slice(0, 0, Slice.Nothing, null) : null;
}

/// <summary>Items one under another; splits between items and inside the item that reaches the page's end.</summary>
internal sealed class ColumnElement(List<Element> items) : Element
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        var placed = new List<(float Y, Slice Part)>();
        float used = 0;
        Element? rest = null;

        for (int i = 0; i < items.Count; i++)
        {
            var part = items[i].Place(width, height - used, layout, top && used == 0);
            if (part is null)
            {
                rest = new ColumnElement(items.Skip(i).ToList());
                break;
            }

            placed.Add((used, part));
            used += part.Height;
            if (part.Rest is not null)
            {
                rest = new ColumnElement(items.Skip(i + 1).Prepend(part.Rest).ToList());
                break;
            }
        }

        if (placed.Count == 0 && items.Count > 0)
        {
            return null;
        }

        return new Slice(used, placed.Count == 0 ? 0 : placed.Max(p => p.Part.Width), (c, x, y, w, _) =>
        {
            foreach (var (dy, part) in placed)
            {
                part.Paint(c, x, y + dy, w, part.Height);
            }
        }, rest);
    }
}

/// <summary>A row cell: a constant width, or a share of the width the constant cells leave.</summary>
internal sealed record RowCell(float Constant, float Relative, Element Content);

/// <summary>Cells side by side, each as tall as the row; a cell that goes on splits the row onto the next page,
/// except a table row (<paramref name="whole"/>), which moves to the next page unless it starts one.</summary>
internal sealed class RowElement(List<RowCell> cells, bool whole = false) : Element
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        float constant = cells.Sum(c => c.Constant);
        float relative = cells.Sum(c => c.Relative);
        var widths = cells.Select(c => c.Relative > 0 ? (width - constant) * c.Relative / relative : c.Constant).ToArray();

        var parts = new Slice[cells.Count];
        for (int i = 0; i < cells.Count; i++)
        {
            var part = cells[i].Content.Place(widths[i], height, layout, top);
            if (part is null)
            {
                return null;
            }

            parts[i] = part;
        }

        if (whole && !top && parts.Any(p => p.Rest is not null))
        {
            return null;
        }

        // Finished cells stay empty on the next page, except decoration-only ones (a quote's bar), which repeat.
        Element? rest = parts.Any(p => p.Rest is not null)
            ? new RowElement(cells.Select((c, i) => c with { Content = parts[i].Rest ?? (parts[i].Height == 0 ? c.Content : new Slot()) }).ToList(), whole)
            : null;

        return new Slice(parts.Length == 0 ? 0 : parts.Max(p => p.Height), width, (c, x, y, _, h) =>
        {
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i].Paint(c, x, y, widths[i], h);
                x += widths[i];
            }
        }, rest);
    }
}

internal sealed class LineElement(float thickness) : Element
{
    public string Color { get; set; } = "#000000";

    public override Slice? Place(float width, float height, Layout layout, bool top) =>
        height < thickness && !top
            ? null
            : new Slice(thickness, width, (c, x, y, w, _) => c.Line(Color, thickness, x, y + thickness / 2, x + w, y + thickness / 2), null);
}

/// <summary>An image scaled to the available width, and down to the available height; it does not split.</summary>
internal sealed class ImageElement(XImage image) : Element
{
    public override Slice? Place(float width, float height, Layout layout, bool top)
    {
        float ratio = (float)image.PixelHeight / image.PixelWidth;
        float drawHeight = width * ratio;
        if (drawHeight > height)
        {
            if (!top)
            {
                return null;
            }

            drawHeight = Math.Max(height, 1);
        }

        float drawWidth = drawHeight / ratio;
        return new Slice(drawHeight, drawWidth, (c, x, y, _, _) => c.Graphics.DrawImage(image, x, y, drawWidth, drawHeight), null);
    }
}
