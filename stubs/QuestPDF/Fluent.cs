// Replacement of the QuestPDF members this project calls: the document, page and descriptor surface that builds the layout tree.
using PdfSharp.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();

    private Document()
    {
    }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        // The handler runs once, here, and only the pages it built are kept, so an exception from
        // it surfaces at Create; QuestPDF instead keeps the handler and calls it when the document
        // is generated.
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public void GeneratePdf(string filePath) => PdfWriter.Write(_pages, filePath);
}

internal sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = pages;
}

public static class DocumentContainerExtensions
{
    public static void Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal TextStyle TextStyle { get; private set; } = TextStyle.Default;
    internal Slot HeaderSlot { get; } = new();
    internal Slot FooterSlot { get; } = new();
    internal Slot ContentSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;

    // Centimetre is the only unit the callers use.
    public void Margin(float value, Unit unit) => MarginPoints = value * 72f / 2.54f;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);

    public IContainer Header() => HeaderSlot;
    public IContainer Footer() => FooterSlot;
    public IContainer Content() => ContentSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Element> Items { get; } = new();

    public IContainer Item()
    {
        var slot = new Slot();
        Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal List<RowCell> Cells { get; } = new();

    public IContainer RelativeItem(float size = 1) => Add(new RowCell(0, size, new Slot()));

    public IContainer ConstantItem(float size) => Add(new RowCell(size, 0, new Slot()));

    private Slot Add(RowCell cell)
    {
        Cells.Add(cell);
        return (Slot)cell.Content;
    }
}

public sealed class TableDescriptor
{
    internal List<float> Columns { get; } = new();
    internal List<Slot> Cells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Columns));

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<float> _columns;

    internal TableColumnsDefinitionDescriptor(List<float> columns) => _columns = columns;

    public void RelativeColumn(float size = 1) => _columns.Add(size);
}

public sealed class TextDescriptor
{
    internal List<TextSpanDescriptor> Spans { get; } = new();
    internal TextStyle Style { get; private set; } = TextStyle.Default;

    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(Style);

    public TextSpanDescriptor Span(string? text) => Add(new TextSpanDescriptor(_ => text ?? ""));

    public TextSpanDescriptor Line(string? text) => Span(text + "\n");

    public TextSpanDescriptor Hyperlink(string? text, string url) => Add(new TextSpanDescriptor(_ => text ?? "") { Url = url });

    public TextSpanDescriptor SectionLink(string? text, string sectionName) => Add(new TextSpanDescriptor(_ => text ?? "") { Section = sectionName });

    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpanDescriptor(layout => layout.Page.ToString()));

    public TextSpanDescriptor TotalPages() => Add(new TextSpanDescriptor(layout => layout.TotalPages.ToString()));

    public TextSpanDescriptor BeginPageNumberOfSection(string sectionName) =>
        Add(new TextSpanDescriptor(layout => layout.KnownSections.TryGetValue(sectionName, out var page) ? page.ToString() : "?"));

    private TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        Spans.Add(span);
        return span;
    }
}

/// <summary>One span of text; its style methods change the span in place.</summary>
public sealed class TextSpanDescriptor
{
    internal TextSpanDescriptor(Func<Layout, string> content) => Content = content;

    internal Func<Layout, string> Content { get; }
    internal TextStyle Style { get; private set; } = TextStyle.Default;
    internal string? Url { get; init; }
    internal string? Section { get; init; }

    public TextSpanDescriptor FontSize(float value) => Set(Style.FontSize(value));
    public TextSpanDescriptor FontColor(string color) => Set(Style.FontColor(color));
    public TextSpanDescriptor FontFamily(string family) => Set(Style with { Family = family });
    public TextSpanDescriptor BackgroundColor(string color) => Set(Style with { Background = color });
    public TextSpanDescriptor Bold() => Set(Style.Bold());
    public TextSpanDescriptor Italic() => Set(Style with { IsItalic = true });
    public TextSpanDescriptor Underline() => Set(Style with { IsUnderline = true });
    public TextSpanDescriptor Strikethrough() => Set(Style with { IsStrike = true });

