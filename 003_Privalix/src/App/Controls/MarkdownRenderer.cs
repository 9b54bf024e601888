using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Markdig.Extensions.Footnotes;
using Markdig.Extensions.TaskLists;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Privalix.Core.Markdown;
using MdBlock = Markdig.Syntax.Block;
using MdInline = Markdig.Syntax.Inlines.Inline;
using MdTable = Markdig.Extensions.Tables.Table;
using MdTableCell = Markdig.Extensions.Tables.TableCell;
using MdTableRow = Markdig.Extensions.Tables.TableRow;
using WpfBlock = System.Windows.Documents.Block;
using WpfInline = System.Windows.Documents.Inline;
using WpfList = System.Windows.Documents.List;
using WpfTable = System.Windows.Documents.Table;

namespace Privalix.App.Controls;

/// <summary>
/// Turns note Markdown into a FlowDocument for the preview, over the same Markdig pipeline as
/// <see cref="MarkdownText"/>: headings, paragraphs, emphasis, code, quotes, lists with task boxes,
/// rules, tables and links. defter://ek/&lt;id&gt; links become the vault's images or attachment
/// links, through the delegates; no image is fetched from outside the vault.
/// </summary>
public sealed class MarkdownRenderer
{
    /// <summary>
    /// Consolas is used first, and Courier New where it is missing.
    /// </summary>
    private static readonly FontFamily MonoFont = new("Consolas, Courier New");
    /// <summary>
    /// These brushes are translucent grey, so they tint whatever page colour lies underneath.
    /// </summary>
    private static readonly Brush CodeBackground = new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80));
    private static readonly Brush RuleBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x80, 0x80, 0x80));

    public double BaseFontSize { get; set; } = 14;

    /// <summary>An image attachment's bytes by id; null when it cannot be shown.</summary>
    public Func<string, byte[]>? ImageResolver { get; set; }

    /// <summary>Called with the attachment id when an attachment link is clicked.</summary>
    public Action<string>? AttachmentClicked { get; set; }

    /// <summary>Whether an attachment's content has not reached this computer yet.</summary>
    public Func<string, bool>? AttachmentPending { get; set; }

    /// <summary>Called with the address when an ordinary web or mail link is clicked.</summary>
    public Action<string>? LinkClicked { get; set; }

    public FlowDocument Render(string markdown)
    {
        var document = new FlowDocument
        {
            FontSize = BaseFontSize,
            FontFamily = new FontFamily("Segoe UI"),
            PagePadding = new Thickness(8),
        };
        // Blank input still gets a document with the base font and padding.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return document;
        }
        // The same pipeline as MarkdownText is used, so the preview parses the same extensions the
        // rest of the app does.
        var parsed = Markdig.Markdown.Parse(markdown, MarkdownText.Pipeline);
        foreach (var block in parsed)
        {
            if (RenderBlock(block) is { } rendered)
            {
                document.Blocks.Add(rendered);
            }
        }
        return document;
    }

    // ------------------------------------------------------------------ blocks

    private WpfBlock? RenderBlock(MdBlock block)
    {
        switch (block)
        {
            case HeadingBlock heading:
            {
                var paragraph = Inlines(new Paragraph(), heading.Inline);
                // With the default size 14, h1 is 21, h2 is 18, h3 is 16, and h4 to h6 are 15.
                paragraph.FontSize = BaseFontSize + heading.Level switch { 1 => 7, 2 => 4, 3 => 2, _ => 1 };
                paragraph.FontWeight = FontWeights.SemiBold;
                paragraph.Margin = new Thickness(0, heading.Level <= 2 ? 12 : 8, 0, 4);
                return paragraph;
            }
            case ParagraphBlock paragraph:
                return Inlines(new Paragraph { Margin = new Thickness(0, 0, 0, 8) }, paragraph.Inline);
            case ListBlock list:
            {
                var result = new WpfList
                {
                    MarkerStyle = list.IsOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(20, 0, 0, 0),
                };
                // OrderedStart is text. A non-number or 0 leaves the list starting at WPF's
                // default of 1.
                if (list.IsOrdered && int.TryParse(list.OrderedStart, out var start) && start > 0)
                {
                    result.StartIndex = start;
                }
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var listItem = new ListItem();
                    AddChildren(listItem.Blocks, item);
                    // Task items carry their own box, so the bullet is left out.
                    if (item.FirstOrDefault() is ParagraphBlock { Inline.FirstChild: TaskList })
                    {
                        // MarkerStyle belongs to the whole list, so one task item removes the
                        // bullets from every item.
                        result.MarkerStyle = TextMarkerStyle.None;
                    }
                    result.ListItems.Add(listItem);
                }
                return result;
            }
            case QuoteBlock quote:
            {
                var section = new Section
                {
                    BorderBrush = RuleBrush,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(10, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 8),
                };
                AddChildren(section.Blocks, quote);
                return section;
            }
            // Code is shown verbatim in one run, with no Markdown parsing inside.
            case CodeBlock code:
                return new Paragraph(new Run(code.Lines.ToString()))
                {
                    FontFamily = MonoFont,
                    Background = CodeBackground,
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 8),
                };
            case ThematicBreakBlock:
                return new Paragraph
                {
                    BorderBrush = RuleBrush,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Margin = new Thickness(0, 4, 0, 12),
                    FontSize = 2,
                };
            case MdTable table:
                return RenderTable(table);
            case HtmlBlock html:
                // Raw HTML is shown as monospaced text and never interpreted.
                return new Paragraph(new Run(html.Lines.ToString())) { FontFamily = MonoFont, Margin = new Thickness(0, 0, 0, 8) };
            case FootnoteGroup footnotes:
            {
                var section = new Section { FontSize = BaseFontSize * 0.85, BorderBrush = RuleBrush, BorderThickness = new Thickness(0, 1, 0, 0) };
                foreach (var footnote in footnotes.OfType<Footnote>())
                {
                    var list = new Section();
                    AddChildren(list.Blocks, footnote);
                    if (list.Blocks.FirstBlock is Paragraph first)
                    {
                        // The footnote's order goes at the start of its first paragraph, for
                        // example "[1] ".
                        var number = new Run($"[{footnote.Order}] ");
                        if (first.Inlines.FirstInline is { } head) first.Inlines.InsertBefore(head, number);
                        else first.Inlines.Add(number);
                    }
                    section.Blocks.Add(list);
                }
                return section;
            }
            // This case must follow lists, quotes, tables and footnotes: those are container
            // blocks too, and the first matching case wins.
            case ContainerBlock container:
            {
                var section = new Section();
                AddChildren(section.Blocks, container);
                return section;
            }
            // Other leaf blocks with inline content become plain paragraphs. Leaves without
            // inlines are dropped.
            case LeafBlock leaf when leaf.Inline is not null:
                return Inlines(new Paragraph(), leaf.Inline);
            default:
                return null;
        }
    }

    private void AddChildren(BlockCollection target, ContainerBlock container)
    {
        foreach (var child in container)
        {
            if (RenderBlock(child) is { } rendered)
            {
                target.Add(rendered);
            }
        }
    }

    private WpfTable RenderTable(MdTable table)
    {
        // Zero cell spacing makes neighbouring cell borders meet.
        var result = new WpfTable { CellSpacing = 0, BorderBrush = RuleBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 8) };
        var group = new TableRowGroup();
        foreach (var row in table.OfType<MdTableRow>())
        {
            var tableRow = new System.Windows.Documents.TableRow();
            if (row.IsHeader)
            {
                tableRow.FontWeight = FontWeights.SemiBold;
                tableRow.Background = CodeBackground;
            }
            foreach (var cell in row.OfType<MdTableCell>())
            {
                var tableCell = new System.Windows.Documents.TableCell
                {
                    BorderBrush = RuleBrush,
                    BorderThickness = new Thickness(0.5),
                    Padding = new Thickness(6, 3, 6, 3),
                };
                AddChildren(tableCell.Blocks, cell);
                foreach (var paragraph in tableCell.Blocks.OfType<Paragraph>())
                {
                    // Cell paragraphs lose their bottom margin so rows stay tight.
                    paragraph.Margin = new Thickness(0);
                }
                tableRow.Cells.Add(tableCell);
            }
            group.Rows.Add(tableRow);
        }
        result.RowGroups.Add(group);
        return result;
    }

    // ------------------------------------------------------------------ inlines

    private Paragraph Inlines(Paragraph paragraph, ContainerInline? inlines)
    {
        if (inlines is not null)
        {
            AddInlines(paragraph.Inlines, inlines);
        }
        return paragraph;
    }

    private void AddInlines(InlineCollection target, ContainerInline container)
    {
        foreach (var inline in container)
        {
            if (RenderInline(inline) is { } rendered)
            {
                target.Add(rendered);
            }
        }
    }

    private WpfInline? RenderInline(MdInline inline)
    {
        switch (inline)
        {
            case LiteralInline literal:
                return new Run(literal.Content.ToString());
            case LineBreakInline lineBreak:
                // A soft break becomes a space, as Markdown renders it; only a hard break starts a
                // new line.
                return lineBreak.IsHard ? new LineBreak() : new Run(" ");
            case CodeInline code:
                return new Run(code.Content) { FontFamily = MonoFont, Background = CodeBackground };
            case TaskList task:
                // Task boxes are drawn as characters and cannot be clicked.
                return new Run(task.Checked ? "☑ " : "☐ ");
            case EmphasisInline emphasis:
                return RenderEmphasis(emphasis);
            case LinkInline link:
                return link.IsImage ? RenderImage(link) : RenderLink(link.Url ?? "", link);
            case AutolinkInline autolink:
            {
                // An e-mail autolink gets "mailto:" so OpenLink accepts it, while the visible text
                // stays the bare address.
                var url = autolink.IsEmail ? "mailto:" + autolink.Url : autolink.Url;
                var hyperlink = new Hyperlink(new Run(autolink.Url));
                hyperlink.Click += (_, _) => OpenLink(url);
                return hyperlink;
            }
            case HtmlEntityInline entity:
                return new Run(entity.Transcoded.ToString());
            case HtmlInline html:
                // Inline HTML appears as its literal tag text.
                return new Run(html.Tag);
            case FootnoteLink footnote:
                return new Run($"[{footnote.Footnote.Order}]") { BaselineAlignment = BaselineAlignment.Superscript, FontSize = BaseFontSize * 0.75 };
            // This must follow the emphasis and link cases, since those inlines are containers
            // too.
            case ContainerInline container:
            {
                var span = new Span();
                AddInlines(span.Inlines, container);
                return span;
            }
            default:
                return null;
        }
    }

    private Span RenderEmphasis(EmphasisInline emphasis)
    {
        var span = new Span();
        AddInlines(span.Inlines, emphasis);
        switch (emphasis.DelimiterChar)
        {
            // The double-delimiter cases must stay above the single ones: "**x**" is bold and
            // "*x*" italic, "~~x~~" is struck through and "~x~" is subscript.
            case '*' or '_' when emphasis.DelimiterCount >= 2:
                span.FontWeight = FontWeights.Bold;
                break;
            case '*' or '_':
                span.FontStyle = FontStyles.Italic;
                break;
            case '~' when emphasis.DelimiterCount >= 2:
                span.TextDecorations = TextDecorations.Strikethrough;
                break;
            case '~':
                span.BaselineAlignment = BaselineAlignment.Subscript;
                break;
            case '^':
                span.BaselineAlignment = BaselineAlignment.Superscript;
                break;
            case '+':
                span.TextDecorations = TextDecorations.Underline;
                break;
            case '=':
                span.Background = Brushes.Khaki;
                break;
        }
        return span;
    }

    private WpfInline RenderLink(string url, ContainerInline content)
    {
        var hyperlink = new Hyperlink();
        AddInlines(hyperlink.Inlines, content);
        // A link with no text shows its address. This also guarantees FirstInline for the insert
        // below.
        if (hyperlink.Inlines.Count == 0)
        {
            hyperlink.Inlines.Add(new Run(url));
        }
        if (AttachmentLink.TryParse(url, out var attachmentId))
        {
            hyperlink.Inlines.InsertBefore(hyperlink.Inlines.FirstInline, new Run("📎 "));
            // An attachment whose content has not arrived yet says so; a click still asks for it.
            if (AttachmentPending?.Invoke(attachmentId) == true)
            {
                hyperlink.Inlines.Add(new Run(" (indiriliyor…)") { FontStyle = FontStyles.Italic });
            }
            hyperlink.Click += (_, _) => AttachmentClicked?.Invoke(attachmentId);
            return hyperlink;
        }
        hyperlink.ToolTip = url;
        hyperlink.Click += (_, _) => OpenLink(url);
        return hyperlink;
    }

    /// <summary>Only absolute web and mail addresses are opened; every other link is ignored.</summary>
    private void OpenLink(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto")
        {
            LinkClicked?.Invoke(uri.AbsoluteUri);
        }
    }

    private WpfInline RenderImage(LinkInline link)
    {
        // Alt text joins every literal nested in the image, including ones inside emphasis.
        var alt = string.Concat(link.Descendants<LiteralInline>().Select(l => l.Content.ToString()));
        if (!AttachmentLink.TryParse(link.Url, out var attachmentId))
        {
            // Images from outside the vault are never fetched.
            return new Run($"[{(alt.Length > 0 ? alt : "görsel")}]") { FontStyle = FontStyles.Italic };
        }
        if (AttachmentPending?.Invoke(attachmentId) == true)
        {
            return new Run($"[{alt} — indiriliyor…]") { FontStyle = FontStyles.Italic };
        }
        var bytes = ImageResolver?.Invoke(attachmentId);
        // Null or empty bytes skip decoding and fall back to the attachment link.
        if (bytes is { Length: > 0 })
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole stream in EndInit, so the MemoryStream is not needed
                // afterwards. Freeze makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = new MemoryStream(bytes);
                bitmap.EndInit();
                bitmap.Freeze();
                var image = new Image
                {
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                    MaxWidth = Math.Min(bitmap.PixelWidth, 380),
                    ToolTip = alt,
                    Cursor = System.Windows.Input.Cursors.Hand,
                };
                // A click on the image opens the attachment itself.
                image.MouseLeftButtonUp += (_, _) => AttachmentClicked?.Invoke(attachmentId);
                return new InlineUIContainer(image);
            }
            catch (Exception)
            {
                // Undecodable content falls through to the file link below.
            }
        }
        // The fallback keeps the attachment link's pending note and click behaviour.
        return RenderLink(link.Url!, link);
    }
}
