/*
 * Turns a Markdown string into QuestPDF layout. Render parses the text and walks the block tree,
 * and each block adds items to a ColumnDescriptor. Heading, paragraph and table-cell text goes
 * through RenderInline, which carries an immutable InlineStyle down through nested emphasis and
 * applies it to each span in Apply. Nesting depth is passed as a level that becomes 14 points of
 * left padding per level; quotes, list items and cells start again at level 0 inside their own
 * column. Paragraph images become separate items and are loaded through the injected resolver only
 * when embedding is on and the URL parses as an attachment link; otherwise a bracketed label is
 * printed.
 */
using System.Text;
using Privalix.Core.Markdown;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MdTable = Markdig.Extensions.Tables.Table;

namespace Privalix.Core.Export;

/// <summary>
/// Markdig AST'ini QuestPDF kompozisyonuna çevirir: başlıklar, paragraflar, kalın/italik/üstü çizili,
/// satır içi/blok kod, alıntı, listeler (görev kutucuklarıyla), yatay çizgi, bağlantılar, GFM tablolar
/// ve — çözümleyici verilirse — eklenmiş görseller gömülür.
/// </summary>
internal sealed class MarkdownPdfRenderer
{
    /// <summary>
    /// Shared by code blocks and inline code spans so both use the same monospace face.
    /// </summary>
    private const string MonoFont = "Consolas";

    /// <summary>
    /// All other sizes are offsets from this value; with 10, a level-1 heading is 17, a code block
    /// 8.5 and an image caption 8.
    /// </summary>
    private readonly float _baseFontSize;
    /// <summary>
    /// Called only from RenderImage; an empty array is handled the same as null and produces the
    /// placeholder.
    /// </summary>
    private readonly Func<string, byte[]?> _imageResolver;   // attachment id → bayt (null = bulunamadı)
    /// <summary>
    /// When false the resolver is never called and every image prints as a text placeholder.
    /// </summary>
    private readonly bool _embedImages;

    public MarkdownPdfRenderer(float baseFontSize, Func<string, byte[]?> imageResolver, bool embedImages)
    {
        _baseFontSize = baseFontSize;
        _imageResolver = imageResolver;
        _embedImages = embedImages;
    }

    /// <summary>Markdown metnini bir sütun içine blok blok çizer.</summary>
    public void Render(ColumnDescriptor column, string? markdown)
    {
        // Null, empty or whitespace-only input prints a grey italic marker instead of being
        // parsed.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            column.Item().Text("(boş not)").Italic().FontColor(Colors.Grey.Medium);
            return;
        }