    private TextSpanDescriptor Set(TextStyle style)
    {
        Style = style;
        return this;
    }
}

public sealed class ImageDescriptor
{
    internal ImageDescriptor()
    {
    }

    /// <summary>Scales the image to fit the available width and height (the only mode here).</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    private readonly LineElement _line;

    internal LineDescriptor(LineElement line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Padding(this IContainer container, float value) => Decorate(container, new PaddingElement(value, value, value, value));
    public static IContainer PaddingTop(this IContainer container, float value) => Decorate(container, new PaddingElement(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer container, float value) => Decorate(container, new PaddingElement(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer container, float value) => Decorate(container, new PaddingElement(value, 0, 0, 0));
    public static IContainer PaddingRight(this IContainer container, float value) => Decorate(container, new PaddingElement(0, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer container, float value) => Decorate(container, new PaddingElement(0, value, 0, value));

    public static IContainer Border(this IContainer container, float value) => Decorate(container, new BorderElement(value, value));
    public static IContainer BorderBottom(this IContainer container, float value) => Decorate(container, new BorderElement(0, value));

    /// <summary>Sets the colour of the border this container was made by.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (((Slot)container).Owner is BorderElement border)
        {
            border.Color = color;
        }

        return container;
    }

    public static IContainer Background(this IContainer container, string color) => Decorate(container, new BackgroundElement(color));
    public static IContainer AlignCenter(this IContainer container) => Decorate(container, new AlignElement(0.5f));
    public static IContainer AlignRight(this IContainer container) => Decorate(container, new AlignElement(1f));
    public static IContainer MaxHeight(this IContainer container, float value) => Decorate(container, new MaxHeightElement(value));
    public static IContainer Section(this IContainer container, string sectionName) => Decorate(container, new SectionElement(sectionName));

    public static void PageBreak(this IContainer container) => Put(container, new PageBreakElement());

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Put(container, new ColumnElement(column.Items));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Put(container, new RowElement(row.Cells));
    }

    /// <summary>Cells fill the rows left to right; the table is laid out as a column of rows that split between rows.</summary>
    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        var rows = table.Cells.Chunk(Math.Max(1, table.Columns.Count))
            .Select(cells => (Element)new RowElement(cells.Select((cell, i) => new RowCell(0, table.Columns[i], cell)).ToList(), whole: true))
            .ToList();
        Put(container, new ColumnElement(rows));
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new(Put(container, new LineElement(thickness)));

    /// <summary>PNG and JPEG only; any other data throws here.</summary>
    public static ImageDescriptor Image(this IContainer container, byte[] imageData)
    {
        bool png = imageData.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        bool jpeg = imageData.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8 });
        // QuestPDF decodes more image formats than these two, but this stub refuses any data that
        // does not start with one of these two signatures before it tries to decode it.
        if (!png && !jpeg)
        {
            throw new NotSupportedException("Yalnızca PNG ve JPEG görseller basılabilir.");
        }

        var image = XImage.FromStream(new MemoryStream(imageData));
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
        {
            throw new InvalidDataException("Görsel okunamadı.");
        }

        Put(container, new ImageElement(image));
        return new ImageDescriptor();
    }

    public static TextSpanDescriptor Text(this IContainer container, string? text)
    {
        var descriptor = new TextDescriptor();
        Put(container, new TextElement(descriptor));
        return descriptor.Span(text);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> content)
    {
        var descriptor = new TextDescriptor();
        content(descriptor);
        Put(container, new TextElement(descriptor));
    }

    /// <summary>
    /// A second element put into the same container silently replaces the first here, whereas
    /// QuestPDF throws a DocumentComposeException when a single-child container is given more than
    /// one child.
    /// </summary>
    private static T Put<T>(IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    private static IContainer Decorate(IContainer container, Decorator decorator)
    {
        Put(container, decorator);
        var inner = new Slot { Owner = decorator };
        decorator.Child = inner;
        return inner;
    }
}
