/*
 * Builds one PDF from a list of notes with QuestPDF and returns the path, the note count and the
 * written file size. Export checks its input, makes the target folder, creates one Markdown
 * renderer that fetches image bytes through ResolveImage, and sets up a single page template whose
 * header, footer and content repeat across all pages. The content column holds an optional cover,
 * an optional table of contents, then each note as a named section with heading, body and optional
 * attachment list. The table of contents finds each note only because it uses the same SectionName
 * value that the note's section registers.
 */
using System.Globalization;
using Privalix.Core.Attachments;
using Privalix.Core.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Privalix.Core.Export;

/// <summary>
/// QuestPDF tabanlı, tipografi odaklı PDF üreticisi.
/// </summary>
public sealed class PdfExporter
{
    /// <summary>
    /// Turkish culture, so the header, cover and metadata dates show Turkish month names.
    /// </summary>
    private static readonly CultureInfo Tr = TurkishText.TurkishCulture;

    /// <summary>
    /// Optional store; when it is null, every image lookup yields null.
    /// </summary>
    private readonly AttachmentStore? _attachments;

    public PdfExporter(AttachmentStore? attachments = null)
    {
        _attachments = attachments;
    }

    static PdfExporter()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        // Görsel içeren notlarda glif denetimi gereksiz uyarı üretip
        // sayfa döngüsüne yol açabiliyordu; kapalı açalım.
        QuestPDF.Settings.CheckIfAllTextGlyphsAreAvailable = false;
    }

    /// <summary>
    /// A null list throws ArgumentNullException and an empty list throws InvalidOperationException,
    /// both before anything is written. The size in the summary is read from disk after GeneratePdf
    /// returns, so it is the size of the file actually produced.
    /// </summary>
    public ExportSummary Export(IReadOnlyList<NoteExportItem> items, PdfExportOptions options, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(items);
        if (items.Count == 0)
        {
            throw new InvalidOperationException("Dışa aktarılacak not seçilmedi.");
        }

        // For a bare file name such as "out.pdf" the directory part is empty, so nothing is
        // created and the file lands relative to the current directory.
        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // One renderer serves every note; it calls back into ResolveImage for each attachment id
        // it meets.
        var renderer = new MarkdownPdfRenderer(
            options.BaseFontSize,
            ResolveImage,
            options.EmbedImages);

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Any paper value other than A5 or Letter falls back to A4.
                page.Size(options.Paper switch { PdfPaper.A5 => PageSizes.A5, PdfPaper.Letter => PageSizes.Letter, _ => PageSizes.A4 });
                page.Margin(1.9f, Unit.Centimetre);
                page.DefaultTextStyle(style => style
                    .FontSize(options.BaseFontSize)
                    .FontColor(Colors.Grey.Darken4));

                // Header and footer belong to the page template, so they repeat on every page, the
                // cover included.
                page.Header().Element(header => ComposeHeader(header, options));
                page.Footer().Element(ComposeFooter);
                page.Content().Element(content => ComposeContent(content, items, options, renderer));
            });
        });

        document.GeneratePdf(outputPath);

        return new ExportSummary(outputPath, items.Count, new FileInfo(outputPath).Length);
    }

    /// <summary>
    /// Returns bytes only for an attachment that exists and is an image. Every other outcome,
    /// including any exception from Get or ReadContent, yields null, so one unreadable attachment
    /// does not stop the whole export.
    /// </summary>
    private byte[]? ResolveImage(string attachmentId)
    {
        if (_attachments is null)
        {
            return null;
        }

        try
        {
            var attachment = _attachments.Get(attachmentId);
            if (attachment is null || !attachment.IsImage)
            {
                return null;
            }

            return _attachments.ReadContent(attachment);
        }
        catch
        {
            return null;
        }
    }

    private static void ComposeHeader(IContainer container, PdfExportOptions options)
    {
        container
            .PaddingBottom(6)
            .BorderBottom(0.5f)
            .BorderColor(Colors.Grey.Lighten2)
            .Row(row =>
            {
                // The header text is 1.5 points under the body size; a base of 11 gives 9.5.
                row.RelativeItem().Text(options.DocumentTitle)
                    .FontSize(options.BaseFontSize - 1.5f)
                    .FontColor(Colors.Grey.Darken1);
                // The date is the current local time when the header is composed, shown as day,
                // full month name and year.
                row.ConstantItem(160).AlignRight().Text(DateTimeOffset.Now.ToString("d MMMM yyyy", Tr))
                    .FontSize(options.BaseFontSize - 1.5f)
                    .FontColor(Colors.Grey.Medium);
            });
    }

    private static void ComposeFooter(IContainer container)
    {
        container
            .AlignCenter()
            .PaddingTop(6)
            .Text(text =>
            {
                text.DefaultTextStyle(style => style.FontSize(8.5f).FontColor(Colors.Grey.Medium));
                // Renders as current page over total pages, for example "3 / 12".
                text.CurrentPageNumber();
                text.Span(" / ");
                text.TotalPages();
            });
    }

    private static void ComposeContent(
        IContainer container,
        IReadOnlyList<NoteExportItem> items,
        PdfExportOptions options,
        MarkdownPdfRenderer renderer)
    {
        container.Column(column =>
        {
            if (options.IncludeCoverPage)
            {
                ComposeCover(column, items, options);
                column.Item().PageBreak();
            }

            // With a single note the table of contents is skipped even when it was requested.
            if (options.IncludeTableOfContents && items.Count > 1)
            {
                ComposeTableOfContents(column, items, options);
                column.Item().PageBreak();
            }

            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];

                // The section name registered here is the target that the table-of-contents link
                // and page number look up; both sides must build it through SectionName.
                column.Item().Section(SectionName(item.Note.Id)).Column(noteColumn =>
                {
                    ComposeNoteHeading(noteColumn, item, options);
                    renderer.Render(noteColumn, item.Note.Body);

                    if (options.IncludeAttachmentList)
                    {
                        ComposeAttachmentList(noteColumn, item, options);
                    }
                });

                // No break or rule follows the last note, so the document does not end with an
                // empty page or a stray line.
                var isLast = index == items.Count - 1;
                if (isLast)
                {
                    continue;
                }

                if (options.StartEachNoteOnNewPage)
                {
                    column.Item().PageBreak();
                }
                else
                {
                    column.Item()
                        .PaddingVertical(14)
                        .LineHorizontal(0.8f)
                        .LineColor(Colors.Grey.Lighten2);
                }
            }
        });
    }

    /// <summary>
    /// Two items with the same note id produce the same section name.
    /// </summary>
    private static string SectionName(string noteId) => $"not-{noteId}";

    private static void ComposeCover(ColumnDescriptor column, IReadOnlyList<NoteExportItem> items, PdfExportOptions options)
    {
        column.Item().PaddingTop(140).AlignCenter().Text(options.DocumentTitle)
            .FontSize(30)
            .Bold()
            .FontColor(Colors.Grey.Darken4);

        if (!string.IsNullOrWhiteSpace(options.Subtitle))
        {
            column.Item().PaddingTop(10).AlignCenter().Text(options.Subtitle)
                .FontSize(13)
                .FontColor(Colors.Grey.Darken1);
        }

        // Shows the note count and, below it, the export time with hours and minutes.
        column.Item().PaddingTop(40).AlignCenter().Text(items.Count == 1 ? "1 not" : $"{items.Count} not")
            .FontSize(11)
            .FontColor(Colors.Grey.Medium);

        column.Item().PaddingTop(4).AlignCenter().Text(DateTimeOffset.Now.ToString("d MMMM yyyy HH:mm", Tr))
            .FontSize(11)
            .FontColor(Colors.Grey.Medium);
    }

    private static void ComposeTableOfContents(ColumnDescriptor column, IReadOnlyList<NoteExportItem> items, PdfExportOptions options)
    {
        column.Item().PaddingBottom(12).Text("İçindekiler").FontSize(18).Bold();

        foreach (var item in items)
        {
            // Blank or whitespace titles get the same placeholder as the note heading, so list
            // entries match the headings they point to.
            var title = string.IsNullOrWhiteSpace(item.Note.Title) ? "(başlıksız not)" : item.Note.Title;

            column.Item().PaddingVertical(2).Row(row =>
            {
                row.RelativeItem().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(options.BaseFontSize));
                    text.SectionLink(title, SectionName(item.Note.Id));
                });

                row.ConstantItem(40).AlignRight().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(options.BaseFontSize).FontColor(Colors.Grey.Medium));
                    // Prints the page on which the named section starts, as placed in the finished
                    // layout.
                    text.BeginPageNumberOfSection(SectionName(item.Note.Id));
                });
            });
        }
    }

    private static void ComposeNoteHeading(ColumnDescriptor column, NoteExportItem item, PdfExportOptions options)
    {
        var title = string.IsNullOrWhiteSpace(item.Note.Title) ? "(başlıksız not)" : item.Note.Title;

        column.Item().Text(title)
            .FontSize(options.BaseFontSize + 9)
            .Bold()
            .FontColor(Colors.Grey.Darken4);

        // Without metadata only a spacer follows the title, and the divider line is skipped as
        // well.
        if (!options.IncludeMetadata)
        {
            column.Item().PaddingBottom(10);
            return;
        }

        var metaParts = new List<string>();

        if (!string.IsNullOrWhiteSpace(item.NotebookPath))
        {
            metaParts.Add($"Defter: {item.NotebookPath}");
        }

        // Timestamps are converted to local time before formatting. Creation and update always
        // appear; notebook path and tags appear only when present.
        metaParts.Add($"Oluşturma: {item.Note.CreatedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", Tr)}");
        metaParts.Add($"Güncelleme: {item.Note.UpdatedAt.ToLocalTime().ToString("d MMM yyyy HH:mm", Tr)}");

        if (item.TagNames.Count > 0)
        {
            metaParts.Add("Etiketler: " + string.Join(", ", item.TagNames));
        }

        // Parts are joined by a spaced middle dot, giving for example "Defter: …   ·   Oluşturma:
        // …   ·   Güncelleme: …".
        column.Item()
            .PaddingTop(3)
            .Text(string.Join("   ·   ", metaParts))
            .FontSize(options.BaseFontSize - 2)
            .FontColor(Colors.Grey.Darken1);

        column.Item().PaddingTop(8).PaddingBottom(10).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten2);
    }

    private static void ComposeAttachmentList(ColumnDescriptor column, NoteExportItem item, PdfExportOptions options)
    {
        // A note without attachments gets no "Ekler" heading at all.
        if (item.Attachments.Count == 0)
        {
            return;
        }

        column.Item().PaddingTop(14).PaddingBottom(4).Text("Ekler")
            .FontSize(options.BaseFontSize + 1)
            .Bold()
            .FontColor(Colors.Grey.Darken2);

        foreach (var attachment in item.Attachments)
        {
            // Each line shows the file name, a short type label derived from the name, and a
            // human-readable size.
            column.Item()
                .PaddingLeft(6)
                .PaddingVertical(1)
                .Text($"•  {attachment.FileName}  ({MimeTypes.ShortLabel(attachment.FileName)}, {MimeTypes.HumanSize(attachment.SizeBytes)})")
                .FontSize(options.BaseFontSize - 1)
                .FontColor(Colors.Grey.Darken1);
        }
    }
}