        var document = Markdig.Markdown.Parse(markdown, MarkdownText.Pipeline);
        // The parsed document is itself a block container, and level 0 means top-level blocks get
        // no left padding.
        RenderBlocks(column, document, indentLevel: 0);
    }

    // ------------------------------------------------------------------ blok düzeyi

    private void RenderBlocks(ColumnDescriptor column, IEnumerable<Block> blocks, int indentLevel)
    {
        foreach (var block in blocks)
            RenderBlock(column, block, indentLevel);
    }

    private void RenderBlock(ColumnDescriptor column, Block block, int indentLevel)
    {
        // Each nesting level adds 14 points, so level 2 is indented 28.
        float indent = indentLevel * 14f;

        switch (block)
        {
            case HeadingBlock heading:
            {
                // Heading size is the base plus 7, 4, 2 or 1 for levels 1, 2, 3 and deeper; with
                // base 10, a level-2 heading is 14 with 8 points of top padding.
                float size = _baseFontSize + heading.Level switch { 1 => 7f, 2 => 4f, 3 => 2f, _ => 1f };
                column.Item().PaddingLeft(indent).PaddingTop(heading.Level <= 2 ? 8 : 5).Text(text =>
                {
                    // Bold comes from the default style here, so inline rendering starts from
                    // InlineStyle.None and spans inherit it.
                    text.DefaultTextStyle(style => style.FontSize(size).Bold().FontColor(Colors.Grey.Darken4));
                    RenderInlines(text, heading.Inline, InlineStyle.None);
                });
                break;
            }
            case ParagraphBlock paragraph:
                RenderParagraph(column, paragraph, indent);
                break;
            case ListBlock list:
                RenderList(column, list, indentLevel);
                break;
            case QuoteBlock quote:
                // A quote is a row: a 3-point grey bar and a column for its content; the inner
                // blocks restart at level 0 because the row already carries the indent.
                column.Item().PaddingLeft(indent).PaddingVertical(3).Row(row =>
                {
                    row.ConstantItem(3).Background(Colors.Grey.Lighten1);
                    row.RelativeItem().PaddingLeft(8).Column(inner => RenderBlocks(inner, quote, 0));
                });
                break;
            case CodeBlock code:
            {
                string text = ExtractCode(code);
                column.Item().PaddingLeft(indent).PaddingVertical(4).Background(Colors.Grey.Lighten4)
                    .Padding(8).Text(text).FontFamily(MonoFont).FontSize(_baseFontSize - 1.5f);
                break;
            }
            case ThematicBreakBlock:
                // The rule ignores the indent and always spans the full column width.
                column.Item().PaddingVertical(8).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten1);
                break;
            case MdTable table:
                RenderTable(column, table, indent);
                break;
            // This case must stay after the list, quote and table cases, which are containers too
            // and would otherwise be flattened; any other container passes its children on at the
            // same level, and blocks that match no case produce nothing.
            case ContainerBlock container:
                RenderBlocks(column, container, indentLevel);
                break;
            case HtmlBlock html:
            {
                // Raw HTML is shown as grey literal text, not interpreted, and blank HTML blocks
                // add no item.
                string text = html.Lines.ToString().Trim();
                if (text.Length > 0)
                    column.Item().PaddingLeft(indent).Text(text).FontSize(_baseFontSize - 1f).FontColor(Colors.Grey.Darken1);
                break;
            }
        }
    }

    private void RenderParagraph(ColumnDescriptor column, ParagraphBlock paragraph, float indent)
    {
        // A paragraph without inline content adds nothing.
        if (paragraph.Inline == null)
            return;

        // Paragraf parçalara ayrılır: metin girdileri satır içi akışa gider,
        // görseller Image() ile ayrı blok olarak basılır.
        List<Inline> runs = new();

        // Emits the collected runs as one text item; the copy keeps the lambda independent of the
        // list, which is cleared and reused straight after.
        void FlushRuns()
        {
            if (runs.Count == 0)
                return;
            var snapshot = runs.ToList();
            runs.Clear();
            column.Item().PaddingLeft(indent).PaddingVertical(2).Text(text =>
            {
                text.DefaultTextStyle(style => style.FontSize(_baseFontSize).LineHeight(1.35f));
                foreach (var inline in snapshot)
                    RenderInline(text, inline, InlineStyle.None);
            });
        }

        // For "a ![x](att) b" this yields three items in order: a text item for "a ", the image,
        // then a text item for " b".
        foreach (var inline in paragraph.Inline)
        {
            if (inline is LinkInline { IsImage: true } image)
            {
                FlushRuns();
                RenderImage(column, image, indent);
            }
            else
            {
                runs.Add(inline);
            }
        }

        FlushRuns();
    }

    /// <summary>Gömülü görsel: çözümlenebiliyorsa gerçek resim, değilse alternatif metinle köşeli parantezli yer tutucu.</summary>
    private void RenderImage(ColumnDescriptor column, LinkInline image, float indent)
    {
        // The label comes only from a literal first child; an image with an empty label or a
        // non-literal first child gets the fallback word.
        string altText = image.FirstChild is LiteralInline literal ? literal.Content.ToString() : "görsel";
        string url = image.Url ?? string.Empty;

        // Both conditions are required, so plain web image URLs are never fetched and always print
        // as placeholders.
        if (_embedImages && AttachmentLink.TryParse(url, out var attachmentId))
        {
            var bytes = _imageResolver(attachmentId);
            if (bytes is { Length: > 0 })
            {
                try
                {
                    // The image is capped at 420 points high and FitArea scales it to fit that
                    // area.
                    column.Item().PaddingLeft(indent).PaddingVertical(5)
                        .MaxHeight(420)
                        .Image(bytes).FitArea();
                    // The caption is skipped only when the literal label is whitespace; the
                    // fallback word is never blank.
                    if (!string.IsNullOrWhiteSpace(altText))
                        column.Item().PaddingLeft(indent).PaddingBottom(5)
                            .Text(altText).Italic().FontSize(_baseFontSize - 2f).FontColor(Colors.Grey.Darken1);
                    return;
                }
                catch
                {
                    // Görseli çizemediysek (çözülemeyen/deforme bayt) yer tutucuya düş.
                }
            }
        }

        // Reached when embedding is off, the URL is not an attachment, the resolver returns null
        // or empty bytes, or drawing throws.
        column.Item().PaddingLeft(indent).PaddingVertical(2)
            .Text($"[görsel: {altText}]").FontSize(_baseFontSize - 1f).FontColor(Colors.Grey.Darken1);
    }

    // ------------------------------------------------------------------ listeler

    private void RenderList(ColumnDescriptor column, ListBlock list, int indentLevel)
    {
        // Ordered lists continue from their written start, so a list written from "3." is numbered
        // 3, 4, 5; unordered lists or an unparsable start begin at 1.
        int number = list.IsOrdered && int.TryParse(list.OrderedStart, out var start) ? start : 1;

        foreach (var block in list)
        {
            // Only list items produce rows; any other child is skipped.
            if (block is not ListItemBlock listItem)
                continue;

            string bullet = list.IsOrdered
                ? $"{number++}."
                : "•";
            // A task checkbox replaces the bullet, even the number of an ordered list, though the
            // counter has already advanced.
            bool? task = FindTaskState(listItem);
            if (task != null)
                bullet = task.Value ? "[x]" : "[ ]";

            column.Item().PaddingLeft(indentLevel * 14f).Row(row =>
            {
                // The marker sits in a fixed 26-point right-aligned column so item text lines up
                // across items.
                row.ConstantItem(26).AlignRight().PaddingTop(2).PaddingRight(5)
                    .Text(bullet).FontSize(_baseFontSize);
                // Öğenin içeriği madde işaretinin yanındaki sütuna basılır.
                row.RelativeItem().Column(inner => RenderBlocks(inner, listItem, 0));
            });
        }
    }

    /// <summary>Liste öğesi ilk paragrafıyla görev kutucuğu taşıyorsa işaretli/işaretsiz durumu döner, değilse null.</summary>
    private static bool? FindTaskState(ListItemBlock item)
    {
        // Only a paragraph as the first block of the item is checked, and the first TaskList
        // inline found in it decides the state.
        if (item.Count == 0 || item[0] is not ParagraphBlock { Inline: not null } paragraph)
            return null;

        foreach (var inline in paragraph.Inline)
        {
            if (inline is TaskList task)
                return task.Checked;
        }

        return null;
    }

    // ------------------------------------------------------------------ tablolar

    private void RenderTable(ColumnDescriptor column, MdTable table, float indent)
    {
        // Rows come from the table's children; the column count is the widest row, so shorter rows
        // are padded with empty cells.
        var rows = table.OfType<Markdig.Extensions.Tables.TableRow>().ToList();
        if (rows.Count == 0)
            return;

        int columnCount = rows.Max(r => r.Count);
        // A table whose rows all have no cells adds nothing.
        if (columnCount == 0)
            return;

        column.Item().PaddingLeft(indent).PaddingVertical(6).Table(builder =>
        {
            builder.ColumnsDefinition(definition =>
            {
                // Every column gets an equal relative width, so Markdown column alignment has no
                // effect.
                for (int i = 0; i < columnCount; i++)
                    definition.RelativeColumn();
            });

            foreach (var row in rows)
            {
                bool isHeader = row.IsHeader;
                for (int col = 0; col < columnCount; col++)
                {
                    // A row with 2 cells in a 3-column table gets null for column 2 and an empty
                    // cell there.
                    var cellBlock = col < row.Count ? row[col] as Markdig.Extensions.Tables.TableCell : null;
                    builder.Cell().Border(0.5f).BorderColor(Colors.Grey.Lighten1)
                        .Background(isHeader ? Colors.Grey.Lighten3 : Colors.White)
                        .Padding(5)
                        .Column(cell =>
                        {
                            if (cellBlock == null)
                            {
                                // An empty text still lets the cell draw its border and
                                // background.
                                cell.Item().Text(string.Empty);
                                return;
                            }

                            foreach (var block in cellBlock)
                            {
                                // Cell paragraphs bypass RenderParagraph, so an image inside a
                                // cell prints as a bracketed label and is never embedded.
                                if (block is ParagraphBlock { Inline: not null } paragraph)
                                {
                                    cell.Item().Text(text =>
                                    {
                                        text.DefaultTextStyle(style => isHeader
                                            ? style.Bold().FontSize(_baseFontSize - 0.5f)
                                            : style.FontSize(_baseFontSize - 0.5f));
                                        RenderInlines(text, paragraph.Inline, InlineStyle.None);
                                    });
                                }
                                else
                                {
                                    // Other blocks in a cell go through the normal block switch at
                                    // level 0.
                                    RenderBlock(cell, block, 0);
                                }
                            }
                        });
                }
            }
        });
    }

    // ------------------------------------------------------------------ satır içi (inline)

    private void RenderInlines(TextDescriptor text, ContainerInline? container, InlineStyle style)
    {
        if (container == null)
            return;

        foreach (var inline in container)
            RenderInline(text, inline, style);
    }

    private void RenderInline(TextDescriptor text, Inline inline, InlineStyle style)
    {
        switch (inline)
        {
            case LiteralInline literal:
                Apply(text.Span(literal.Content.ToString()), style);
                break;

            case EmphasisInline emphasis:
            {
                // A tilde delimiter always means strikethrough; otherwise two or more delimiters
                // mean bold and one means italic, so "__x__" is bold and "*x*" is italic.
                InlineStyle next = emphasis.DelimiterChar == '~'
                    ? style.WithStrike()
                    : emphasis.DelimiterCount >= 2 ? style.WithBold() : style.WithItalic();
                // The new style is a copy, so it applies only to this emphasis and its children
                // and not to the spans that follow it.
                RenderInlines(text, emphasis, next);
                break;
            }

            case CodeInline code:
                // Code spans keep any surrounding bold, italic or strike and add the code look.
                Apply(text.Span(code.Content), style.WithCode());
                break;

            // This case must come before the general link case because images are LinkInline too.
            case LinkInline link when link.IsImage:
            {
                // Metin akışı içindeki görseller yalnızca etiketle gösterilir.
                string alt = link.FirstChild is LiteralInline literal ? literal.Content.ToString() : "görsel";
                Apply(text.Span($"[görsel: {alt}]"), style);
                break;
            }

            case LinkInline link:
            {
                // The label is the plain text of the link's children; a label with no plain text,
                // such as one holding only code, falls back to the URL.
                string label = CollectText(link);
                string url = link.Url ?? string.Empty;
                if (label.Length == 0)
                    label = url;

                // Attachment links are printed as a bracketed label and are not clickable.
                if (AttachmentLink.TryParse(url, out _))
                {
                    // Görsel olmayan paket eki bağlantısı: dosya adını köşeli parantezlerle belirt.
                    Apply(text.Span($"[ek: {label}]"), style);
                }
                else if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    // The "http" prefix also covers https; hyperlinks get fixed link styling and
                    // ignore the surrounding inline style.
                    text.Hyperlink(label, url).FontColor(Colors.Blue.Darken2).Underline();
                }
                else
                {
                    // Other targets, such as relative paths or mailto, print only their label.
                    Apply(text.Span(label), style);
                }
                break;
            }

            case AutolinkInline auto:
                text.Hyperlink(auto.Url, auto.Url).FontColor(Colors.Blue.Darken2).Underline();
                break;

            case LineBreakInline lineBreak:
                // A hard break starts a new line; a soft break becomes a space so the text keeps
                // flowing.
                if (lineBreak.IsHard)
                    text.Line(string.Empty);
                else
                    text.Span(" ");
                break;

            case FootnoteLink footnote:
                // Dipnot referansı numarasıyla basılır; dipnottaki geri bağlantı atlanır.
                if (!footnote.IsBackLink)
                    Apply(text.Span($"[{footnote.Footnote.Order}]"), style);
                break;

            case HtmlEntityInline entity:
                // Entity'nin çözülmüş karakteri basılır ("&amp;" → "&").
                Apply(text.Span(entity.Transcoded.ToString()), style);
                break;

            case TaskList:
            case HtmlInline:
                break; // görev kutucuğu liste düzeyinde basılıyor; ham HTML atlanıyor.

            // Generic containers are matched last because emphasis and link nodes also derive from
            // ContainerInline.
            case ContainerInline container:
                RenderInlines(text, container, style);
                break;

            default:
                // Any other inline type prints its ToString text with the current style.
                Apply(text.Span(inline.ToString() ?? string.Empty), style);
                break;
        }
    }

    /// <summary>Biriken satır içi stili seçilen <see cref="TextSpanDescriptor"/> üzerine uygular.</summary>
    private void Apply(TextSpanDescriptor span, InlineStyle style)
    {
        // Each flag is applied on its own, so a span can be bold, italic, struck through and code
        // at once.
        if (style.Bold)
            span = span.Bold();
        if (style.Italic)
            span = span.Italic();
        if (style.Strike)
            span = span.Strikethrough();
        // Code spans are 1 point smaller than body text, with a light grey background and dark red
        // text.
        if (style.Code)
            span = span.FontFamily(MonoFont).FontSize(_baseFontSize - 1f)
                       .BackgroundColor(Colors.Grey.Lighten3).FontColor(Colors.Red.Darken3);
    }

    /// <summary>Kapsayıcı içeriğinden düz metni çıkarır (bağlantı etiketi için).</summary>
    private static string CollectText(Inline inline)
    {
        // Recursion flattens nested content, so a link whose label is "**a** b" yields "a b";
        // inline code and other types add nothing.
        switch (inline)
        {
            case LiteralInline literal:
                return literal.Content.ToString();
            case HtmlEntityInline entity:
                return entity.Transcoded.ToString();
            case ContainerInline container:
            {
                var sb = new StringBuilder();
                foreach (var child in container)
                    sb.Append(CollectText(child));
                return sb.ToString();
            }
            default:
                return string.Empty;
        }
    }

    /// <summary>Kod bloğunun ham içeriğini satır yapısını koruyarak alır.</summary>
    private static string ExtractCode(CodeBlock code)
    {
        // The backing array can be longer than the real line count, so the loop below is bounded
        // by both.
        var lines = code.Lines.Lines;
        if (lines == null)
            return string.Empty;

        var sb = new StringBuilder();
        for (int i = 0; i < code.Lines.Count && i < lines.Length; i++)
        {
            string line = lines[i].Slice.ToString();
            // Leading blank lines are dropped until the first non-empty line, and TrimEnd removes
            // trailing ones; lines "", "a", "" give "a".
            if (line.Length != 0 || sb.Length != 0)
                sb.AppendLine(line);
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Immutable: each With method returns a changed copy, which keeps styles from leaking between
    /// sibling inlines.
    /// </summary>
    private readonly record struct InlineStyle(bool Bold, bool Italic, bool Strike, bool Code)
    {
        public static InlineStyle None { get; } = new(false, false, false, false);

        public InlineStyle WithBold() => this with { Bold = true };
        public InlineStyle WithItalic() => this with { Italic = true };
        public InlineStyle WithStrike() => this with { Strike = true };
        public InlineStyle WithCode() => this with { Code = true };
    }
}
